/*
 * Checks a Word package for content that can leak hidden or identifying information, such as
 * hidden, white or very small text, hyperlinks, local file paths, bookmarks and configured
 * sensitive terms, and appends each finding to the run result. Audit first collects every text
 * area (body, headers, footers, footnotes, endnotes) together with the part that owns it, then
 * runs each enabled check over all areas in a fixed order. Formatting is read through an
 * EffectiveFormattingResolver when one is found for the document's styles; otherwise the code
 * walks run properties, the style chains and the document defaults by hand. Only the issues added
 * during this call are passed on for locating.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

public static class OtherRequirementAuditService
{
    private static readonly Regex LocalPathRegex = new(
        @"(?<![A-Za-z0-9])(?:[A-Za-z]:[\\/]|\\\\[A-Za-z0-9._$ -]+[\\/]|file:(?:/{2,3})?)[^\s""<>|]+",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static void Audit(
        WordprocessingDocument document,
        MainDocumentPart mainPart,
        Body body,
        OtherRuleSettings settings,
        AuditRunResult result,
        CancellationToken cancellationToken,
        DocumentAuditIndex? documentIndex = null,
        CharacterScanResult? characterScan = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(mainPart);
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(result);

        // Recorded so that the enrichment at the end touches only issues added by this call and
        // leaves earlier issues in the shared result alone.
        var startIssueCount = result.Issues.Count;
        var styles = mainPart.StyleDefinitionsPart?.Styles;
        // The result is discarded; the call comes before the checks, which later look a resolver
        // up through FindForStyles and fall back to manual property walking when none is found.
        _ = EffectiveFormattingResolver.GetOrCreate(mainPart);
        var areas = BuildDocumentAreas(mainPart, body);

        // The order of these calls sets the order in which issues appear in the result.
        AuditSpecialText(areas, styles, settings, result, cancellationToken);
        AuditHyperlinks(areas, settings, result, cancellationToken);
        AuditLocalFilePaths(areas, settings, result, cancellationToken);
        AuditBookmarks(areas, settings, result, cancellationToken);
        // When a character scan is supplied, its audit takes the place of the paragraph-based
        // sensitive-term search, so terms are not checked twice.
        if (characterScan is not null)
        {
            CharacterContentAuditService.Audit(characterScan, settings, result, cancellationToken);
        }
        else
        {
            AuditSensitiveWords(areas, settings, result, cancellationToken);
        }

        if (documentIndex is not null)
        {
            new IssueLocatorService(documentIndex)
                .EnrichLegacyIssues(result.Issues.Skip(startIssueCount));
        }
    }

    /// <summary>
    /// Body comes first, then headers, footers, footnotes and endnotes. Header and footer numbers
    /// count only parts that have a root element, so a part without one leaves no gap in the
    /// labels.
    /// </summary>
    private static List<DocumentArea> BuildDocumentAreas(MainDocumentPart mainPart, Body body)
    {
        var areas = new List<DocumentArea>
        {
            new DocumentArea { Name = "正文", OwnerPart = mainPart, Root = body }
        };

        var headerIndex = 0;
        foreach (var headerPart in mainPart.HeaderParts)
        {
            if (headerPart.Header is null)
            {
                continue;
            }

            headerIndex++;
            areas.Add(new DocumentArea
            {
                Name = $"页眉{headerIndex}",
                OwnerPart = headerPart,
                Root = headerPart.Header
            });
        }

        var footerIndex = 0;
        foreach (var footerPart in mainPart.FooterParts)
        {
            if (footerPart.Footer is null)
            {
                continue;
            }

            footerIndex++;
            areas.Add(new DocumentArea
            {
                Name = $"页脚{footerIndex}",
                OwnerPart = footerPart,
                Root = footerPart.Footer
            });
        }

        if (mainPart.FootnotesPart?.Footnotes is not null)
        {
            areas.Add(new DocumentArea
            {
                Name = "脚注",
                OwnerPart = mainPart.FootnotesPart,
                Root = mainPart.FootnotesPart.Footnotes
            });
        }

        if (mainPart.EndnotesPart?.Endnotes is not null)
        {
            areas.Add(new DocumentArea
            {
                Name = "尾注",
                OwnerPart = mainPart.EndnotesPart,
                Root = mainPart.EndnotesPart.Endnotes
            });
        }

        return areas;
    }

    /// <summary>
    /// The owning part is kept next to the root because hyperlink relationship ids are resolved
    /// against the part that holds the hyperlink, not against the main part.
    /// </summary>
    private sealed class DocumentArea
    {
        public string Name { get; init; } = string.Empty;
        public OpenXmlPart OwnerPart { get; init; } = null!;
        public OpenXmlElement Root { get; init; } = null!;
    }

    private sealed class TinyTextInfo
    {
        public string Text { get; init; } = string.Empty;
        public double? FontSize { get; init; }
    }

    /// <summary>
    /// Runs up to three checks per paragraph, and each check that hits adds at most one issue for
    /// that paragraph, joining the texts of all matching runs into the preview.
    /// </summary>
    private static void AuditSpecialText(
        IEnumerable<DocumentArea> areas,
        Styles? styles,
        OtherRuleSettings settings,
        AuditRunResult result,
        CancellationToken cancellationToken)
    {
        var checkHidden = settings.CheckHiddenText;
        var checkWhite = settings.CheckWhiteText;
        var checkTiny = settings.CheckTinyFont;
        if (!checkHidden && !checkWhite && !checkTiny)
        {
            return;
        }

        // A comma is turned into a dot so "4,5" parses as 4.5; a threshold that does not parse
        // falls back to 5 points.
        var minimumFontSize = double.TryParse(
            settings.TinyFontThreshold.Trim().Replace(',', '.'),
            NumberStyles.Number,
            CultureInfo.InvariantCulture,
            out var parsedThreshold) ? parsedThreshold : 5.0;

        foreach (var area in areas)
        {
            // Numbering is per area and counts only paragraphs with non-blank text; nested
            // paragraphs such as those in tables are counted too, since Descendants walks the
            // whole tree.
            var index = 0;
            foreach (var paragraph in area.Root.Descendants<Paragraph>())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var paragraphText = GetParagraphText(paragraph);
                if (string.IsNullOrWhiteSpace(paragraphText))
                {
                    continue;
                }

                // Increased before the visible-run filter, so a paragraph skipped below still
                // takes a number and labels stay in line with the sensitive-term check, which
                // numbers paragraphs the same way.
                index++;
                var runs = paragraph.Descendants<Run>().Where(HasVisibleText).ToList();
                if (runs.Count == 0)
                {
                    continue;
                }

                var location = $"{area.Name}第{index}段";
                if (checkHidden)
                {
                    var hiddenRuns = runs
                        .Where(run => ResolveHidden(run, paragraph, styles))
                        .Select(GetRunText)
                        .Where(text => !string.IsNullOrWhiteSpace(text))
                        .ToList();
                    if (hiddenRuns.Count > 0)
                    {
                        var preview = MakePreview(string.Join("、", hiddenRuns));
                        AddIssue(result, AuditIssueSeverity.Serious, location,
                            "发现隐藏文字，可能包含未显示的暗标信息。", "无隐藏文字", preview, preview);
                    }
                }

                if (checkWhite)
                {
                    var whiteRuns = runs
                        .Where(run => IsWhiteColor(ResolveFontColor(run, paragraph, styles)))
                        .Select(GetRunText)
                        .Where(text => !string.IsNullOrWhiteSpace(text))
                        .ToList();
                    if (whiteRuns.Count > 0)
                    {
                        var preview = MakePreview(string.Join("、", whiteRuns));
                        AddIssue(result, AuditIssueSeverity.Serious, location,
                            "发现白色或不可见文字，可能隐藏暗标信息。", "无白色隐藏文字", preview, preview);
                    }
                }

                if (checkTiny)
                {
                    // Runs whose size cannot be resolved are left out instead of being treated as
                    // small.
                    var tinyRuns = runs
                        .Select(run => new TinyTextInfo
                        {
                            Text = GetRunText(run),
                            FontSize = ResolveFontSizePoints(run, paragraph, styles)
                        })
                        .Where(item => !string.IsNullOrWhiteSpace(item.Text)
                            && item.FontSize.HasValue
                            && item.FontSize.Value < minimumFontSize)
                        .ToList();
                    if (tinyRuns.Count > 0)
                    {
                        var smallest = tinyRuns.Where(item => item.FontSize.HasValue).Min(item => item.FontSize!.Value);
                        var preview = MakePreview(string.Join("、", tinyRuns.Select(item => item.Text)));
                        AddIssue(result, AuditIssueSeverity.Tip, location,
                            $"发现小于{minimumFontSize:0.##}磅的文字，最小字号为{smallest:0.##}磅。",
                            $"字号不小于{minimumFontSize:0.##}磅", $"{smallest:0.##}磅", preview);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Without a resolver, sources are tried in precedence order and the first one that carries
    /// Vanish or WebHidden decides; within one source Vanish is read first. No setting anywhere
    /// means the text is visible.
    /// </summary>
    private static bool ResolveHidden(Run run, Paragraph paragraph, Styles? styles)
    {
        var resolver = EffectiveFormattingResolver.FindForStyles(styles);
        if (resolver is not null)
        {
            return resolver.ResolveRunFormatting(run, paragraph).Hidden;
        }

        foreach (var source in BuildRunPropertySources(run, paragraph, styles))
        {
            var vanish = source.GetFirstChild<Vanish>();
            if (vanish is not null)
            {
                return ReadOnOffValue(vanish);
            }

            var webHidden = source.GetFirstChild<WebHidden>();
            if (webHidden is not null)
            {
                return ReadOnOffValue(webHidden);
            }
        }
        return false;
    }

    /// <summary>
    /// Without a resolver, the first explicit colour wins and is normalised, so "#ffffff" becomes
    /// "FFFFFF"; if no source sets one, "AUTO" is returned, which IsWhiteColor never treats as
    /// white.
    /// </summary>
    private static string ResolveFontColor(Run run, Paragraph paragraph, Styles? styles)
    {
        var resolver = EffectiveFormattingResolver.FindForStyles(styles);
        if (resolver is not null)
        {
            return resolver.ResolveRunFormatting(run, paragraph).Color.FinalRgb;
        }

        foreach (var source in BuildRunPropertySources(run, paragraph, styles))
        {
            var value = source.GetFirstChild<Color>()?.Val?.Value;
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim().TrimStart('#').ToUpperInvariant();
            }
        }
        return "AUTO";
    }

    /// <summary>
    /// The fallback reads the size value as half-points, so a value of 21 gives 10.5 points; null
    /// means no source sets a size.
    /// </summary>
    private static double? ResolveFontSizePoints(Run run, Paragraph paragraph, Styles? styles)
    {
        var resolver = EffectiveFormattingResolver.FindForStyles(styles);
        if (resolver is not null)
        {
            return resolver.ResolveRunFormatting(run, paragraph).FontSizePoints;
        }

        foreach (var source in BuildRunPropertySources(run, paragraph, styles))
        {
            var fontSize = source.GetFirstChild<FontSize>()?.Val?.Value;
            if (double.TryParse(fontSize, NumberStyles.Number, CultureInfo.InvariantCulture, out var halfPoints))
            {
                return halfPoints / 2.0;
            }
        }
        return null;
    }

    /// <summary>
    /// Near-white FEFEFE is counted as white along with the six- and three-digit white forms.
    /// </summary>
    private static bool IsWhiteColor(string color)
    {
        var normalized = color.Trim().TrimStart('#').ToUpperInvariant();
        return normalized is "FFFFFF" or "FFF" or "FEFEFE";
    }

    /// <summary>
    /// A toggle element with no value attribute counts as switched on.
    /// </summary>
    private static bool ReadOnOffValue(OnOffType property)
    {
        return property.Val?.Value ?? true;
    }

    /// <summary>
    /// Every hyperlink element is reported as one issue whatever its target, and HYPERLINK field
    /// codes are reported after them using the same running number for the area.
    /// </summary>
    private static void AuditHyperlinks(
        IEnumerable<DocumentArea> areas,
        OtherRuleSettings settings,
        AuditRunResult result,
        CancellationToken cancellationToken)
    {
        if (!settings.CheckHyperlinks)
        {
            return;
        }

        foreach (var area in areas)
        {
            var index = 0;
            foreach (var hyperlink in area.Root.Descendants<Hyperlink>())
            {
                cancellationToken.ThrowIfCancellationRequested();
                index++;
                var displayText = string.Concat(hyperlink.Descendants<Text>().Select(text => text.Text));
                var target = ResolveHyperlinkTarget(area.OwnerPart, hyperlink);
                // When no target can be resolved, the display text is shown as the actual value
                // instead.
                var actual = string.IsNullOrWhiteSpace(target) ? displayText : target;
                AddIssue(result, AuditIssueSeverity.Serious, $"{area.Name}第{index}个超链接",
                    "文档中存在超链接，可能包含网址、邮箱或来源信息。", "无超链接",
                    string.IsNullOrWhiteSpace(actual) ? "存在超链接" : actual,
                    MakePreview(displayText + " " + target));
            }

            // Field texts are de-duplicated per area without regard to case, so repeated identical
            // HYPERLINK fields give one issue.
            foreach (var fieldText in area.Root.Descendants<FieldCode>()
                .Select(field => field.Text)
                .Where(text => !string.IsNullOrWhiteSpace(text) && text.Contains("HYPERLINK", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList())
            {
                cancellationToken.ThrowIfCancellationRequested();
                index++;
                AddIssue(result, AuditIssueSeverity.Serious, $"{area.Name}第{index}个超链接",
                    "文档域代码中存在超链接。", "无超链接",
                    MakePreview(fieldText), MakePreview(fieldText));
            }
        }
    }

    /// <summary>
    /// Tries the external relationship named by the hyperlink id first, then the internal anchor
    /// with a label prefix, and returns an empty string when neither gives a value.
    /// </summary>
    private static string ResolveHyperlinkTarget(OpenXmlPart ownerPart, Hyperlink hyperlink)
    {
        var relationshipId = hyperlink.Id?.Value ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(relationshipId))
        {
            try
            {
                var relationship = ownerPart.HyperlinkRelationships.FirstOrDefault(item =>
                    string.Equals(item.Id, relationshipId, StringComparison.OrdinalIgnoreCase));
                var target = relationship?.Uri?.ToString() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(target))
                {
                    return target;
                }
            }
            catch
            {
                // 关系读取失败时继续使用显示文本和锚点兜底。
            }
        }

        var anchor = hyperlink.Anchor?.Value ?? string.Empty;
        return string.IsNullOrWhiteSpace(anchor) ? string.Empty : "文档内部定位：" + anchor;
    }

    /// <summary>
    /// Paths are gathered from text, field codes and hyperlink targets across all areas into one
    /// case-insensitive set, so a path that appears in both the body and a footer is reported once,
    /// with no area in its location.
    /// </summary>
    private static void AuditLocalFilePaths(
        IEnumerable<DocumentArea> areas,
        OtherRuleSettings settings,
        AuditRunResult result,
        CancellationToken cancellationToken)
    {
        if (!settings.CheckLocalFilePaths)
        {
            return;
        }

        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var area in areas)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var texts = area.Root.Descendants<Text>().Select(text => text.Text)
                .Concat(area.Root.Descendants<FieldCode>().Select(field => field.Text))
                .Where(text => !string.IsNullOrWhiteSpace(text));
            foreach (var text in texts)
            {
                foreach (Match match in LocalPathRegex.Matches(text!))
                {
                    if (!string.IsNullOrWhiteSpace(match.Value))
                    {
                        found.Add(match.Value);
                    }
                }
            }

            foreach (var hyperlink in area.Root.Descendants<Hyperlink>())
            {
                var target = ResolveHyperlinkTarget(area.OwnerPart, hyperlink);
                foreach (Match match in LocalPathRegex.Matches(target))
                {
                    if (!string.IsNullOrWhiteSpace(match.Value))
                    {
                        found.Add(match.Value);
                    }
                }
            }
        }

        var index = 0;
        // At most 100 paths become individual issues; the count in the summary below covers all of
        // them.
        foreach (var value in found.Take(100))
        {
            index++;
            AddIssue(result, AuditIssueSeverity.Serious, $"本地路径第{index}处",
                "文档中存在本地文件路径，可能泄露电脑目录、用户名或单位信息。", "无本地文件路径", value, value);
        }
        if (found.Count > 100)
        {
            AddIssue(result, AuditIssueSeverity.Tip, "本地路径汇总",
                $"文档共发现{found.Count}个本地路径，当前仅列出前100个。", "无本地文件路径", $"{found.Count}个", string.Empty);
        }
    }

    private static void AuditBookmarks(
        IEnumerable<DocumentArea> areas,
        OtherRuleSettings settings,
        AuditRunResult result,
        CancellationToken cancellationToken)
    {
        if (!settings.CheckBookmarks)
        {
            return;
        }

        // All areas feed one list, and the whole check adds a single tip at most, not one issue
        // per bookmark.
        var names = new List<string>();
        foreach (var area in areas)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // "_GoBack" is excluded by name, in any case.
            var areaNames = area.Root.Descendants<BookmarkStart>()
                .Select(bookmark => bookmark.Name?.Value ?? string.Empty)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Where(name => !string.Equals(name, "_GoBack", StringComparison.OrdinalIgnoreCase));
            names.AddRange(areaNames);
        }

        var distinct = names.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(name => name).ToList();
        if (distinct.Count == 0)
        {
            return;
        }

        // Only the first 20 sorted names are listed; with 25 names the preview shows 20 of them
        // followed by a total of 25.
        var preview = string.Join("、", distinct.Take(20));
        if (distinct.Count > 20)
        {
            preview += $"……共{distinct.Count}个";
        }
        AddIssue(result, AuditIssueSeverity.Tip, "文档书签",
            $"文档中存在{distinct.Count}个书签或隐藏定位标记。", "无敏感书签名称", preview, preview);
    }

    private static void AuditSensitiveWords(
        IEnumerable<DocumentArea> areas,
        OtherRuleSettings settings,
        AuditRunResult result,
        CancellationToken cancellationToken)
    {
        if (!settings.CheckSensitiveTerms)
        {
            return;
        }

        // Terms may be separated by ASCII or full-width commas and semicolons, line breaks or
        // pipes; entries are trimmed, empty ones dropped and duplicates removed without regard to
        // case.
        var words = settings.SensitiveTermsText
            .Split(new[] { ',', '，', ';', '；', '\r', '\n', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (words.Count == 0)
        {
            return;
        }

        foreach (var area in areas)
        {
            var index = 0;
            foreach (var paragraph in area.Root.Descendants<Paragraph>())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var text = GetParagraphText(paragraph);
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                index++;
                // Each term found is its own issue, so a paragraph holding two terms yields two
                // issues with the same location.
                foreach (var word in words)
                {
                    if (text.Contains(word, StringComparison.OrdinalIgnoreCase))
                    {
                        AddIssue(result, AuditIssueSeverity.Serious, $"{area.Name}第{index}段",
                            $"发现敏感词“{word}”。", "不包含暗标敏感词", word, MakePreview(text));
                    }
                }
            }
        }
    }

    /// <summary>
    /// The list order is the precedence order used by the fallback lookups: direct run properties,
    /// the character style chain, the paragraph style chain, then document defaults, and callers
    /// stop at the first source that sets the property.
    /// </summary>
    private static List<OpenXmlElement> BuildRunPropertySources(
        Run run,
        Paragraph paragraph,
        Styles? styles)
    {
        var resolver = EffectiveFormattingResolver.FindForStyles(styles);
        if (resolver is not null)
        {
            return resolver.GetRunPropertySources(run, paragraph).ToList();
        }

        var sources = new List<OpenXmlElement>();
        if (run.RunProperties is not null)
        {
            sources.Add(run.RunProperties);
        }

        var runStyleId = run.RunProperties?.RunStyle?.Val?.Value;
        AddRunStyleSources(sources, styles, runStyleId);

        var paragraphStyleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
        AddRunStyleSources(sources, styles, paragraphStyleId);

        var runPropertiesDefault = styles?.DocDefaults?.RunPropertiesDefault?.RunPropertiesBaseStyle;
        if (runPropertiesDefault is not null)
        {
            sources.Add(runPropertiesDefault);
        }
        return sources;
    }

    private static void AddRunStyleSources(ICollection<OpenXmlElement> sources, Styles? styles, string? styleId)
    {
        foreach (var style in GetStyleChain(styles, styleId))
        {
            if (style.StyleRunProperties is not null)
            {
                sources.Add(style.StyleRunProperties);
            }
        }
    }

    /// <summary>
    /// Follows basedOn links from the given style, with style ids compared without regard to case.
    /// The visited set ends a cycle: A based on B based on A yields A and B, then stops. A missing
    /// style ends the chain early.
    /// </summary>
    private static IEnumerable<Style> GetStyleChain(Styles? styles, string? styleId)
    {
        if (styles is null || string.IsNullOrWhiteSpace(styleId))
        {
            yield break;
        }

        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var currentStyleId = styleId;
        while (!string.IsNullOrWhiteSpace(currentStyleId) && visited.Add(currentStyleId))
        {
            var style = styles.Elements<Style>()
                .FirstOrDefault(item => string.Equals(item.StyleId?.Value, currentStyleId, StringComparison.OrdinalIgnoreCase));
            if (style is null)
            {
                yield break;
            }

            yield return style;
            currentStyleId = style.BasedOn?.Val?.Value;
        }
    }

    private static bool HasVisibleText(Run run)
    {
        return EffectiveFormattingResolver.HasVisibleText(run);
    }

    private static string GetRunText(Run run)
    {
        return string.Concat(run.Descendants<Text>().Select(text => text.Text));
    }

    private static string GetParagraphText(Paragraph paragraph)
    {
        // Trimmed so that paragraphs holding only spaces count as empty in both paragraph checks.
        return string.Concat(paragraph.Descendants<Text>().Select(text => text.Text)).Trim();
    }

    /// <summary>
    /// Line breaks become spaces and the result is trimmed; text longer than the limit is cut, so
    /// 100 characters become the first 80 followed by an ellipsis.
    /// </summary>
    private static string MakePreview(string text, int maximumLength = 80)
    {
        var normalized = text.Replace("\r", " ").Replace("\n", " ").Trim();
        return normalized.Length <= maximumLength ? normalized : normalized[..maximumLength] + "…";
    }

    private static void AddIssue(
        AuditRunResult result,
        AuditIssueSeverity severity,
        string location,
        string message,
        string expected,
        string actual,
        string sourceText)
    {
        // Every issue from this service carries the same category value.
        result.Issues.Add(new AuditIssue
        {
            Severity = severity,
            Category = "其他要求",
            Location = location,
            Message = message,
            Expected = expected,
            Actual = actual,
            SourceText = sourceText
        });
    }
}
