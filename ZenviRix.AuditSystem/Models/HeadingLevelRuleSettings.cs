/*
 * Holds the check settings for one heading level from 1 to 6. They cover how paragraphs of that
 * level are recognized, and which formatting properties to compare against which target values.
 * Each formatting check is a Check flag paired with a target stored as text. The Disallow flags
 * stand alone and have no target. Every setter goes through SetProperty, inherited from
 * ObservableObject. The constructor checks the level and then calls ResetToDefaults, so the
 * level-dependent defaults come only from that method. The JSON members this class does not know
 * are kept in UnknownFields.
 */
using System.Text.Json.Serialization;
using ZenviRix.AuditSystem.Helpers;

namespace ZenviRix.AuditSystem.Models;

public class HeadingLevelRuleSettings : ObservableObject
{
    /// <summary>
    /// Set only in the constructor. DisplayName and ResetToDefaults read it to derive the
    /// level-specific text, so it cannot change once the defaults are built.
    /// </summary>
    private readonly int _levelNumber;

    /// <summary>
    /// Rejects any level outside 1..6 before anything is stored. For example, passing 7 or 0 throws
    /// ArgumentOutOfRangeException, and no settings object is created.
    /// </summary>
    public HeadingLevelRuleSettings(int levelNumber)
    {
        if (levelNumber is < 1 or > 6)
            throw new ArgumentOutOfRangeException(nameof(levelNumber), "标题级别只能是1到6。");

        _levelNumber = levelNumber;
        // Must run after _levelNumber is assigned, because RecognitionValue, MappedStylesText,
        // FontSize and Alignment are all computed from it.
        ResetToDefaults();
    }

    public int LevelNumber => _levelNumber;

    /// <summary>
    /// The "_" arm cannot be reached through the constructor, which limits the level to 1..6.
    /// </summary>
    public string DisplayName => _levelNumber switch
    {
        1 => "一级标题",
        2 => "二级标题",
        3 => "三级标题",
        4 => "四级标题",
        5 => "五级标题",
        6 => "六级标题",
        _ => "标题"
    };
    private bool _isEnabled;

    public bool IsEnabled
    {
        get => _isEnabled;
        set => SetProperty(ref _isEnabled, value);
    }

    /// <summary>
    /// The field initializers from here on are overwritten by ResetToDefaults during construction.
    /// To change a default, change it in ResetToDefaults.
    /// </summary>
    private string _recognitionMode = "Word标题样式";

    public string RecognitionMode
    {
        get => _recognitionMode;
        set => SetProperty(ref _recognitionMode, value);
    }

    /// <summary>
    /// Empty only until construction finishes, because ResetToDefaults sets it to "标题 " followed by
    /// the level number.
    /// </summary>
    private string _recognitionValue = string.Empty;

    public string RecognitionValue
    {
        get => _recognitionValue;
        set => SetProperty(ref _recognitionValue, value);
    }

    private bool _useWordStyleMappings = true;

    public bool UseWordStyleMappings
    {
        get => _useWordStyleMappings;
        set => SetProperty(ref _useWordStyleMappings, value);
    }

    private bool _useOutlineLevel = true;

    public bool UseOutlineLevel
    {
        get => _useOutlineLevel;
        set => SetProperty(ref _useOutlineLevel, value);
    }

    private bool _useNumberingLevel;

    public bool UseNumberingLevel
    {
        get => _useNumberingLevel;
        set => SetProperty(ref _useNumberingLevel, value);
    }

    private bool _useNumberingPattern;

    public bool UseNumberingPattern
    {
        get => _useNumberingPattern;
        set => SetProperty(ref _useNumberingPattern, value);
    }
    /// <summary>
    /// Holds one style name per line. ResetToDefaults writes two names joined by
    /// Environment.NewLine: for level 2 it writes "标题 2" (with a space) and then "Heading2"
    /// (without one).
    /// </summary>
    private string _mappedStylesText = string.Empty;

    public string MappedStylesText
    {
        get => _mappedStylesText;
        set => SetProperty(ref _mappedStylesText, value);
    }
    private bool _checkFontName;

    public bool CheckFontName
    {
        get => _checkFontName;
        set => SetProperty(ref _checkFontName, value);
    }
    private string _fontName = "黑体";

    public string FontName
    {
        get => _fontName;
        set => SetProperty(ref _fontName, value);
    }

    private bool _checkFontSize;

    public bool CheckFontSize
    {
        get => _checkFontSize;
        set => SetProperty(ref _checkFontSize, value);
    }

    /// <summary>
    /// This initializer is the level-1 size. ResetToDefaults replaces it with the size chosen for
    /// the actual level.
    /// </summary>
    private string _fontSize = "三号";

    public string FontSize
    {
        get => _fontSize;
        set => SetProperty(ref _fontSize, value);
    }

    private bool _checkFontColor;

    public bool CheckFontColor
    {
        get => _checkFontColor;
        set => SetProperty(ref _checkFontColor, value);
    }

    private string _fontColor = "黑色";

    public string FontColor
    {
        get => _fontColor;
        set => SetProperty(ref _fontColor, value);
    }

    private bool _checkBold;

    public bool CheckBold
    {
        get => _checkBold;
        set => SetProperty(ref _checkBold, value);
    }

    private string _boldRequirement = "加粗";

    public string BoldRequirement
    {
        get => _boldRequirement;
        set => SetProperty(ref _boldRequirement, value);
    }

    private bool _checkLineSpacing;

    public bool CheckLineSpacing
    {
        get => _checkLineSpacing;
        set => SetProperty(ref _checkLineSpacing, value);
    }

    private string _lineSpacingType = "1.5倍行距";

    public string LineSpacingType
    {
        get => _lineSpacingType;
        set => SetProperty(ref _lineSpacingType, value);
    }

    /// <summary>
    /// Numeric targets such as this one and the spacing and indent values below are kept as strings
    /// with two decimals, not as numbers.
    /// </summary>
    private string _lineSpacingValue = "24.00";

    public string LineSpacingValue
    {
        get => _lineSpacingValue;
        set => SetProperty(ref _lineSpacingValue, value);
    }

    private bool _checkAlignment;

    public bool CheckAlignment
    {
        get => _checkAlignment;
        set => SetProperty(ref _checkAlignment, value);
    }

    private string _alignment = "左对齐";

    public string Alignment
    {
        get => _alignment;
        set => SetProperty(ref _alignment, value);
    }

    private bool _checkSpaceBefore;

    public bool CheckSpaceBefore
    {
        get => _checkSpaceBefore;
        set => SetProperty(ref _checkSpaceBefore, value);
    }

    private string _spaceBefore = "0.00";

    public string SpaceBefore
    {
        get => _spaceBefore;
        set => SetProperty(ref _spaceBefore, value);
    }

    private bool _checkSpaceAfter;

    public bool CheckSpaceAfter
    {
        get => _checkSpaceAfter;
        set => SetProperty(ref _checkSpaceAfter, value);
    }

    private string _spaceAfter = "0.00";

    public string SpaceAfter
    {
        get => _spaceAfter;
        set => SetProperty(ref _spaceAfter, value);
    }

    private bool _checkFirstLineIndent;

    public bool CheckFirstLineIndent
    {
        get => _checkFirstLineIndent;
        set => SetProperty(ref _checkFirstLineIndent, value);
    }

    private string _firstLineIndent = "0.00";

    public string FirstLineIndent
    {
        get => _firstLineIndent;
        set => SetProperty(ref _firstLineIndent, value);
    }

    private bool _checkLeftIndent;

    public bool CheckLeftIndent
    {
        get => _checkLeftIndent;
        set => SetProperty(ref _checkLeftIndent, value);
    }

    private string _leftIndent = "0.00";

    public string LeftIndent
    {
        get => _leftIndent;
        set => SetProperty(ref _leftIndent, value);
    }

    private bool _checkRightIndent;

    public bool CheckRightIndent
    {
        get => _checkRightIndent;
        set => SetProperty(ref _checkRightIndent, value);
    }

    private string _rightIndent = "0.00";

    public string RightIndent
    {
        get => _rightIndent;
        set => SetProperty(ref _rightIndent, value);
    }

    /// <summary>
    /// The Disallow flags have no paired target value; each one alone decides whether its check
    /// applies.
    /// </summary>
    private bool _disallowItalic;

    public bool DisallowItalic
    {
        get => _disallowItalic;
        set => SetProperty(ref _disallowItalic, value);
    }

    private bool _disallowUnderline;

    public bool DisallowUnderline
    {
        get => _disallowUnderline;
        set => SetProperty(ref _disallowUnderline, value);
    }

    private bool _disallowBorder;

    public bool DisallowBorder
    {
        get => _disallowBorder;
        set => SetProperty(ref _disallowBorder, value);
    }

    private bool _disallowShading;

    public bool DisallowShading
    {
        get => _disallowShading;
        set => SetProperty(ref _disallowShading, value);
    }

    private bool _disallowShadow;

    public bool DisallowShadow
    {
        get => _disallowShadow;
        set => SetProperty(ref _disallowShadow, value);
    }

    /// <summary>
    /// System.Text.Json puts JSON members that have no matching property in this dictionary when
    /// reading. It writes them back out when serializing, so those members survive a load and save.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? UnknownFields { get; set; }

    /// <summary>
    /// Turns every check and Disallow flag off and restores all targets. For level 3, this gives
    /// RecognitionValue "标题 3", FontSize "四号" and Alignment "左对齐". It also overwrites any values
    /// the user has edited.
    /// </summary>
    public void ResetToDefaults()
    {
        IsEnabled = false;
        RecognitionMode = "Word标题样式";
        RecognitionValue = $"标题 {_levelNumber}";
        UseWordStyleMappings = true;
        UseOutlineLevel = true;
        UseNumberingLevel = false;
        UseNumberingPattern = false;
        MappedStylesText = $"标题 {_levelNumber}{Environment.NewLine}Heading{_levelNumber}";

        CheckFontName = false;
        FontName = "黑体";

        CheckFontSize = false;
        // Levels 4, 5 and 6 all get "小四": level 4 through its own arm, and levels 5 and 6 through
        // the default arm.
        FontSize = _levelNumber switch
        {
            1 => "三号",
            2 => "小三",
            3 => "四号",
            4 => "小四",
            _ => "小四"
        };

        CheckFontColor = false;
        FontColor = "黑色";

        CheckBold = false;
        BoldRequirement = "加粗";

        CheckLineSpacing = false;
        LineSpacingType = "1.5倍行距";
        LineSpacingValue = "24.00";

        CheckAlignment = false;
        // Only level 1 defaults to centered; every other level is left-aligned.
        Alignment = _levelNumber == 1 ? "居中对齐" : "左对齐";

        CheckSpaceBefore = false;
        SpaceBefore = "0.00";

        CheckSpaceAfter = false;
        SpaceAfter = "0.00";

        CheckFirstLineIndent = false;
        FirstLineIndent = "0.00";

        CheckLeftIndent = false;
        LeftIndent = "0.00";

        CheckRightIndent = false;
        RightIndent = "0.00";

        DisallowItalic = false;
        DisallowUnderline = false;
        DisallowBorder = false;
        DisallowShading = false;
        DisallowShadow = false;
    }
}
