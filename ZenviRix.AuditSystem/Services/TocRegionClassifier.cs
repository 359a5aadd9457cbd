/*
 * Classifies each paragraph of an Open XML tree as a table-of-contents entry or as part of a TOC
 * field, and gives each one flags and a semicolon-separated evidence trail. ClassifyAll first
 * checks signals local to the paragraph: a TOC-level style, an enclosing TOC content control,
 * simple-field and field-code text, and "_Toc" hyperlink anchors. MarkComplexFieldRegions then
 * replays begin and end field characters across all paragraphs, so a field spanning several
 * paragraphs marks each of them. RegionType is recomputed from IsTocEntry, so a paragraph
 * classified as an entry stays TocEntry.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using ZenviRix.AuditSystem.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZenviRix.AuditSystem.Services;

/// <summary>识别文档中的目录条目及目录域区域。</summary>
public static class TocRegionClassifier
{
    // Word 复杂域的命令词与指令体需要分属识别，避免误把 PAGEREF 当成 TOC。
    private static readonly Regex TocStyleRegex = new("^(?:TOC|目录)([1-9])$", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// TOC must stand alone, preceded by start or whitespace and followed by whitespace, end or a
    /// switch backslash. "TOC \o" matches, but "PAGEREF _Toc123" does not.
    /// </summary>
    private static readonly Regex TocInstructionRegex = new(@"(?:^|\s)TOC(?:\s|$|\\)", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex PagerefInstructionRegex = new(@"(?:^|\s)PAGEREF(?:\s|$|\\)", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static IReadOnlyDictionary<Paragraph, DocumentRegionClassification> ClassifyAll(OpenXmlElement root, Styles? styles)
    {
        ArgumentNullException.ThrowIfNull(root);
        var paragraphs = root.Descendants<Paragraph>().ToList();
        // Keyed by instance identity, so each Paragraph object gets its own entry.
        var result = new Dictionary<Paragraph, DocumentRegionClassification>(ReferenceComparer<Paragraph>.Instance);
        // Style ids are compared case-insensitively, and when ids repeat the first style wins.
        // Null styles give an empty lookup, so only the raw id is checked.
        var styleLookup = (styles?.Elements<Style>() ?? []).Where(style => !string.IsNullOrWhiteSpace(style.StyleId?.Value)).GroupBy(style => style.StyleId!.Value!, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        foreach (var paragraph in paragraphs)
        {
            var styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value ?? string.Empty;
            var styleName = styleLookup.TryGetValue(styleId, out var style) ? style.StyleName?.Val?.Value ?? string.Empty : string.Empty;
            var classification = new DocumentRegionClassification { StyleId = styleId, StyleName = styleName };
            result[paragraph] = classification;

            var level = MatchTocStyleLevel(styleId, styleName);
            if (level > 0)
            {
                classification.TocLevel = level;
                classification.IsTocEntry = true;
                classification.RegionType = DocumentRegionType.TocEntry;
                AddEvidence(classification, "Style:" + styleId + "/" + styleName);
            }
            if (IsInsideTocContentControl(paragraph))
            {
                classification.IsInsideTocContentControl = true;
                classification.RegionType = classification.IsTocEntry ? DocumentRegionType.TocEntry : DocumentRegionType.TocField;
                AddEvidence(classification, "TocContentControl");
            }
            // Only this paragraph's own field text is checked here; complex fields whose codes sit
            // in other paragraphs are handled by MarkComplexFieldRegions.
            var instruction = string.Join(' ', paragraph.Descendants<SimpleField>().Select(field => field.Instruction?.Value ?? string.Empty));
            var fieldText = string.Join(' ', paragraph.Descendants<FieldCode>().Select(field => field.Text ?? string.Empty));
            var allField = instruction + " " + fieldText;
            if (PagerefInstructionRegex.IsMatch(allField)) MarkPageref(classification);
            if (TocInstructionRegex.IsMatch(allField)) { classification.IsInsideTocField = true; classification.RegionType = classification.IsTocEntry ? DocumentRegionType.TocEntry : DocumentRegionType.TocField; AddEvidence(classification, "TocFieldInstruction"); }
            if (paragraph.Descendants<Hyperlink>().Any(link => (link.Anchor?.Value ?? string.Empty).StartsWith("_Toc", StringComparison.OrdinalIgnoreCase)))
            {
                classification.HasTocHyperlink = true; classification.IsTocEntry = true; classification.RegionType = DocumentRegionType.TocEntry; AddEvidence(classification, "TocHyperlink");
            }
        }
        MarkComplexFieldRegions(paragraphs, result);
        return result;
    }

    /// <summary>
    /// True only when the region is in the TOC and the value is non-empty and made solely of tab,
    /// space, no-break space or zero-width space. A value of only ideographic spaces (U+3000) also
    /// qualifies, but it needs field, content-control, PAGEREF or hyperlink evidence, so a
    /// style-only match is not enough. A null region yields false.
    /// </summary>
    public static bool ShouldExcludeLayoutWhitespace(DocumentRegionClassification? region, string value)
        => region?.IsInToc == true && !string.IsNullOrEmpty(value) && value.All(character => character is '\t' or ' ' or '\u00A0' or '\u200B')
           || region?.IsInToc == true && !string.IsNullOrEmpty(value) && value.All(character => character == '\u3000') && (region.IsInsideTocField || region.IsInsideTocContentControl || region.HasPagerefStructure || region.HasTocHyperlink);

    private static void MarkComplexFieldRegions(IReadOnlyList<Paragraph> paragraphs, IDictionary<Paragraph, DocumentRegionClassification> result)
    {
        // The top of the stack is the innermost open field, so a PAGEREF nested inside a TOC keeps
        // its own instruction. Fields never closed are finalized after the last paragraph.
        var stack = new Stack<FieldState>();
        foreach (var paragraph in paragraphs)
        {
            // A field opened in an earlier paragraph and not yet ended covers this paragraph too.
            foreach (var current in stack) current.Paragraphs.Add(paragraph);
            foreach (var element in paragraph.Descendants())
            {
                if (element is FieldChar fieldChar)
                {
                    // End characters with no open field are ignored.
                    if (fieldChar.FieldCharType?.Value == FieldCharValues.Begin) { var state = new FieldState(); state.Paragraphs.Add(paragraph); stack.Push(state); }
                    else if (fieldChar.FieldCharType?.Value == FieldCharValues.End && stack.Count > 0) FinalizeField(stack.Pop(), result);
                }
                else if (element is FieldCode fieldCode && stack.Count > 0)
                {
                    // Field codes go only to the innermost open field.
                    stack.Peek().Instruction.Append(' ').Append(fieldCode.Text);
                }
                foreach (var current in stack) current.Paragraphs.Add(paragraph);
            }
        }
        while (stack.Count > 0) FinalizeField(stack.Pop(), result);
    }

    private static void FinalizeField(FieldState state, IDictionary<Paragraph, DocumentRegionClassification> result)
    {
        var instruction = state.Instruction.ToString(); var isToc = TocInstructionRegex.IsMatch(instruction); var isPageref = PagerefInstructionRegex.IsMatch(instruction);
        // A field with neither TOC nor PAGEREF in its instruction leaves classifications
        // untouched.
        if (!isToc && !isPageref) return;
        foreach (var paragraph in state.Paragraphs)
        {
            if (!result.TryGetValue(paragraph, out var classification)) continue;
            if (isToc) { classification.IsInsideTocField = true; classification.RegionType = classification.IsTocEntry ? DocumentRegionType.TocEntry : DocumentRegionType.TocField; AddEvidence(classification, "TocComplexFieldResult"); }
            if (isPageref) MarkPageref(classification);
        }
    }

    private static void MarkPageref(DocumentRegionClassification classification) { classification.HasPagerefStructure = true; classification.IsTocEntry = true; classification.RegionType = DocumentRegionType.TocEntry; AddEvidence(classification, "PAGEREF"); }
    /// <summary>
    /// Whitespace, underscores and hyphens are removed before matching, so "TOC 1" gives 1 and
    /// "toc_2" gives 2. The id is tried before the name, and only one digit 1–9 is accepted, so
    /// "TOC10" gives 0.
    /// </summary>
    private static int MatchTocStyleLevel(string styleId, string styleName) { foreach (var candidate in new[] { styleId, styleName }) { var compact = Regex.Replace(candidate ?? string.Empty, @"[\s_\-]", string.Empty); var match = TocStyleRegex.Match(compact); if (match.Success && int.TryParse(match.Groups[1].Value, out var level)) return level; } return 0; }
    /// <summary>
    /// Any sdt ancestor counts, at any depth. Its sdtPr attribute values and inner text are
    /// searched case-insensitively as substrings for "Table of Contents", "TOC" or "目录".
    /// </summary>
    private static bool IsInsideTocContentControl(Paragraph paragraph) { foreach (var ancestor in paragraph.Ancestors()) { if (ancestor.LocalName.Equals("sdt", StringComparison.OrdinalIgnoreCase)) { var props = ancestor.ChildElements.FirstOrDefault(child => child.LocalName.Equals("sdtPr", StringComparison.OrdinalIgnoreCase)); if (props is not null && props.Descendants().SelectMany(element => element.GetAttributes().Select(attribute => attribute.Value ?? string.Empty)).Append(props.InnerText ?? string.Empty).Any(value => value.Contains("Table of Contents", StringComparison.OrdinalIgnoreCase) || value.Contains("TOC", StringComparison.OrdinalIgnoreCase) || value.Contains("目录", StringComparison.OrdinalIgnoreCase))) return true; } } return false; }
    /// <summary>
    /// Evidence is de-duplicated case-insensitively: adding "PAGEREF", then "TocHyperlink", then
    /// "pageref" gives "PAGEREF;TocHyperlink".
    /// </summary>
    private static void AddEvidence(DocumentRegionClassification classification, string evidence) { if (!classification.RecognitionEvidence.Split(';', StringSplitOptions.RemoveEmptyEntries).Contains(evidence, StringComparer.OrdinalIgnoreCase)) classification.RecognitionEvidence = string.IsNullOrWhiteSpace(classification.RecognitionEvidence) ? evidence : classification.RecognitionEvidence + ";" + evidence; }

    /// <summary>
    /// Equality uses ReferenceEquals and RuntimeHelpers.GetHashCode, so it never depends on element
    /// content.
    /// </summary>
    private sealed class ReferenceComparer<T> : IEqualityComparer<T> where T : class { public static ReferenceComparer<T> Instance { get; } = new(); public bool Equals(T? left, T? right) => ReferenceEquals(left, right); public int GetHashCode(T item) => RuntimeHelpers.GetHashCode(item); }
    /// <summary>
    /// Collects one field's instruction text and the set of paragraphs it spans; repeated adds of a
    /// paragraph are harmless.
    /// </summary>
    private sealed class FieldState { public StringBuilder Instruction { get; } = new(); public HashSet<Paragraph> Paragraphs { get; } = new(ReferenceComparer<Paragraph>.Instance); }
}
