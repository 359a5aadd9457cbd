/*
 * Splits the body's paragraphs into consecutive ranges, one per SectionProperties element in
 * document order, and reads each section's margins, page size, orientation and break type into a
 * SectionLayoutInfo. A section ends at the paragraph that contains its SectionProperties. When no
 * containing paragraph is found, as with a properties element placed directly in the body, the
 * section ends at the last paragraph. The next section starts right after the previous end. The
 * optional DocumentAuditIndex supplies node ids and original text for the boundary paragraphs;
 * without it, node ids stay empty and the preview is built from the paragraph's Text runs.
 */
using ZenviRix.AuditSystem.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZenviRix.AuditSystem.Services;

public static class SectionLayoutResolver
{
    public static IReadOnlyList<SectionLayoutInfo> Resolve(Body body, DocumentAuditIndex? documentIndex = null)
    {
        ArgumentNullException.ThrowIfNull(body);
        var paragraphs = body.Descendants<Paragraph>().ToList();
        // Maps each paragraph object to its zero-based position so a section's containing
        // paragraph can be located without rescanning the list.
        var indexMap = paragraphs.Select((paragraph, index) => (paragraph, index)).ToDictionary(item => item.paragraph, item => item.index);
        var properties = body.Descendants<SectionProperties>().ToList();
        var result = new List<SectionLayoutInfo>(properties.Count);
        var start = 0;
        for (var i = 0; i < properties.Count; i++)
        {
            var section = properties[i];
            var anchor = section.Ancestors<Paragraph>().FirstOrDefault();
            // With no containing paragraph, or one not in the map, the section runs to the last
            // paragraph, or to -1 when the body has no paragraphs at all.
            var end = anchor is not null && indexMap.TryGetValue(anchor, out var index) ? index : Math.Max(-1, paragraphs.Count - 1);
            // Clamping keeps start inside the list. With 5 paragraphs and a previous end of 4,
            // start 5 becomes 4, so a later section reuses the last paragraph instead of indexing
            // past the end.
            var normalizedStart = paragraphs.Count == 0 ? -1 : Math.Clamp(start, 0, paragraphs.Count - 1);
            // Keeps the range from running backwards, so end is never before start whenever a
            // paragraph exists.
            if (end >= 0 && end < normalizedStart) end = normalizedStart;
            var startParagraph = normalizedStart >= 0 ? paragraphs[normalizedStart] : null;
            var endParagraph = end >= 0 ? paragraphs[end] : null;
            var startNode = documentIndex?.FindParagraph(startParagraph);
            var endNode = documentIndex?.FindParagraph(endParagraph);
            var margin = section.GetFirstChild<PageMargin>();
            var pageSize = section.GetFirstChild<PageSize>();
            // Paragraph indexes are reported 1-based with 0 meaning no paragraph, while
            // SectionNodeId uses the zero-based loop index. For example, a section anchored in the
            // third paragraph reports EndParagraphIndex 3.
            result.Add(new SectionLayoutInfo
            {
                SectionIndex = i + 1,
                StartParagraphIndex = normalizedStart >= 0 ? normalizedStart + 1 : 0,
                EndParagraphIndex = end >= 0 ? end + 1 : 0,
                StartParagraphNodeId = startNode?.NodeId ?? string.Empty,
                EndParagraphNodeId = endNode?.NodeId ?? string.Empty,
                StartParagraphPreview = MakePreview(startNode?.OriginalText ?? string.Concat(startParagraph?.Descendants<Text>().Select(text => text.Text) ?? Enumerable.Empty<string>())),
                SectionNodeId = $"MAIN|SECTION|{i}",
                TopMarginTwips = margin?.Top?.Value,
                BottomMarginTwips = margin?.Bottom?.Value,
                LeftMarginTwips = margin?.Left?.Value,
                RightMarginTwips = margin?.Right?.Value,
                HeaderDistanceTwips = margin?.Header?.Value,
                FooterDistanceTwips = margin?.Footer?.Value,
                GutterTwips = margin?.Gutter?.Value,
                SectionBreakType = FormatSectionBreakType(section.GetFirstChild<SectionType>()?.Val),
                Orientation = FormatOrientation(pageSize?.Orient),
                PageSize = pageSize?.Width?.Value is { } width && pageSize.Height?.Value is { } height ? $"{width}x{height} twips" : string.Empty,
                PageWidthTwips = pageSize?.Width?.Value,
                PageHeightTwips = pageSize?.Height?.Value,
                SectionProperties = section,
                StartParagraph = startParagraph
            });
            // Example: with paragraphs 0..4 and the first SectionProperties in paragraph 2,
            // section one covers 0..2 and section two starts at 3.
            start = end + 1;
        }
        return result;
    }

    /// <summary>
    /// Trims the text and returns a fixed placeholder when nothing is left. Longer text is cut to
    /// 30 characters plus an ellipsis, so a 45-character paragraph shows its first 30 characters
    /// followed by "…".
    /// </summary>
    private static string MakePreview(string text)
    {
        var value = (text ?? string.Empty).Trim();
        if (value.Length == 0) return "（空段落）";
        return value.Length <= 30 ? value : value[..30] + "…";
    }

    /// <summary>
    /// A missing section type is reported as NextPage, and any value not listed here becomes
    /// "Unknown".
    /// </summary>
    private static string FormatSectionBreakType(EnumValue<SectionMarkValues>? value)
    {
        var raw = value?.Value;
        if (raw is null) return "NextPage";
        if (raw == SectionMarkValues.Continuous) return "Continuous";
        if (raw == SectionMarkValues.NextPage) return "NextPage";
        if (raw == SectionMarkValues.EvenPage) return "EvenPage";
        if (raw == SectionMarkValues.OddPage) return "OddPage";
        if (raw == SectionMarkValues.NextColumn) return "NextColumn";
        return "Unknown";
    }

    /// <summary>
    /// A missing orientation counts as Portrait.
    /// </summary>
    private static string FormatOrientation(EnumValue<PageOrientationValues>? value)
    {
        var raw = value?.Value;
        if (raw is null || raw == PageOrientationValues.Portrait) return "Portrait";
        if (raw == PageOrientationValues.Landscape) return "Landscape";
        return "Unknown";
    }
}
