/*
 * Detects engineering unit tokens such as m² or DN100 in paragraph text, and lets superscript or
 * subscript digits inside them take the resolved font of the letter directly before them.
 * FindRanges runs the shared regex over the text. ApplyAdjacentFontInheritance uses those ranges
 * to pick candidate digits and checks both characters' run properties and font-slot state through
 * the private helpers. It then swaps in the neighbour's font, with a source record explaining the
 * inheritance. A self-check result record is also declared here.
 */
using ZenviRix.AuditSystem.Models;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZenviRix.AuditSystem.Services;

public static class EngineeringUnitFormattingService
{
    /// <summary>
    /// Matches an optional number, an optional per-unit prefix, then mm/cm/km/m/t followed by
    /// ordinary or script digits; or a single area or volume character; or DN/PE/SDR with digits.
    /// The lookarounds reject matches attached to ASCII letters or digits, so "m2" matches but
    /// "am2" does not.
    /// </summary>
    private static readonly Regex UnitRegex = new(
        @"(?<![A-Za-z0-9])(?:\d+(?:\.\d+)?)?(?:(?:株/|个/|t/)?(?:mm|cm|km|m|t)[0-9⁰¹²³⁴⁵⁶⁷⁸⁹₀₁₂₃₄₅₆₇₈₉]+|[㎡㎥]|DN\d+|PE\d+|SDR\d+)(?![A-Za-z0-9])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Code points that IsScriptDigit accepts without looking at the run's vertical alignment.
    /// </summary>
    private static readonly HashSet<int> ScriptDigits = new() { 0x00B2, 0x00B3, 0x00B9, 0x2070, 0x2074, 0x2075, 0x2076, 0x2077, 0x2078, 0x2079, 0x2080, 0x2081, 0x2082, 0x2083, 0x2084, 0x2085, 0x2086, 0x2087, 0x2088, 0x2089 };

    /// <summary>
    /// Null text gives an empty result, and offsets are UTF-16 indexes into the text.
    /// </summary>
    public static IReadOnlyList<EngineeringUnitTextRange> FindRanges(string text) => UnitRegex.Matches(text ?? string.Empty).Select(match => new EngineeringUnitTextRange(match.Index, match.Length, match.Value)).ToArray();

    public static IReadOnlyList<ResolvedVisibleCharacterFormatting> ApplyAdjacentFontInheritance(string paragraphText, IReadOnlyList<ResolvedVisibleCharacterFormatting> characters)
    {
        // Returns the caller's list itself when nothing can change; otherwise the result is a
        // modified copy.
        if (characters.Count == 0 || string.IsNullOrEmpty(paragraphText)) return characters;
        var ranges = FindRanges(paragraphText);
        if (ranges.Count == 0) return characters;
        var updated = characters.ToList();
        for (var index = 0; index < updated.Count; index++)
        {
            var current = updated[index];
            // Only characters lying wholly inside one matched range qualify.
            var inUnit = ranges.Any(range => current.CharacterStart >= range.Start && current.CharacterStart + current.CharacterLength <= range.Start + range.Length);
            if (!IsScriptDigit(current) || current.CharacterStart <= 0 || !inUnit || HasDirectFontSetting(current.SourceRun) || current.HasFontSlotConflict) continue;
            // Finds the nearest earlier character ending exactly where this one starts; because
            // updated is written in place, that neighbour may already have been replaced earlier
            // in this loop.
            var previousIndex = updated.FindLastIndex(index - 1, item => item.CharacterStart + item.CharacterLength == current.CharacterStart);
            if (previousIndex < 0) continue;
            var previous = updated[previousIndex];
            // The base must be a single letter whose font comes from a non-fallback, conflict-free
            // source, with the same character style and a font name other than the literal tested
            // here.
            if (!IsUnitBaseCharacter(previous.Character) || previous.FontSlotSource.IsFallback || previous.HasFontSlotConflict || !SameCharacterStyle(previous.SourceRun, current.SourceRun) || EffectiveFormattingResolver.FontNamesEqual(previous.FontName, "未明确设置")) continue;
            var source = new FormattingSourceInfo { SourceType = "AdjacentUnitInheritance", Description = "连续工程单位从相邻字符“" + previous.Character + "”继承有效字体", StyleId = previous.FontSlotSource.StyleId, InheritanceDepth = previous.FontSlotSource.InheritanceDepth, IsInherited = true, Diagnostic = "BaseCharacter=" + previous.UnicodeCodePoint + ";BaseSource=" + previous.FontSlotSource.SourceType };
            updated[index] = current.WithAdjacentUnitFont(previous.FontName, source, previous.Character);
        }
        return updated;
    }

    private static bool HasDirectFontSetting(Run? run)
    {
        var fonts = run?.RunProperties?.RunFonts;
        // The complex-script font attribute is not checked, so a run setting only that is still
        // treated as having no direct font.
        return fonts is not null && (fonts.HighAnsi != null || fonts.Ascii != null || fonts.EastAsia != null);
    }

    private static bool IsScriptDigit(ResolvedVisibleCharacterFormatting character)
    {
        var vertical = character.SourceRun?.RunProperties?.VerticalTextAlignment?.Val?.Value;
        if (ScriptDigits.Contains(character.CodePoint)) return true;
        if (character.Character.Length != 1 || !char.IsDigit(character.Character[0])) return false;
        // A plain digit counts only when its run is marked superscript or subscript.
        return vertical.HasValue && (vertical.Value == VerticalPositionValues.Superscript || vertical.Value == VerticalPositionValues.Subscript);
    }

    private static bool SameCharacterStyle(Run? left, Run? right)
    {
        var leftStyle = left?.RunProperties?.RunStyle?.Val?.Value ?? string.Empty;
        var rightStyle = right?.RunProperties?.RunStyle?.Val?.Value ?? string.Empty;
        // Missing runs or styles compare as empty, so two unstyled runs match.
        return string.Equals(leftStyle, rightStyle, System.StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsUnitBaseCharacter(string value) => !string.IsNullOrEmpty(value) && value.Length == 1 && (value[0] is 'M' or 'm' || char.IsLetter(value[0]));
}

public sealed record EngineeringUnitTocWhitespaceSelfCheckResult(int TotalCount, int PassedCount, IReadOnlyList<string> Details, string SampleDocumentPath, string ReportFilePath, IReadOnlyList<int> RepeatedIssueCounts)
{
    /// <summary>
    /// Zero checks with zero passed also counts as passed.
    /// </summary>
    public bool Passed => TotalCount == PassedCount;
}
