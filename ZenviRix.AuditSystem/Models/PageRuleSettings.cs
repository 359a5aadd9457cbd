/*
 * Holds the page-layout checks: paper size, four margins, header and footer distances, and gutter.
 * Each check is a boolean switch paired with a target value, and both go through SetProperty.
 * Targets are strings holding centimetre amounts with two decimals, and the paper size is a name,
 * so this class does no numeric parsing or range checks. ResetToDefaults mirrors the field
 * initializers, and UnknownFields preserves JSON members this type does not declare.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenviRix.AuditSystem.Helpers;

namespace ZenviRix.AuditSystem.Models;

public class PageRuleSettings : ObservableObject
{
    private bool _checkPaperSize;
    /// <summary>
    /// The paper size is stored as a name and compared as text by whatever consumes it. It keeps
    /// its value while CheckPaperSize is false.
    /// </summary>
    private string _paperSize = "A4";
    private bool _checkTopMargin;
    /// <summary>
    /// Centimetres as text with two decimals. For example, "2.50" cm is about 1417 twips at 567
    /// twips per centimetre, which is the unit used by SectionLayoutInfo.
    /// </summary>
    private string _topMarginCm = "2.50";
    private bool _checkBottomMargin;
    private string _bottomMarginCm = "2.50";
    private bool _checkLeftMargin;
    private string _leftMarginCm = "2.50";
    private bool _checkRightMargin;
    private string _rightMarginCm = "2.50";
    private bool _checkHeaderDistance;
    private string _headerDistanceCm = "1.50";
    private bool _checkFooterDistance;
    private string _footerDistanceCm = "1.50";
    private bool _checkGutter;
    /// <summary>
    /// "0.00" is the default gutter, so an enabled gutter check expects no gutter unless this value
    /// is changed.
    /// </summary>
    private string _gutterCm = "0.00";

    /// <summary>
    /// Each Check flag and its value property are independent. Clearing a flag leaves its target
    /// string intact, so re-enabling it restores the previous target.
    /// </summary>
    public bool CheckPaperSize
    {
        get => _checkPaperSize;
        set => SetProperty(ref _checkPaperSize, value);
    }

    public string PaperSize
    {
        get => _paperSize;
        set => SetProperty(ref _paperSize, value);
    }

    public bool CheckTopMargin
    {
        get => _checkTopMargin;
        set => SetProperty(ref _checkTopMargin, value);
    }

    public string TopMarginCm
    {
        get => _topMarginCm;
        set => SetProperty(ref _topMarginCm, value);
    }

    public bool CheckBottomMargin
    {
        get => _checkBottomMargin;
        set => SetProperty(ref _checkBottomMargin, value);
    }

    public string BottomMarginCm
    {
        get => _bottomMarginCm;
        set => SetProperty(ref _bottomMarginCm, value);
    }

    public bool CheckLeftMargin
    {
        get => _checkLeftMargin;
        set => SetProperty(ref _checkLeftMargin, value);
    }

    public string LeftMarginCm
    {
        get => _leftMarginCm;
        set => SetProperty(ref _leftMarginCm, value);
    }

    public bool CheckRightMargin
    {
        get => _checkRightMargin;
        set => SetProperty(ref _checkRightMargin, value);
    }

    public string RightMarginCm
    {
        get => _rightMarginCm;
        set => SetProperty(ref _rightMarginCm, value);
    }

    public bool CheckHeaderDistance
    {
        get => _checkHeaderDistance;
        set => SetProperty(ref _checkHeaderDistance, value);
    }

    public string HeaderDistanceCm
    {
        get => _headerDistanceCm;
        set => SetProperty(ref _headerDistanceCm, value);
    }

    public bool CheckFooterDistance
    {
        get => _checkFooterDistance;
        set => SetProperty(ref _checkFooterDistance, value);
    }

    public string FooterDistanceCm
    {
        get => _footerDistanceCm;
        set => SetProperty(ref _footerDistanceCm, value);
    }

    public bool CheckGutter
    {
        get => _checkGutter;
        set => SetProperty(ref _checkGutter, value);
    }

    public string GutterCm
    {
        get => _gutterCm;
        set => SetProperty(ref _gutterCm, value);
    }

    /// <summary>
    /// Unmatched JSON members land here on load and are written back on save. A reset leaves them
    /// untouched.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownFields { get; set; }

    /// <summary>
    /// Goes through the property setters, so each restored value is reported like a normal edit.
    /// The literals have to stay in step with the field initializers above.
    /// </summary>
    public void ResetToDefaults()
    {
        CheckPaperSize = false;
        PaperSize = "A4";
        CheckTopMargin = false;
        TopMarginCm = "2.50";
        CheckBottomMargin = false;
        BottomMarginCm = "2.50";
        CheckLeftMargin = false;
        LeftMarginCm = "2.50";
        CheckRightMargin = false;
        RightMarginCm = "2.50";
        CheckHeaderDistance = false;
        HeaderDistanceCm = "1.50";
        CheckFooterDistance = false;
        FooterDistanceCm = "1.50";
        CheckGutter = false;
        GutterCm = "0.00";
    }
}
