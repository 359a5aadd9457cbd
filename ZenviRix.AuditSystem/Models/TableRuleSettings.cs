/*
 * Bindable set of table formatting rules. Each Check flag turns one rule on and pairs with its
 * required value, while each Disallow flag is a rule on its own. Every setter goes through
 * SetProperty, so bound controls update only on real changes. The field initializers and
 * ResetToDefaults hold the same defaults, with every flag off. UnknownFields keeps JSON properties
 * this class does not declare, so loading and saving with System.Text.Json does not drop them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenviRix.AuditSystem.Helpers;

namespace ZenviRix.AuditSystem.Models;

public class TableRuleSettings : ObservableObject
{
    private bool _checkFontName;
    /// <summary>
    /// Required values are kept as strings, numeric ones included, such as "18.00" for line spacing
    /// and "0.00" for spacing before and after.
    /// </summary>
    private string _fontName = "宋体";
    private bool _checkFontSize;
    private string _fontSize = "五号";
    private bool _checkFontColor;
    private string _fontColor = "黑色";
    private bool _checkBold;
    private string _boldRequirement = "不加粗";
    /// <summary>
    /// Line spacing is the one rule with two values, a spacing type and a numeric value, and
    /// CheckLineSpacing governs both.
    /// </summary>
    private bool _checkLineSpacing;
    private string _lineSpacingType = "单倍行距";
    private string _lineSpacingValue = "18.00";
    private bool _checkHorizontalAlignment;
    private string _horizontalAlignment = "居中对齐";
    private bool _checkVerticalAlignment;
    private string _verticalAlignment = "垂直居中";
    private bool _checkSpaceBefore;
    private string _spaceBefore = "0.00";
    private bool _checkSpaceAfter;
    private string _spaceAfter = "0.00";
    private bool _checkFirstLineIndent;
    private string _firstLineIndent = "2.00";
    private bool _checkTableAlignment;
    private string _tableAlignment = "居中";
    /// <summary>
    /// The eight Disallow flags have no paired value; each is a complete rule by itself.
    /// </summary>
    private bool _disallowShading;
    private bool _disallowTableShading;
    private bool _disallowColoredText;
    private bool _disallowRowBreakAcrossPages;
    private bool _disallowItalic;
    private bool _disallowUnderline;
    private bool _disallowBorder;
    private bool _disallowShadow;

    /// <summary>
    /// Each property reads its backing field and writes through SetProperty, so assigning the
    /// current value again raises no PropertyChanged.
    /// </summary>
    public bool CheckFontName
    {
        get => _checkFontName;
        set => SetProperty(ref _checkFontName, value);
    }

    public string FontName
    {
        get => _fontName;
        set => SetProperty(ref _fontName, value);
    }

    public bool CheckFontSize
    {
        get => _checkFontSize;
        set => SetProperty(ref _checkFontSize, value);
    }

    public string FontSize
    {
        get => _fontSize;
        set => SetProperty(ref _fontSize, value);
    }

    public bool CheckFontColor
    {
        get => _checkFontColor;
        set => SetProperty(ref _checkFontColor, value);
    }

    public string FontColor
    {
        get => _fontColor;
        set => SetProperty(ref _fontColor, value);
    }

    public bool CheckBold
    {
        get => _checkBold;
        set => SetProperty(ref _checkBold, value);
    }

    public string BoldRequirement
    {
        get => _boldRequirement;
        set => SetProperty(ref _boldRequirement, value);
    }

    public bool CheckLineSpacing
    {
        get => _checkLineSpacing;
        set => SetProperty(ref _checkLineSpacing, value);
    }

    public string LineSpacingType
    {
        get => _lineSpacingType;
        set => SetProperty(ref _lineSpacingType, value);
    }

    /// <summary>
    /// Holds a number as text, so a value such as "18.00" is stored exactly as assigned and is
    /// never normalized here.
    /// </summary>
    public string LineSpacingValue
    {
        get => _lineSpacingValue;
        set => SetProperty(ref _lineSpacingValue, value);
    }

    public bool CheckHorizontalAlignment
    {
        get => _checkHorizontalAlignment;
        set => SetProperty(ref _checkHorizontalAlignment, value);
    }

    public string HorizontalAlignment
    {
        get => _horizontalAlignment;
        set => SetProperty(ref _horizontalAlignment, value);
    }

    public bool CheckVerticalAlignment
    {
        get => _checkVerticalAlignment;
        set => SetProperty(ref _checkVerticalAlignment, value);
    }

    public string VerticalAlignment
    {
        get => _verticalAlignment;
        set => SetProperty(ref _verticalAlignment, value);
    }

    public bool CheckSpaceBefore
    {
        get => _checkSpaceBefore;
        set => SetProperty(ref _checkSpaceBefore, value);
    }

    public string SpaceBefore
    {
        get => _spaceBefore;
        set => SetProperty(ref _spaceBefore, value);
    }

    public bool CheckSpaceAfter
    {
        get => _checkSpaceAfter;
        set => SetProperty(ref _checkSpaceAfter, value);
    }

    public string SpaceAfter
    {
        get => _spaceAfter;
        set => SetProperty(ref _spaceAfter, value);
    }

    public bool CheckFirstLineIndent
    {
        get => _checkFirstLineIndent;
        set => SetProperty(ref _checkFirstLineIndent, value);
    }

    public string FirstLineIndent
    {
        get => _firstLineIndent;
        set => SetProperty(ref _firstLineIndent, value);
    }

    public bool CheckTableAlignment
    {
        get => _checkTableAlignment;
        set => SetProperty(ref _checkTableAlignment, value);
    }

    public string TableAlignment
    {
        get => _tableAlignment;
        set => SetProperty(ref _tableAlignment, value);
    }

    public bool DisallowShading
    {
        get => _disallowShading;
        set => SetProperty(ref _disallowShading, value);
    }

    public bool DisallowTableShading
    {
        get => _disallowTableShading;
        set => SetProperty(ref _disallowTableShading, value);
    }

    public bool DisallowColoredText
    {
        get => _disallowColoredText;
        set => SetProperty(ref _disallowColoredText, value);
    }

    public bool DisallowRowBreakAcrossPages
    {
        get => _disallowRowBreakAcrossPages;
        set => SetProperty(ref _disallowRowBreakAcrossPages, value);
    }

    public bool DisallowItalic
    {
        get => _disallowItalic;
        set => SetProperty(ref _disallowItalic, value);
    }

    public bool DisallowUnderline
    {
        get => _disallowUnderline;
        set => SetProperty(ref _disallowUnderline, value);
    }

    public bool DisallowBorder
    {
        get => _disallowBorder;
        set => SetProperty(ref _disallowBorder, value);
    }

    public bool DisallowShadow
    {
        get => _disallowShadow;
        set => SetProperty(ref _disallowShadow, value);
    }

    /// <summary>
    /// System.Text.Json fills this with properties that match no member when reading and writes
    /// them back when serializing.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownFields { get; set; }

    /// <summary>
    /// Restores each rule to the same value as its field initializer, so a change to any default
    /// must be made in both places. UnknownFields is left untouched, so preserved JSON survives a
    /// reset.
    /// </summary>
    public void ResetToDefaults()
    {
        // Assigns through the properties rather than the fields, so bound views get
        // PropertyChanged for each value that actually changes; resetting settings that are
        // already at their defaults raises none.
        CheckFontName = false;
        FontName = "宋体";
        CheckFontSize = false;
        FontSize = "五号";
        CheckFontColor = false;
        FontColor = "黑色";
        CheckBold = false;
        BoldRequirement = "不加粗";
        CheckLineSpacing = false;
        LineSpacingType = "单倍行距";
        LineSpacingValue = "18.00";
        CheckHorizontalAlignment = false;
        HorizontalAlignment = "居中对齐";
        CheckVerticalAlignment = false;
        VerticalAlignment = "垂直居中";
        CheckSpaceBefore = false;
        SpaceBefore = "0.00";
        CheckSpaceAfter = false;
        SpaceAfter = "0.00";
        CheckFirstLineIndent = false;
        FirstLineIndent = "2.00";
        CheckTableAlignment = false;
        TableAlignment = "居中";
        // The Disallow flags return to false, matching their uninitialized fields.
        DisallowShading = false;
        DisallowTableShading = false;
        DisallowColoredText = false;
        DisallowRowBreakAcrossPages = false;
        DisallowItalic = false;
        DisallowUnderline = false;
        DisallowBorder = false;
        DisallowShadow = false;
    }
}
