/*
 * Classifies one Word paragraph as a heading of level 1 to 6, body text, table text, a
 * table-of-contents entry, a caption or an unmapped heading candidate, and never edits the
 * document. The constructor indexes styles by id and classifies table-of-contents regions for the
 * whole document once, and every Classify call reads that shared state. Classify first rules out
 * table, table-of-contents and caption paragraphs. It then collects level candidates from user
 * mappings, built-in style ids and names, outline level, numbering level and text patterns, and
 * picks one by a fixed priority. Candidates that disagree with the pick are reported as conflicts.
 */
using System.Text.RegularExpressions;
using ZenviRix.AuditSystem.Models;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// DOM/XML-first whole-document heading recognition. Explicit local formatting
/// always outranks document styles, and style/numbering rules always outrank
/// semantic inference. This class only classifies; it never changes the file.
/// </summary>
public sealed class HeadingClassificationService
{
    /// <summary>
    /// Matches dotted decimal numbering at the start of text, such as "1", "1.2" or "3.1.4", when
    /// it is followed by a dot, an enumeration comma, whitespace or the end of the text.
    /// </summary>
    private static readonly Regex DecimalHeading = new(@"^\s*[0-9]+(?:\.[0-9]+)*(?:[.、\s]|$)", RegexOptions.Compiled);
    /// <summary>
    /// Chinese chapter, section and clause markers, enumerated numerals and parenthesised numerals,
    /// used as the last fallback in InferPatternLevel.
    /// </summary>
    private static readonly Regex ChineseHeading = new(@"^\s*(?:第[一二三四五六七八九十百千万0-9]+[章节条]|[一二三四五六七八九十百千万]+[、．.]|[（(][一二三四五六七八九十百千万]+[）)])", RegexOptions.Compiled);
    private readonly MainDocumentPart _mainPart;
    private readonly HeadingRuleSettings _settings;
    private readonly Styles? _styles;
    /// <summary>
    /// Style ids are compared case-insensitively, and when ids repeat, the first style in document
    /// order wins.
    /// </summary>
    private readonly Dictionary<string, Style> _styleMap;
    /// <summary>
    /// Computed once per document, because a paragraph's place in a table of contents depends on
    /// its neighbours and not just on the paragraph itself.
    /// </summary>
    private readonly IReadOnlyDictionary<Paragraph, DocumentRegionClassification> _tocRegions;

    public HeadingClassificationService(MainDocumentPart mainPart, HeadingRuleSettings settings)
    {
        _mainPart = mainPart ?? throw new ArgumentNullException(nameof(mainPart));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _styles = mainPart.StyleDefinitionsPart?.Styles;
        _styleMap = (_styles?.Elements<Style>() ?? [])
            .Where(style => !string.IsNullOrWhiteSpace(style.StyleId?.Value))
            .GroupBy(style => style.StyleId!.Value!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // A part with no Document gets an empty map, so no paragraph is ever treated as a
        // table-of-contents entry.
        _tocRegions = mainPart.Document != null
            ? TocRegionClassifier.ClassifyAll(mainPart.Document, _styles)
            : new Dictionary<Paragraph, DocumentRegionClassification>();
    }

    public HeadingClassificationResult Classify(Paragraph paragraph)
    {
        ArgumentNullException.ThrowIfNull(paragraph);
        var styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value ?? "";
        var style = FindStyle(styleId);
        var styleName = style?.StyleName?.Val?.Value ?? "";
        // Both values are one-based (1 to 6), or null when neither the paragraph nor its style
        // chain sets a value in the range 0 to 5.
        var outline = ResolveOutlineLevel(paragraph, styleId);
        var numbering = ResolveNumberingLevel(paragraph, styleId);

        // These exclusions run before any heading rule, so a cell styled "Heading 1" is still
        // classified as table text.
        if (paragraph.Ancestors<Table>().Any())
            return Result(HeadingParagraphClassification.TableText, 0, HeadingRecognitionSource.None, "表格单元格文字", styleId, styleName, outline, numbering);
        if (_tocRegions.TryGetValue(paragraph, out var tocRegion) && tocRegion.IsInToc)
            return Result(HeadingParagraphClassification.TocEntry, 0, HeadingRecognitionSource.None, tocRegion.RecognitionEvidence, styleId, styleName, outline, numbering);
        if (IsCaption(styleId, styleName))
            return Result(HeadingParagraphClassification.Caption, 0, HeadingRecognitionSource.None, "题注样式", styleId, styleName, outline, numbering);

        // Lower Priority wins: 1 user mapping, 2 built-in style id, 3 built-in style name, 4
        // outline level, 5 numbering level, 6 text pattern.
        var candidates = new List<(int Level, HeadingRecognitionSource Source, string Detail, int Priority)>();
        AddUserMappingCandidates(candidates, styleId, styleName);
        if (TryGetBuiltInLevel(styleId, out var builtInLevel))
            candidates.Add((builtInLevel, HeadingRecognitionSource.BuiltInStyleId, $"StyleId={styleId}", 2));
        if (TryGetBuiltInLevel(styleName, out var nameLevel))
            candidates.Add((nameLevel, HeadingRecognitionSource.BuiltInStyleName, $"StyleName={styleName}", 3));
        // Outline, numbering and pattern candidates only count when the settings for that same
        // level enable the source. For example, an outlineLvl of 1 is only used if level 2 allows
        // outline levels.
        if (outline is >= 1 and <= 6 && GetLevel(outline.Value).UseOutlineLevel)
            candidates.Add((outline.Value, HeadingRecognitionSource.OutlineLevel, $"outlineLvl={outline.Value - 1}", 4));
        if (numbering is >= 1 and <= 6 && GetLevel(numbering.Value).UseNumberingLevel)
            candidates.Add((numbering.Value, HeadingRecognitionSource.NumberingLevel, $"ilvl={numbering.Value - 1}", 5));

        var text = string.Concat(paragraph.Descendants<Text>().Select(item => item.Text));
        var pattern = InferPatternLevel(text);
        if (pattern is >= 1 and <= 6 && GetLevel(pattern.Value).UseNumberingPattern)
            candidates.Add((pattern.Value, HeadingRecognitionSource.NumberingPattern, "启用的标题编号模式", 6));

        if (candidates.Count > 0)
        {
            // Ties within a priority go to the smaller level. For example, user mappings to levels
            // 3 and 2 both have priority 1, so level 2 wins.
            var resolved = candidates.OrderBy(item => item.Priority).ThenBy(item => item.Level).First();
            // Candidates that give the same level as the winner are not reported as conflicts,
            // even when they come from a different source.
            var conflicts = candidates.Where(item => item.Level != resolved.Level)
                .Select(item => $"{item.Source}:{item.Level}级({item.Detail})")
                .Distinct(StringComparer.Ordinal).ToArray();
            return new HeadingClassificationResult
            {
                Classification = ToClassification(resolved.Level),
                HeadingLevel = resolved.Level,
                RecognitionSource = resolved.Source,
                RecognitionDetail = resolved.Detail,
                StyleId = styleId,
                StyleName = styleName,
                OutlineLevel = outline,
                NumberingLevel = numbering,
                HasClassificationConflict = conflicts.Length > 0,
                ClassificationConflicts = conflicts
            };
        }

        // With no enabled source, a heading-like style name or a short numbered text (1 to 80
        // characters) yields UnknownHeadingCandidate at level 0 rather than a guessed level.
        var headingLike = IsHeadingLikeStyle(styleId, styleName) || (text.Length is > 0 and <= 80 && InferPatternLevel(text) != null);
        return Result(headingLike ? HeadingParagraphClassification.UnknownHeadingCandidate : HeadingParagraphClassification.Body, 0,
            headingLike ? HeadingRecognitionSource.FormattingHint : HeadingRecognitionSource.None,
            headingLike ? "存在标题样式/编号特征但尚未映射" : "普通正文", styleId, styleName, outline, numbering);
    }

    private void AddUserMappingCandidates(ICollection<(int, HeadingRecognitionSource, string, int)> candidates, string styleId, string styleName)
    {
        foreach (var mapping in EnumerateMappings())
        {
            // A mapping is skipped when its level is outside 1 to 6 or when that level's rule
            // turns off Word style mappings.
            if (mapping.HeadingLevel is < 1 or > 6 || !GetLevel(mapping.HeadingLevel).UseWordStyleMappings) continue;
            if (MatchesStyle(styleId, styleName, mapping.StyleId, mapping.StyleName))
                candidates.Add((mapping.HeadingLevel, HeadingRecognitionSource.UserStyleMapping, "映射样式=" + First(mapping.StyleName, mapping.StyleId), 1));
        }
    }

    private IEnumerable<HeadingStyleMapping> EnumerateMappings()
    {
        // Explicit mappings come first, followed by the per-level lists. Each per-level value is
        // matched as both a style id and a style name, and repeated values only add duplicate
        // candidates.
        foreach (var mapping in _settings.StyleMappings) yield return mapping;
        for (var level = 1; level <= 6; level++)
        {
            var rule = GetLevel(level);
            foreach (var value in ParseMappings(rule.MappedStylesText).Concat([rule.RecognitionValue]).Where(value => !string.IsNullOrWhiteSpace(value)))
                yield return new HeadingStyleMapping { HeadingLevel = level, StyleId = value, StyleName = value };
        }
    }

    /// <summary>
    /// Splits on line breaks, ASCII or full-width commas and semicolons, and pipes, then trims and
    /// de-duplicates case-insensitively. For example, "TitleA, titlea|TitleB" yields two entries.
    /// </summary>
    private static IEnumerable<string> ParseMappings(string? text)
        => (text ?? "").Split(['\r', '\n', ',', '，', ';', '；', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Converts the one-based heading level used here to the zero-based index that the settings
    /// expect.
    /// </summary>
    private HeadingLevelRuleSettings GetLevel(int oneBased) => _settings.GetLevel(oneBased - 1);
    private Style? FindStyle(string? styleId) => !string.IsNullOrWhiteSpace(styleId) && _styleMap.TryGetValue(styleId, out var style) ? style : null;

    /// <summary>
    /// A value set directly on the paragraph overrides the style chain. Otherwise the nearest style
    /// in the basedOn chain that defines a value supplies it.
    /// </summary>
    private int? ResolveOutlineLevel(Paragraph paragraph, string styleId)
    {
        var level = ToOneBased(paragraph.ParagraphProperties?.OutlineLevel?.Val?.Value);
        if (level != null) return level;
        foreach (var style in GetStyleChain(styleId))
        {
            level = ToOneBased(style.StyleParagraphProperties?.OutlineLevel?.Val?.Value);
            if (level != null) return level;
        }
        return null;
    }

    private int? ResolveNumberingLevel(Paragraph paragraph, string styleId)
    {
        var level = ToOneBased(paragraph.ParagraphProperties?.NumberingProperties?.NumberingLevelReference?.Val?.Value);
        if (level != null) return level;
        foreach (var style in GetStyleChain(styleId))
        {
            level = ToOneBased(style.StyleParagraphProperties?.NumberingProperties?.NumberingLevelReference?.Val?.Value);
            if (level != null) return level;
        }
        return null;
    }

    /// <summary>
    /// Walks basedOn links upward from the paragraph's own style. It stops at an unknown id, an
    /// empty basedOn, a repeated id (a cycle) or the shared maximum inheritance depth.
    /// </summary>
    private IEnumerable<Style> GetStyleChain(string styleId)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var current = styleId;
        for (var depth = 0; depth < EffectiveFormattingResolver.MaximumStyleInheritanceDepth && !string.IsNullOrWhiteSpace(current) && seen.Add(current); depth++)
        {
            var style = FindStyle(current);
            if (style == null) yield break;
            yield return style;
            current = style.BasedOn?.Val?.Value!;
        }
    }

    /// <summary>
    /// Only stored values 0 to 5 map to levels 1 to 6, so Word's body-text outline value 9 or a
    /// deeper list level gives null.
    /// </summary>
    private static int? ToOneBased(int? zeroBased) => zeroBased is >= 0 and < 6 ? zeroBased.Value + 1 : null;
    /// <summary>
    /// Ids and names are normalised and then compared as one pool. For example, an expected
    /// "heading_1" matches an actual name "Heading 1", since both become "heading1".
    /// </summary>
    private static bool MatchesStyle(string actualId, string actualName, string expectedId, string expectedName)
    {
        var actual = new HashSet<string>(new[] { Normalize(actualId), Normalize(actualName) }.Where(value => value.Length > 0), StringComparer.OrdinalIgnoreCase);
        return new[] { expectedId, expectedName }.Select(Normalize).Any(value => value.Length > 0 && actual.Contains(value));
    }

    private static bool TryGetBuiltInLevel(string value, out int level)
    {
        level = 0;
        // Normalisation lets "Heading 1", "heading-1" and "HEADING_1" all match. A single digit is
        // required, so "Heading10" is not recognised.
        var match = Regex.Match(Normalize(value), @"^(?:heading|标题)([1-6])$", RegexOptions.IgnoreCase);
        return match.Success && int.TryParse(match.Groups[1].Value, out level);
    }

    /// <summary>
    /// These are substring tests on the id and name together, so any style whose id or name
    /// contains the word, such as "TableCaption", counts.
    /// </summary>
    private static bool IsCaption(string styleId, string styleName)
        => (styleId + " " + styleName).Contains("Caption", StringComparison.OrdinalIgnoreCase) || (styleId + " " + styleName).Contains("题注", StringComparison.OrdinalIgnoreCase);
    private static bool IsHeadingLikeStyle(string styleId, string styleName)
        => (styleId + " " + styleName).Contains("Heading", StringComparison.OrdinalIgnoreCase) || (styleId + " " + styleName).Contains("标题", StringComparison.OrdinalIgnoreCase);

    private static int? InferPatternLevel(string value)
    {
        // The checks run in order and the first match decides the level. Chapter markers give 1,
        // bare Chinese numerals with a separator give 2, parenthesised numerals give 3, and
        // decimal numbering gives its depth.
        var text = (value ?? "").Trim();
        if (text.StartsWith("第", StringComparison.Ordinal) && text.Contains("章", StringComparison.Ordinal)) return 1;
        if (Regex.IsMatch(text, @"^[一二三四五六七八九十百千万]+[、．.]")) return 2;
        if (Regex.IsMatch(text, @"^[（(][一二三四五六七八九十百千万]+[）)]")) return 3;
        var decimalMatch = DecimalHeading.Match(text);
        // The level is the number of dots after trailing separators are trimmed, plus one, clamped
        // to 1 through 6. "1.2.3 Scope" matches "1.2.3 " and gives 3, "2. Intro" gives 1, and
        // seven segments are capped at 6.
        if (decimalMatch.Success) return Math.Clamp(decimalMatch.Value.TrimEnd('.', '、', ' ').Count(character => character == '.') + 1, 1, 6);
        // Text already tested above never gets this far, so in practice only a section or clause
        // marker without a chapter character reaches this fallback.
        return ChineseHeading.IsMatch(text) ? 1 : null;
    }
    /// <summary>
    /// Removes spaces, underscores and hyphens before lowercasing, so formatting differences
    /// between a style id and its display name do not matter.
    /// </summary>
    private static string Normalize(string? value) => (value ?? "").Replace(" ", "").Replace("_", "").Replace("-", "").Trim().ToLowerInvariant();
    private static string First(string first, string second) => string.IsNullOrWhiteSpace(first) ? second : first;
    private static HeadingParagraphClassification ToClassification(int level) => level switch
    {
        1 => HeadingParagraphClassification.HeadingLevel1,
        2 => HeadingParagraphClassification.HeadingLevel2,
        3 => HeadingParagraphClassification.HeadingLevel3,
        4 => HeadingParagraphClassification.HeadingLevel4,
        5 => HeadingParagraphClassification.HeadingLevel5,
        6 => HeadingParagraphClassification.HeadingLevel6,
        _ => HeadingParagraphClassification.Body
    };
    /// <summary>
    /// Used for results that are not chosen from candidates, so the conflict fields keep their
    /// default values.
    /// </summary>
    private static HeadingClassificationResult Result(HeadingParagraphClassification classification, int level, HeadingRecognitionSource source, string detail, string styleId, string styleName, int? outline, int? numbering)
        => new()
        {
            Classification = classification, HeadingLevel = level, RecognitionSource = source, RecognitionDetail = detail,
            StyleId = styleId, StyleName = styleName, OutlineLevel = outline, NumberingLevel = numbering
        };
}
