/*
 * Holds the basic page rules and body-text rules that a rule set carries. Every property writes
 * through ObservableObject.SetProperty. Counts and measurements are kept as text, such as "50" or
 * "24.00", and parsing them is left to whoever reads them. Each ResetToDefaults assigns the same
 * values as the field initializers, so a reset object matches a newly built one apart from
 * UnknownFields; the two lists must be changed together.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenviRix.AuditSystem.Helpers;
/// <summary>
/// 基础规则与正文内容、版式规则设置。
/// </summary>


namespace ZenviRix.AuditSystem.Models;

public class BasicRuleSettings : ObservableObject
{
    private string _projectName = string.Empty; public string ProjectName { get => _projectName; set => SetProperty(ref _projectName, value); }
    /// <summary>
    /// Header, footer and page-number prohibitions are separate flags, all off by default and after
    /// a reset.
    /// </summary>
    private bool _disallowHeader;
    public bool DisallowHeader { get => _disallowHeader; set => SetProperty(ref _disallowHeader, value); }
    private bool _disallowFooter;
    public bool DisallowFooter { get => _disallowFooter; set => SetProperty(ref _disallowFooter, value); }
    private bool _disallowPageNumber;
    public bool DisallowPageNumber { get => _disallowPageNumber; set => SetProperty(ref _disallowPageNumber, value); }
    private bool _checkContinuousBlankLines;
    public bool CheckContinuousBlankLines { get => _checkContinuousBlankLines; set => SetProperty(ref _checkContinuousBlankLines, value); }
    private bool _checkContinuousSpaces;
    public bool CheckContinuousSpaces { get => _checkContinuousSpaces; set => SetProperty(ref _checkContinuousSpaces, value); }
    private bool _checkBlankPages;
    public bool CheckBlankPages { get => _checkBlankPages; set => SetProperty(ref _checkBlankPages, value); }
    private bool _checkPageCount;
    public bool CheckPageCount { get => _checkPageCount; set => SetProperty(ref _checkPageCount, value); }
    /// <summary>
    /// Stored as text, so a value such as "abc" is kept as given; any code comparing page counts
    /// has to parse it and handle failure.
    /// </summary>
    private string _maximumPageCount = "50"; public string MaximumPageCount { get => _maximumPageCount; set => SetProperty(ref _maximumPageCount, value); }
    /// <summary>
    /// The cover and table-of-contents exclusions each pair a flag with a page-count string, "1"
    /// and "2" by default, and the count is kept while its flag is off.
    /// </summary>
    private bool _excludeCoverPages;
    public bool ExcludeCoverPages { get => _excludeCoverPages; set => SetProperty(ref _excludeCoverPages, value); }
    private string _coverPageCount = "1"; public string CoverPageCount { get => _coverPageCount; set => SetProperty(ref _coverPageCount, value); }
    private bool _excludeTocPages;
    public bool ExcludeTocPages { get => _excludeTocPages; set => SetProperty(ref _excludeTocPages, value); }
    private string _tocPageCount = "2"; public string TocPageCount { get => _tocPageCount; set => SetProperty(ref _tocPageCount, value); }
    private bool _checkPageNumberFormat;
    public bool CheckPageNumberFormat { get => _checkPageNumberFormat; set => SetProperty(ref _checkPageNumberFormat, value); }
    /// <summary>
    /// This is the only flag in this class that defaults to true, so a reset switches it back on
    /// while the check flags around it go off.
    /// </summary>
    private bool _requirePageNumber = true; public bool RequirePageNumber { get => _requirePageNumber; set => SetProperty(ref _requirePageNumber, value); }
    /// <summary>
    /// Area, alignment, format, font name and size are held as literal display strings rather than
    /// enum values, so a reader matching them has to use the same text.
    /// </summary>
    private string _pageNumberArea = "页脚"; public string PageNumberArea { get => _pageNumberArea; set => SetProperty(ref _pageNumberArea, value); }
    private string _pageNumberAlignment = "居中"; public string PageNumberAlignment { get => _pageNumberAlignment; set => SetProperty(ref _pageNumberAlignment, value); }
    private string _pageNumberFormat = "阿拉伯数字"; public string PageNumberFormat { get => _pageNumberFormat; set => SetProperty(ref _pageNumberFormat, value); }
    private bool _checkPageNumberFont;
    public bool CheckPageNumberFont { get => _checkPageNumberFont; set => SetProperty(ref _checkPageNumberFont, value); }
    private string _pageNumberFontName = "宋体"; public string PageNumberFontName { get => _pageNumberFontName; set => SetProperty(ref _pageNumberFontName, value); }
    private string _pageNumberFontSize = "小五"; public string PageNumberFontSize { get => _pageNumberFontSize; set => SetProperty(ref _pageNumberFontSize, value); }
    private bool _excludeCoverPageNumber;
    public bool ExcludeCoverPageNumber { get => _excludeCoverPageNumber; set => SetProperty(ref _excludeCoverPageNumber, value); }
    private bool _checkPageNumberStart;
    public bool CheckPageNumberStart { get => _checkPageNumberStart; set => SetProperty(ref _checkPageNumberStart, value); }
    private string _pageNumberStart = "1"; public string PageNumberStart { get => _pageNumberStart; set => SetProperty(ref _pageNumberStart, value); }

    /// <summary>
    /// Created once with the settings and has no setter; a reset clears it in place through its own
    /// ResetToDefaults rather than replacing it.
    /// </summary>
    public GlobalFormattingProhibitionSettings GlobalFormattingProhibitions { get; } = new();

    /// <summary>保留外部 JSON 中当前版本尚未建立显式字段的节点。</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownFields { get; set; }

    /// <summary>
    /// Assigns every value through its property setter rather than the backing field, so whatever
    /// SetProperty does on a change also happens during a reset. UnknownFields is left as it was.
    /// </summary>
    public void ResetToDefaults()
    {
        ProjectName = string.Empty;
        DisallowHeader = false; DisallowFooter = false; DisallowPageNumber = false;
        CheckContinuousBlankLines = false; CheckContinuousSpaces = false; CheckBlankPages = false;
        CheckPageCount = false; MaximumPageCount = "50";
        ExcludeCoverPages = false; CoverPageCount = "1";
        ExcludeTocPages = false; TocPageCount = "2";
        CheckPageNumberFormat = false; RequirePageNumber = true;
        PageNumberArea = "页脚"; PageNumberAlignment = "居中"; PageNumberFormat = "阿拉伯数字";
        CheckPageNumberFont = false; PageNumberFontName = "宋体"; PageNumberFontSize = "小五";
        ExcludeCoverPageNumber = false;
        CheckPageNumberStart = false; PageNumberStart = "1";
        // The nested prohibition settings are reset last, after all of this object's own
        // properties.
        GlobalFormattingProhibitions.ResetToDefaults();
    }
}

/// <summary>
/// Each check flag pairs with the value it checks, such as font name, size, color, bold, spacing,
/// alignment or indent. The value is kept while its flag is off, so turning a check back on reuses
/// the last entered requirement.
/// </summary>
public class BodyRuleSettings : ObservableObject
{
    private bool _checkFontName;
    public bool CheckFontName { get => _checkFontName; set => SetProperty(ref _checkFontName, value); }
    private string _fontName = "宋体"; public string FontName { get => _fontName; set => SetProperty(ref _fontName, value); }
    private bool _checkFontSize;
    public bool CheckFontSize { get => _checkFontSize; set => SetProperty(ref _checkFontSize, value); }
    private string _fontSize = "小四"; public string FontSize { get => _fontSize; set => SetProperty(ref _fontSize, value); }
    private bool _checkFontColor;
    public bool CheckFontColor { get => _checkFontColor; set => SetProperty(ref _checkFontColor, value); }
    private string _fontColor = "黑色"; public string FontColor { get => _fontColor; set => SetProperty(ref _fontColor, value); }
    private bool _checkBold;
    public bool CheckBold { get => _checkBold; set => SetProperty(ref _checkBold, value); }
    private string _boldRequirement = "不加粗"; public string BoldRequirement { get => _boldRequirement; set => SetProperty(ref _boldRequirement, value); }
    private bool _checkLineSpacing;
    public bool CheckLineSpacing { get => _checkLineSpacing; set => SetProperty(ref _checkLineSpacing, value); }
    /// <summary>
    /// Line spacing is a type label plus a separate numeric text, and a reset restores both
    /// together: "1.5倍行距" with "24.00".
    /// </summary>
    private string _lineSpacingType = "1.5倍行距"; public string LineSpacingType { get => _lineSpacingType; set => SetProperty(ref _lineSpacingType, value); }
    private string _lineSpacingValue = "24.00"; public string LineSpacingValue { get => _lineSpacingValue; set => SetProperty(ref _lineSpacingValue, value); }
    private bool _checkAlignment;
    public bool CheckAlignment { get => _checkAlignment; set => SetProperty(ref _checkAlignment, value); }
    private string _alignment = "两端对齐"; public string Alignment { get => _alignment; set => SetProperty(ref _alignment, value); }
    private bool _checkSpaceBefore;
    public bool CheckSpaceBefore { get => _checkSpaceBefore; set => SetProperty(ref _checkSpaceBefore, value); }
    /// <summary>
    /// Spacing and indent values are decimal text with two places by default ("0.00", "2.00"), and
    /// this class fixes no unit for them.
    /// </summary>
    private string _spaceBefore = "0.00"; public string SpaceBefore { get => _spaceBefore; set => SetProperty(ref _spaceBefore, value); }
    private bool _checkSpaceAfter;
    public bool CheckSpaceAfter { get => _checkSpaceAfter; set => SetProperty(ref _checkSpaceAfter, value); }
    private string _spaceAfter = "0.00"; public string SpaceAfter { get => _spaceAfter; set => SetProperty(ref _spaceAfter, value); }
    private bool _checkFirstLineIndent;
    public bool CheckFirstLineIndent { get => _checkFirstLineIndent; set => SetProperty(ref _checkFirstLineIndent, value); }
    private string _firstLineIndent = "2.00"; public string FirstLineIndent { get => _firstLineIndent; set => SetProperty(ref _firstLineIndent, value); }

    /// <summary>
    /// The Disallow flags have no paired value: each is a plain on/off prohibition, off by default.
    /// </summary>
    private bool _disallowItalic;
    public bool DisallowItalic { get => _disallowItalic; set => SetProperty(ref _disallowItalic, value); }
    private bool _disallowUnderline;
    public bool DisallowUnderline { get => _disallowUnderline; set => SetProperty(ref _disallowUnderline, value); }
    private bool _disallowBorder;
    public bool DisallowBorder { get => _disallowBorder; set => SetProperty(ref _disallowBorder, value); }
    private bool _disallowShading;
    public bool DisallowShading { get => _disallowShading; set => SetProperty(ref _disallowShading, value); }
    private bool _disallowShadow;
    public bool DisallowShadow { get => _disallowShadow; set => SetProperty(ref _disallowShadow, value); }

    /// <summary>保留外部 JSON 中当前版本尚未建立显式字段的节点。</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownFields { get; set; }

    /// <summary>
    /// Uses the same setter-based reset as the basic settings, turning each flag off and restoring
    /// each value to its initializer text; extension data is kept.
    /// </summary>
    public void ResetToDefaults()
    {
        CheckFontName = false; FontName = "宋体";
        CheckFontSize = false; FontSize = "小四";
        CheckFontColor = false; FontColor = "黑色";
        CheckBold = false; BoldRequirement = "不加粗";
        CheckLineSpacing = false; LineSpacingType = "1.5倍行距"; LineSpacingValue = "24.00";
        CheckAlignment = false; Alignment = "两端对齐";
        CheckSpaceBefore = false; SpaceBefore = "0.00";
        CheckSpaceAfter = false; SpaceAfter = "0.00";
        CheckFirstLineIndent = false; FirstLineIndent = "2.00";
        DisallowItalic = false; DisallowUnderline = false;
        DisallowBorder = false; DisallowShading = false; DisallowShadow = false;
    }
}
