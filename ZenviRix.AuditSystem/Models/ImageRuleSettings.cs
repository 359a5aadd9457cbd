/*
 * Holds the image check settings. Two checks pair a flag with a chosen policy string: whether
 * images are allowed, and the color mode. The rest are plain on/off checks for overflow, linked
 * images, alternative text, title, header and footer images, possible logos and metadata. Unlike
 * the heading level settings, the constructor does not call ResetToDefaults, so a new object takes
 * its defaults from the field initializers. Those initializers and ResetToDefaults must be kept
 * giving the same values.
 */
using System.Text.Json.Serialization;
using ZenviRix.AuditSystem.Helpers;

namespace ZenviRix.AuditSystem.Models;

public class ImageRuleSettings : ObservableObject
{
    private bool _checkImagePolicy;

    public bool CheckImagePolicy
    {
        get => _checkImagePolicy;
        set => SetProperty(ref _checkImagePolicy, value);
    }

    private string _imagePolicy = "允许图片";

    public string ImagePolicy
    {
        get => _imagePolicy;
        set => SetProperty(ref _imagePolicy, value);
    }

    private bool _checkColorMode;

    public bool CheckColorMode
    {
        get => _checkColorMode;
        set => SetProperty(ref _checkColorMode, value);
    }

    private string _colorMode = "允许彩色图片";

    public string ColorMode
    {
        get => _colorMode;
        set => SetProperty(ref _colorMode, value);
    }

    /// <summary>
    /// From here on, each check has no target value; the flag alone switches it on.
    /// </summary>
    private bool _checkImageOverflow;

    public bool CheckImageOverflow
    {
        get => _checkImageOverflow;
        set => SetProperty(ref _checkImageOverflow, value);
    }

    private bool _checkLinkedImages;

    public bool CheckLinkedImages
    {
        get => _checkLinkedImages;
        set => SetProperty(ref _checkLinkedImages, value);
    }

    private bool _checkAlternativeText;

    public bool CheckAlternativeText
    {
        get => _checkAlternativeText;
        set => SetProperty(ref _checkAlternativeText, value);
    }

    private bool _checkImageTitle;

    public bool CheckImageTitle
    {
        get => _checkImageTitle;
        set => SetProperty(ref _checkImageTitle, value);
    }

    private bool _checkHeaderFooterImages;

    public bool CheckHeaderFooterImages
    {
        get => _checkHeaderFooterImages;
        set => SetProperty(ref _checkHeaderFooterImages, value);
    }

    private bool _checkPossibleLogo;

    public bool CheckPossibleLogo
    {
        get => _checkPossibleLogo;
        set => SetProperty(ref _checkPossibleLogo, value);
    }

    private bool _checkImageMetadata;

    public bool CheckImageMetadata
    {
        get => _checkImageMetadata;
        set => SetProperty(ref _checkImageMetadata, value);
    }

    /// <summary>
    /// Keeps the JSON members that have no matching property, so they are written out again on
    /// save.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? UnknownFields { get; set; }

    /// <summary>
    /// Repeats the field-initializer values: all checks off, ImagePolicy "允许图片" and ColorMode
    /// "允许彩色图片". Change both places together when a default changes.
    /// </summary>
    public void ResetToDefaults()
    {
        CheckImagePolicy = false;
        ImagePolicy = "允许图片";

        CheckColorMode = false;
        ColorMode = "允许彩色图片";

        CheckImageOverflow = false;
        CheckLinkedImages = false;
        CheckAlternativeText = false;
        CheckImageTitle = false;
        CheckHeaderFooterImages = false;
        CheckPossibleLogo = false;
        CheckImageMetadata = false;
    }
}
