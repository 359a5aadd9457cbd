/*
 * Resolves a run's effective colour and checks colour strings against expected colour names or hex
 * values. Every string check first goes through Normalize, so "#ff0000" and "FF0000" compare
 * equal. MatchesExpected maps a few fixed names to hex codes or AUTO, and compares any other
 * expected value directly with the normalized actual colour.
 */
using System;
using System.Linq;
using ZenviRix.AuditSystem.Models;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// Unifies colour checks by comparing resolved effective colours against expected colour names or values.
/// </summary>
public static class EffectiveColorComparer
{
    /// <summary>
    /// The paragraph may be null and is passed straight to the resolver; the result copies the
    /// resolved colour's fields unchanged.
    /// </summary>
    public static EffectiveColorComparisonResult Resolve(
        Run run,
        Paragraph? paragraph,
        EffectiveFormattingResolver resolver)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(resolver);

        var color = resolver.ResolveRunFormatting(run, paragraph).Color;
        return new EffectiveColorComparisonResult
        {
            RawValue = color.RawValue,
            EffectiveRgb = color.FinalRgb,
            IsAutomatic = color.IsAutomatic,
            IsThemeColor = color.IsThemeColor,
            ThemeReference = color.ThemeReference,
            ThemeTint = color.ThemeTint,
            ThemeShade = color.ThemeShade,
            Source = color.Source,
            IsStrictBlack = color.IsStrictBlack,
            IsNearBlack = color.IsNearBlack
        };
    }

    public static bool MatchesExpected(string expectedColor, string actualColor, bool allowNearBlack = false)
    {
        var expected = (expectedColor ?? string.Empty).Trim();
        var normalized = Normalize(actualColor);

        // The black name accepts near black only when allowNearBlack is set, and grey accepts two
        // codes; any other expected value is normalized too, so "#0000ff" matches "0000FF".
        return expected switch
        {
            "黑色" => IsStrictBlack(normalized) || (allowNearBlack && IsNearBlack(normalized)),
            "自动" => normalized == "AUTO",
            "红色" => normalized == "FF0000",
            "蓝色" => normalized == "0000FF",
            "灰色" => normalized is "808080" or "7F7F7F",
            _ => string.Equals(Normalize(expected), normalized, StringComparison.OrdinalIgnoreCase)
        };
    }

    public static bool IsStrictBlack(string color)
    {
        var normalized = Normalize(color);
        // AUTO and the three-digit "000" count as strict black alongside "000000".
        return normalized is "000000" or "000" or "AUTO";
    }

    public static bool IsNearBlack(string color)
    {
        var normalized = Normalize(color);
        // Only six hex digits go on to parsing, so AUTO and short forms are never near black and
        // the parses below cannot fail.
        if (normalized == "AUTO" || normalized.Length != 6 || !normalized.All(Uri.IsHexDigit))
            return false;

        var r = int.Parse(normalized.Substring(0, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
        var g = int.Parse(normalized.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
        var b = int.Parse(normalized.Substring(4, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
        var max = Math.Max(r, Math.Max(g, b));
        var min = Math.Min(r, Math.Min(g, b));

        // For "1A1C20", r=26, g=28, b=32, so max is 32 and the spread is 6, which counts as near
        // black; "000000" is excluded so it stays strict black only.
        return normalized != "000000" && max <= 32 && (max - min) <= 8;
    }

    private static string Normalize(string? value)
    {
        // Null becomes an empty string, so callers never throw on a null colour.
        return (value ?? string.Empty).Trim().TrimStart('#').ToUpperInvariant();
    }
}
