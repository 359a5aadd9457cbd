/// <summary>
/// 字色比较的统一语义结果。
/// </summary>
using ZenviRix.AuditSystem.Helpers;

namespace ZenviRix.AuditSystem.Models;

public sealed class EffectiveColorComparisonResult
{
    public string RawValue { get; init; } = "auto";
    /// <summary>
    /// RawColor, Tint, Shade and ColorSource are read-only aliases that return the stored RawValue,
    /// ThemeTint, ThemeShade and Source.
    /// </summary>
    public string RawColor => RawValue;
    public bool IsAutomatic { get; init; }
    public bool IsThemeColor { get; init; }
    /// <summary>
    /// Six hex digits with no "#" prefix; "000000" unless set.
    /// </summary>
    public string EffectiveRgb { get; init; } = "000000";
    public string ThemeReference { get; init; } = string.Empty;
    public string ThemeTint { get; init; } = string.Empty;
    public string Tint => ThemeTint;
    public string ThemeShade { get; init; } = string.Empty;
    public string Shade => ThemeShade;
    /// <summary>
    /// Unless set, the source is a Word-default entry labelled "自动颜色".
    /// </summary>
    public FormattingSourceInfo Source { get; init; } = FormattingSourceInfo.WordDefault("自动颜色");
    public FormattingSourceInfo ColorSource => Source;
    public bool IsStrictBlack { get; init; }
    public bool IsNearBlack { get; init; }
}
