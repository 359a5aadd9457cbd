/*
 * Holds one scope's set of forbidden character and paragraph formats, from bold and italic to
 * borders, shading, text effects and coloured text, plus an IsEnabled switch for the whole scope.
 * Every setter goes through SetProperty from ObservableObject. HasAnyRule tells whether the scope
 * would forbid anything, and CopyEffectsFrom takes the effect flags from a
 * GlobalFormattingProhibitionSettings. CopyFrom mirrors another scope fully, and Reset returns
 * every flag to false.
 */
using ZenviRix.AuditSystem.Helpers;

namespace ZenviRix.AuditSystem.Models;

public sealed class FormattingProhibitionScopeSettings : ObservableObject
{
    /// <summary>
    /// No initializers: every flag, IsEnabled included, starts false, so a new scope forbids
    /// nothing.
    /// </summary>
    private bool _isEnabled;
    private bool _disallowBold;
    private bool _disallowItalic;
    private bool _disallowSuperscript;
    private bool _disallowSubscript;
    private bool _disallowUnderline;
    private bool _disallowCharacterBorder;
    private bool _disallowParagraphBorder;
    private bool _disallowCharacterShading;
    private bool _disallowParagraphShading;
    private bool _disallowShadow;
    private bool _disallowOutline;
    private bool _disallowEmboss;
    private bool _disallowImprint;
    private bool _disallowGlow;
    private bool _disallowReflection;
    private bool _disallowColoredText;
    private bool _disallowSpecialTextEffects;

    /// <summary>
    /// Master switch: while false, HasAnyRule is false whatever the effect flags hold, and the
    /// flags themselves are kept.
    /// </summary>
    public bool IsEnabled
    {
        get => _isEnabled;
        set => SetProperty(ref _isEnabled, value);
    }

    public bool DisallowBold
    {
        get => _disallowBold;
        set => SetProperty(ref _disallowBold, value);
    }

    public bool DisallowItalic
    {
        get => _disallowItalic;
        set => SetProperty(ref _disallowItalic, value);
    }

    public bool DisallowSuperscript
    {
        get => _disallowSuperscript;
        set => SetProperty(ref _disallowSuperscript, value);
    }

    public bool DisallowSubscript
    {
        get => _disallowSubscript;
        set => SetProperty(ref _disallowSubscript, value);
    }

    public bool DisallowUnderline
    {
        get => _disallowUnderline;
        set => SetProperty(ref _disallowUnderline, value);
    }

    public bool DisallowCharacterBorder
    {
        get => _disallowCharacterBorder;
        set => SetProperty(ref _disallowCharacterBorder, value);
    }

    public bool DisallowParagraphBorder
    {
        get => _disallowParagraphBorder;
        set => SetProperty(ref _disallowParagraphBorder, value);
    }

    public bool DisallowCharacterShading
    {
        get => _disallowCharacterShading;
        set => SetProperty(ref _disallowCharacterShading, value);
    }

    public bool DisallowParagraphShading
    {
        get => _disallowParagraphShading;
        set => SetProperty(ref _disallowParagraphShading, value);
    }

    public bool DisallowShadow
    {
        get => _disallowShadow;
        set => SetProperty(ref _disallowShadow, value);
    }

    public bool DisallowOutline
    {
        get => _disallowOutline;
        set => SetProperty(ref _disallowOutline, value);
    }

    public bool DisallowEmboss
    {
        get => _disallowEmboss;
        set => SetProperty(ref _disallowEmboss, value);
    }

    public bool DisallowImprint
    {
        get => _disallowImprint;
        set => SetProperty(ref _disallowImprint, value);
    }

    public bool DisallowGlow
    {
        get => _disallowGlow;
        set => SetProperty(ref _disallowGlow, value);
    }

    public bool DisallowReflection
    {
        get => _disallowReflection;
        set => SetProperty(ref _disallowReflection, value);
    }

    public bool DisallowColoredText
    {
        get => _disallowColoredText;
        set => SetProperty(ref _disallowColoredText, value);
    }

    public bool DisallowSpecialTextEffects
    {
        get => _disallowSpecialTextEffects;
        set => SetProperty(ref _disallowSpecialTextEffects, value);
    }

    /// <summary>
    /// True only when the scope is enabled and at least one effect flag is set. DisallowBold with
    /// IsEnabled false gives false, and IsEnabled with no flags also gives false. A new Disallow
    /// flag must be added to this chain, both copy methods and Reset, or they will ignore it.
    /// </summary>
    public bool HasAnyRule =>
        IsEnabled &&
        (DisallowBold
         || DisallowItalic
         || DisallowSuperscript
         || DisallowSubscript
         || DisallowUnderline
         || DisallowCharacterBorder
         || DisallowParagraphBorder
         || DisallowCharacterShading
         || DisallowParagraphShading
         || DisallowShadow
         || DisallowOutline
         || DisallowEmboss
         || DisallowImprint
         || DisallowGlow
         || DisallowReflection
         || DisallowColoredText
         || DisallowSpecialTextEffects);

    /// <summary>
    /// Copies the seventeen effect flags one by one through their setters but leaves IsEnabled
    /// untouched, so whether the copied rules apply still depends on this scope's own switch. A
    /// null source throws NullReferenceException at the first read.
    /// </summary>
    internal void CopyEffectsFrom(GlobalFormattingProhibitionSettings source)
    {
        DisallowBold = source.DisallowBold;
        DisallowItalic = source.DisallowItalic;
        DisallowSuperscript = source.DisallowSuperscript;
        DisallowSubscript = source.DisallowSubscript;
        DisallowUnderline = source.DisallowUnderline;
        DisallowCharacterBorder = source.DisallowCharacterBorder;
        DisallowParagraphBorder = source.DisallowParagraphBorder;
        DisallowCharacterShading = source.DisallowCharacterShading;
        DisallowParagraphShading = source.DisallowParagraphShading;
        DisallowShadow = source.DisallowShadow;
        DisallowOutline = source.DisallowOutline;
        DisallowEmboss = source.DisallowEmboss;
        DisallowImprint = source.DisallowImprint;
        DisallowGlow = source.DisallowGlow;
        DisallowReflection = source.DisallowReflection;
        DisallowColoredText = source.DisallowColoredText;
        DisallowSpecialTextEffects = source.DisallowSpecialTextEffects;
    }

    /// <summary>
    /// Copies IsEnabled and all seventeen effect flags, so afterwards HasAnyRule gives the same
    /// answer as on the source.
    /// </summary>
    internal void CopyFrom(FormattingProhibitionScopeSettings source)
    {
        IsEnabled = source.IsEnabled;
        DisallowBold = source.DisallowBold;
        DisallowItalic = source.DisallowItalic;
        DisallowSuperscript = source.DisallowSuperscript;
        DisallowSubscript = source.DisallowSubscript;
        DisallowUnderline = source.DisallowUnderline;
        DisallowCharacterBorder = source.DisallowCharacterBorder;
        DisallowParagraphBorder = source.DisallowParagraphBorder;
        DisallowCharacterShading = source.DisallowCharacterShading;
        DisallowParagraphShading = source.DisallowParagraphShading;
        DisallowShadow = source.DisallowShadow;
        DisallowOutline = source.DisallowOutline;
        DisallowEmboss = source.DisallowEmboss;
        DisallowImprint = source.DisallowImprint;
        DisallowGlow = source.DisallowGlow;
        DisallowReflection = source.DisallowReflection;
        DisallowColoredText = source.DisallowColoredText;
        DisallowSpecialTextEffects = source.DisallowSpecialTextEffects;
    }

    /// <summary>
    /// Sets IsEnabled and every effect flag to false, the same state as a newly built instance,
    /// after which HasAnyRule is false.
    /// </summary>
    internal void Reset()
    {
        IsEnabled = false;
        // Chained assignments run right to left and each passes false through the property setter,
        // so every property still goes through SetProperty.
        DisallowBold = DisallowItalic = DisallowSuperscript = DisallowSubscript = DisallowUnderline = false;
        DisallowCharacterBorder = DisallowParagraphBorder = false;
        DisallowCharacterShading = DisallowParagraphShading = false;
        DisallowShadow = DisallowOutline = DisallowEmboss = DisallowImprint = DisallowGlow = DisallowReflection = false;
        DisallowColoredText = DisallowSpecialTextEffects = false;
    }
}
