/*
 * Lists every paragraph-type style defined in a Word document, reporting for each its base style,
 * outline level, how many body paragraphs use it, the first non-empty text among them and the
 * heading level the settings assign it. Scan opens the file read-only and asks FindMappedLevel for
 * each style's level. Results sort by usage count descending, then by name.
 */
using ZenviRix.AuditSystem.Models;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
namespace ZenviRix.AuditSystem.Services;

public static class HeadingStyleScanService
{
    public static IReadOnlyList<HeadingStyleScanItem> Scan(string documentPath, HeadingRuleSettings settings)
    {
        // A blank or missing path gives an empty list instead of an exception.
        if (string.IsNullOrWhiteSpace(documentPath) || !File.Exists(documentPath))
            return Array.Empty<HeadingStyleScanItem>();
        using var document = WordprocessingDocument.Open(documentPath, false);
        var main = document.MainDocumentPart;
        if (main?.Document?.Body == null) return Array.Empty<HeadingStyleScanItem>();
        var styles = main.StyleDefinitionsPart?.Styles;
        var paragraphs = main.Document.Body.Descendants<Paragraph>().ToList();
        var result = new List<HeadingStyleScanItem>();
        foreach (var style in styles?.Elements<Style>().Where(item => item.Type?.Value == StyleValues.Paragraph) ?? Enumerable.Empty<Style>())
        {
            string id = style.StyleId?.Value ?? string.Empty;
            // A style without a display name falls back to its id, so name matching still has a
            // value.
            string name = style.StyleName?.Val?.Value ?? id;
            // Only paragraphs that name the style explicitly are counted, compared
            // case-insensitively.
            var owned = paragraphs.Where(paragraph => string.Equals(paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value, id, StringComparison.OrdinalIgnoreCase)).ToList();
            int? mapped = FindMappedLevel(settings, id, name);
            result.Add(new HeadingStyleScanItem
            {
                StyleId = id, StyleName = name,
                BasedOn = style.BasedOn?.Val?.Value ?? string.Empty,
                OutlineLevel = style.StyleParagraphProperties?.OutlineLevel?.Val?.Value is < 9 ? style.StyleParagraphProperties.OutlineLevel.Val.Value + 1 : null,
                ParagraphCount = owned.Count,
                ExampleText = owned.Select(paragraph => string.Concat(paragraph.Descendants<Text>().Select(text => text.Text))).FirstOrDefault(text => text.Length > 0) ?? string.Empty,
                CurrentMappedLevel = mapped
            });
        }
        return result.OrderByDescending(item => item.ParagraphCount).ThenBy(item => item.StyleName, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static int? FindMappedLevel(HeadingRuleSettings settings, string id, string name)
    {
        // An explicit mapping matched by id or name wins over the per-level text lists.
        var direct = settings.StyleMappings.FirstOrDefault(item => string.Equals(item.StyleId, id, StringComparison.OrdinalIgnoreCase) || string.Equals(item.StyleName, name, StringComparison.OrdinalIgnoreCase));
        if (direct != null) return direct.HeadingLevel;
        for (int level = 1; level <= 6; level++)
        {
            // GetLevel takes a zero-based index, and the text splits on line breaks, commas,
            // semicolons and pipes, including full-width forms, so the first of levels 1 to 6 that
            // lists the style is returned.
            if (settings.GetLevel(level - 1).MappedStylesText.Split(new[] { '\r', '\n', ',', '，', ';', '；', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Any(value => string.Equals(value, id, StringComparison.OrdinalIgnoreCase) || string.Equals(value, name, StringComparison.OrdinalIgnoreCase)))
                return level;
        }
        return null;
    }
}
