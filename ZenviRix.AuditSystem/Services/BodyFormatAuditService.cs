/*
 * Checks the formatting of body paragraphs in a Word document against BodyRuleSettings and appends
 * each mismatch to the run result as an AuditIssue. AuditCore walks the body's paragraphs and
 * skips table paragraphs, blank ones and anything the heading classifier marks as a heading. It
 * numbers the remaining paragraphs and runs two groups of checks on each. The first group covers
 * character-level font name, size, color and bold, grouped into contiguous character ranges. The
 * second covers paragraph-level line spacing, alignment, spacing before and after, and first-line
 * indent. Values from a DocumentFormattingSnapshot are used when one is available; otherwise
 * formatting is resolved live from the OpenXml style chain. All issues go into the shared
 * result.Issues list, and the count taken before each paragraph lets the locator attach positions
 * only to that paragraph's new issues.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using ZenviRix.AuditSystem.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZenviRix.AuditSystem.Services;

public static class BodyFormatAuditService
{
    /// <summary>
    /// Shared tolerance for NearlyEquals, applied to point sizes, spacing multiples, line counts
    /// and indent characters alike; for example 12.04 matches 12, but 12.06 does not.
    /// </summary>
    private const double NumberTolerance = 0.05;

    /// <summary>
    /// Takes its inputs from the document model, including its formatting snapshot, so
    /// per-paragraph cached character and paragraph formats can replace live resolution.
    /// </summary>
    public static void Audit(DocumentModel documentModel, BodyRuleSettings settings, AuditRunResult result, CancellationToken cancellationToken, bool allowNearBlackTextColor = false, HeadingRuleSettings? headingSettings = null)
    {
        ArgumentNullException.ThrowIfNull(documentModel);
        AuditCore(
            documentModel.MainDocumentPart,
            documentModel.Body,
            settings,
            result,
            cancellationToken,
            documentModel.AuditIndex,
            allowNearBlackTextColor,
            headingSettings,
            documentModel.Formatting);
    }

    /// <summary>
    /// Works on raw OpenXml parts and passes no formatting snapshot, so every value is resolved
    /// from the element tree; the audit index is optional and controls both snapshot lookup and
    /// issue location.
    /// </summary>
    public static void Audit(MainDocumentPart mainPart, Body body, BodyRuleSettings settings, AuditRunResult result, CancellationToken cancellationToken, DocumentAuditIndex? documentIndex = null, bool allowNearBlackTextColor = false, HeadingRuleSettings? headingSettings = null)
    {
        AuditCore(mainPart, body, settings, result, cancellationToken, documentIndex, allowNearBlackTextColor, headingSettings, null);
    }

    private static void AuditCore(MainDocumentPart mainPart, Body body, BodyRuleSettings settings, AuditRunResult result, CancellationToken cancellationToken, DocumentAuditIndex? documentIndex, bool allowNearBlackTextColor, HeadingRuleSettings? headingSettings, DocumentFormattingSnapshot? formattingSnapshot)
    {
        ArgumentNullException.ThrowIfNull(mainPart);
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(result);

        // Styles is null when the package has no style definitions part; the fallback helpers then
        // see no style chain and no document defaults.
        var styles = mainPart.StyleDefinitionsPart?.Styles;
        var themeFontResolver = EffectiveFormattingResolver.GetOrCreate(mainPart);
        // Without an audit index no locator exists, and issues are added without positions
        // attached.
        var issueLocator = documentIndex is null ? null : new IssueLocatorService(documentIndex);
        // With no heading settings a default instance is used for classification, but the
        // unknown-heading test below still reads the original null.
        var headingClassifier = new HeadingClassificationService(mainPart, headingSettings ?? new HeadingRuleSettings());
        // Counts only paragraphs that survive every filter, so a blank line, then a heading, then
        // a body paragraph labels that paragraph as body paragraph 1.
        var bodyNumber = 0;

        // Descendants also yields paragraphs nested inside tables and other containers; only table
        // paragraphs are filtered out below.
        foreach (var paragraph in body.Descendants<Paragraph>())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (paragraph.Ancestors<Table>().Any())
            {
                continue;
            }

            // The trimmed concatenation of all Text elements; whitespace-only paragraphs are
            // skipped and are never numbered.
            var text = GetParagraphText(paragraph);
            if (string.IsNullOrWhiteSpace(text))
            {
                continue;
            }

            var headingInfo = headingClassifier.Classify(paragraph);
            // Real headings and the three expatriate front-matter classifications never receive
            // body checks.
            if (headingInfo.IsHeading ||
                headingInfo.Classification == HeadingParagraphClassification.ExpatriateTitle ||
                headingInfo.Classification == HeadingParagraphClassification.ExpatriateAbstractHeading ||
                headingInfo.Classification == HeadingParagraphClassification.ExpatriateKeywordsHeading)
            {
                continue;
            }

            // Unknown heading candidates are skipped unless TreatUnknownHeadingAsBody is true;
            // when headingSettings is null the null-conditional gives null, which is not true, so
            // they are skipped.
            if (headingInfo.Classification == HeadingParagraphClassification.UnknownHeadingCandidate &&
                headingSettings?.RecognitionSettings.TreatUnknownHeadingAsBody != true)
            {
                continue;
            }

            bodyNumber++;
            var location = $"正文第{bodyNumber}段";
            var sourceText = MakePreview(text);
            // Only runs with visible text count; the list decides whether character checks run at
            // all and serves as the fallback source for the reference font size.
            var runs = paragraph.Descendants<Run>().Where(HasVisibleText).ToList();
            // Records where this paragraph's issues will begin, so AttachNewIssues touches only
            // the issues added by the two audit calls below.
            var issueStartIndex = result.Issues.Count;
            var paragraphSnapshotNode = documentIndex?.FindParagraph(paragraph);
            // Cached values need both a snapshot node, which depends on the index, and a
            // formatting snapshot; if either is missing the value is null and the audit methods
            // resolve formatting themselves.
            var cachedCharacters = paragraphSnapshotNode != null && formattingSnapshot != null
                ? formattingSnapshot.GetCharacters(paragraphSnapshotNode)
                : null;
            var cachedParagraphFormat = paragraphSnapshotNode != null && formattingSnapshot != null
                ? formattingSnapshot.GetParagraphFormat(paragraphSnapshotNode)
                : null;

            AuditRunFormatting(paragraph, runs, styles, themeFontResolver, settings, result, location, sourceText, documentIndex, allowNearBlackTextColor, cachedCharacters);
            AuditParagraphFormatting(paragraph, runs, styles, themeFontResolver, settings, result, location, sourceText, cachedParagraphFormat, cachedCharacters);
            issueLocator?.AttachNewIssues(result, issueStartIndex, paragraph);
        }
    }

    /// <summary>
    /// Runs each enabled character rule over the resolved visible characters and emits one issue
    /// per contiguous range that fails that rule.
    /// </summary>
    private static void AuditRunFormatting(
        Paragraph paragraph,
        IReadOnlyCollection<Run> textRuns,
        Styles? styles,
        EffectiveFormattingResolver themeFontResolver,
        BodyRuleSettings settings,
        AuditRunResult result,
        string location,
        string sourceText,
        DocumentAuditIndex? documentIndex,
        bool allowNearBlackTextColor,
        IReadOnlyList<ResolvedVisibleCharacterFormatting>? cachedCharacters)
    {
        // A paragraph with no visible runs gets no character checks, even when cached characters
        // exist.
        if (textRuns.Count == 0)
        {
            return;
        }

        var characters = cachedCharacters ?? themeFontResolver.ResolveVisibleCharacterFormatting(paragraph, documentIndex: documentIndex);

        if (settings.CheckFontName)
        {
            // Only characters with a confirmed font can fail; unconfirmed ones are never reported.
            // The raw font name is shown when present, so a change in the raw name also splits a
            // range.
            foreach (var range in GroupCharacterRanges(
                characters,
                item => item.HasConfirmedFont && !EffectiveFormattingResolver.FontNamesEqual(item.FontName, settings.FontName),
                item => string.IsNullOrWhiteSpace(item.RawFontName) ? item.FontName : item.RawFontName))
            {
                AddIssue(result, location, $"要求正文{settings.FontName}，字符“{range.Text}”当前为{range.Value}。", settings.FontName, range.Value, sourceText, range.Text);
                // AddIssue has just appended at the end of the list, so [^1] is that issue, and
                // the range offsets are copied onto it.
                ApplyCharacterRange(result.Issues[^1], range);
            }
        }

        if (settings.CheckFontSize)
        {
            // If the size rule cannot be parsed, one explanatory issue is added for this paragraph
            // and no character size checks run; this repeats for every body paragraph.
            if (!TryGetFontSizePoints(settings.FontSize, out var expectedPoints))
            {
                AddIssue(result, location, "正文字号规则无法识别。", settings.FontSize, "无法执行字号检查", sourceText, "");
            }
            else
            {
                foreach (var range in GroupCharacterRanges(
                    characters,
                    item => !item.FontSizePoints.HasValue || !NearlyEquals(item.FontSizePoints.Value, expectedPoints),
                    item => EffectiveFormattingResolver.FormatFontSize(item.FontSizePoints)))
                {
                    AddIssue(result, location, $"要求正文字号为{settings.FontSize}，字符“{range.Text}”当前为{range.Value}。", settings.FontSize, range.Value, sourceText, range.Text);
                    ApplyCharacterRange(result.Issues[^1], range);
                }
            }
        }

        if (settings.CheckFontColor)
        {
            // Comparison is delegated to EffectiveColorComparer, which also receives the
            // near-black allowance flag.
            foreach (var range in GroupCharacterRanges(characters, item => !ColorMatches(settings.FontColor, item.Color, allowNearBlackTextColor), item => FormatColor(item.Color)))
            {
                AddIssue(result, location, $"要求正文字体颜色为{settings.FontColor}，字符“{range.Text}”当前为{range.Value}。", settings.FontColor, range.Value, sourceText, range.Text);
                ApplyCharacterRange(result.Issues[^1], range);
            }
        }

        if (settings.CheckBold)
        {
            // Bold is expected only when the requirement is exactly "加粗", ignoring case; any other
            // text means the characters are expected not to be bold.
            var expectedBold = string.Equals(settings.BoldRequirement, "加粗", StringComparison.OrdinalIgnoreCase);
            foreach (var range in GroupCharacterRanges(characters, item => item.Bold != expectedBold, item => item.Bold ? "加粗" : "不加粗"))
            {
                AddIssue(result, location, $"要求正文{settings.BoldRequirement}，字符“{range.Text}”当前为{range.Value}。", settings.BoldRequirement, range.Value, sourceText, range.Text);
                ApplyCharacterRange(result.Issues[^1], range);
            }
        }
    }

    /// <summary>
    /// Uses the shared resolver when one is registered for these styles. Otherwise it scans the
    /// property sources in priority order and returns the first size found; values are half-points,
    /// so "24" becomes 12 pt.
    /// </summary>
    private static double? ResolveFontSizePoints(Run run, Paragraph paragraph, Styles? styles)
    {
        var resolver = EffectiveFormattingResolver.FindForStyles(styles);
        if (resolver is not null)
        {
            return resolver.ResolveRunFormatting(run, paragraph).FontSizePoints;
        }

        foreach (var element in BuildRunPropertySources(run, paragraph, styles))
        {
            // Within one element sz wins over szCs, and the first element that has either one
            // decides the result.
            var value = element.GetFirstChild<FontSize>()?.Val?.Value ?? element.GetFirstChild<FontSizeComplexScript>()?.Val?.Value;
            if (double.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var halfPoints))
            {
                return halfPoints / 2d;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the resolver's final RGB when one is available. Otherwise it returns the first
    /// non-blank color value, trimmed and uppercased, or "AUTO" when no source sets one.
    /// </summary>
    private static string ResolveFontColor(Run run, Paragraph paragraph, Styles? styles)
    {
        var resolver = EffectiveFormattingResolver.FindForStyles(styles);
        if (resolver is not null)
        {
            return resolver.ResolveRunFormatting(run, paragraph).Color.FinalRgb;
        }

        foreach (var element in BuildRunPropertySources(run, paragraph, styles))
        {
            var color = element.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.Color>()?.Val?.Value;
            if (!string.IsNullOrWhiteSpace(color))
            {
                return color.Trim().ToUpperInvariant();
            }
        }

        return "AUTO";
    }

    /// <summary>
    /// A bold element with no val attribute counts as on, following the OOXML toggle convention;
    /// when no source has the element the result is false.
    /// </summary>
    private static bool ResolveBold(Run run, Paragraph paragraph, Styles? styles)
    {
        var resolver = EffectiveFormattingResolver.FindForStyles(styles);
        if (resolver is not null)
        {
            return resolver.ResolveRunFormatting(run, paragraph).Bold;
        }

        foreach (var element in BuildRunPropertySources(run, paragraph, styles))
        {
            var bold = element.GetFirstChild<Bold>();
            if (bold is not null)
            {
                return bold.Val?.Value ?? true;
            }
        }

        return false;
    }

    private static void AuditParagraphFormatting(
        Paragraph paragraph,
        IReadOnlyCollection<Run> textRuns,
        Styles? styles,
        EffectiveFormattingResolver formattingResolver,
        BodyRuleSettings settings,
        AuditRunResult result,
        string location,
        string sourceText,
        ParagraphFormatSnapshot? paragraphFormat,
        IReadOnlyList<ResolvedVisibleCharacterFormatting>? cachedCharacters)
    {
        // Built even when a snapshot exists, because alignment is always read from these XML
        // sources.
        var paragraphSources = BuildParagraphPropertySources(paragraph, styles);
        // Reference size for converting point spacing into lines. It is the first cached character
        // size, then the first run that resolves a size, and finally 12 pt.
        var fontSize = (cachedCharacters?.Select(item => item.FontSizePoints).FirstOrDefault(value => value.HasValue)
            ?? textRuns.Select(run => ResolveFontSizePoints(run, paragraph, styles)).FirstOrDefault(value => value.HasValue))
            ?? 12d;

        if (settings.CheckLineSpacing)
        {
            // Line spacing comes from the snapshot when present, otherwise from the first source
            // that sets a line value.
            var actual = paragraphFormat is null ? ResolveLineSpacing(paragraphSources) : ResolveLineSpacing(paragraphFormat);
            if (!LineSpacingMatches(settings.LineSpacingType, settings.LineSpacingValue, actual))
            {
                var expected = BuildExpectedLineSpacingText(settings.LineSpacingType, settings.LineSpacingValue);
                AddIssue(result, location, $"要求正文{expected}，当前为{actual.DisplayText}。", expected, actual.DisplayText, sourceText, "");
            }
        }

        if (settings.CheckAlignment)
        {
            // Alignment ignores the snapshot and reads only the paragraph property sources.
            var actual = ResolveAlignment(paragraphSources);
            var expected = NormalizeAlignment(settings.Alignment);
            if (!string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
            {
                AddIssue(result, location, $"要求正文{expected}，当前为{actual}。", expected, actual, sourceText, "");
            }
        }

        if (settings.CheckSpaceBefore)
        {
            var actual = paragraphFormat is null ? ResolveParagraphSpacing(paragraphSources, isBefore: true, fontSize) : ResolveParagraphSpacing(paragraphFormat.SpaceBefore, fontSize);
            if (!TryParseNumber(settings.SpaceBefore, out var expected))
            {
                AddIssue(result, location, "正文段前间距规则数值无效。", settings.SpaceBefore, "无法执行检查", sourceText, "");
            }
            else if (actual.LineValue is null || !NearlyEquals(actual.LineValue.Value, expected))
            {
                var expectedText = $"{expected:0.00}行";
                AddIssue(result, location, $"要求正文段前间距{expectedText}，当前为{actual.DisplayText}。", expectedText, actual.DisplayText, sourceText, "");
            }
        }

        if (settings.CheckSpaceAfter)
        {
            var actual = paragraphFormat is null ? ResolveParagraphSpacing(paragraphSources, isBefore: false, fontSize) : ResolveParagraphSpacing(paragraphFormat.SpaceAfter, fontSize);
            if (!TryParseNumber(settings.SpaceAfter, out var expected))
            {
                AddIssue(result, location, "正文段后间距规则数值无效。", settings.SpaceAfter, "无法执行检查", sourceText, "");
            }
            else if (actual.LineValue is null || !NearlyEquals(actual.LineValue.Value, expected))
            {
                var expectedText = $"{expected:0.00}行";
                AddIssue(result, location, $"要求正文段后间距{expectedText}，当前为{actual.DisplayText}。", expectedText, actual.DisplayText, sourceText, "");
            }
        }

        if (settings.CheckFirstLineIndent)
        {
            // Indent always comes from the live resolver, measured in characters, whether or not a
            // snapshot exists.
            var actualIndent = formattingResolver.ResolveParagraphFormatting(paragraph).FirstLineIndentCharacters;
            if (!TryParseNumber(settings.FirstLineIndent, out var expectedIndent))
            {
                AddIssue(result, location, "正文首行缩进规则数值无效。", settings.FirstLineIndent, "无法执行检查", sourceText, "");
            }
            else if (!NearlyEquals(actualIndent, expectedIndent))
            {
                var expectedText = $"{expectedIndent:0.00}字符";
                var actualText = $"{actualIndent:0.00}字符";
                AddIssue(result, location, $"要求正文首行缩进{expectedText}，当前为{actualText}。", expectedText, actualText, sourceText, "");
            }
        }
    }

    /// <summary>
    /// The first source with a parseable line value wins. Exact and AtLeast values are twentieths
    /// of a point, so 360 becomes 18 pt. Auto values are 240ths of a line, so 360 becomes 1.5
    /// times.
    /// </summary>
    private static LineSpacingInfo ResolveLineSpacing(IEnumerable<OpenXmlElement> sources)
    {
        foreach (var element in sources)
        {
            var spacing = element.GetFirstChild<SpacingBetweenLines>();
            if (spacing?.Line is null || !double.TryParse(spacing.Line.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var line))
            {
                continue;
            }

            // The raw lineRule attribute in the WordprocessingML namespace is read first; when it
            // is absent the default attribute's null Value becomes an empty string.
            var lineRule = spacing.GetAttributes().FirstOrDefault(attribute => attribute.LocalName == "lineRule" && attribute.NamespaceUri == "http://schemas.openxmlformats.org/wordprocessingml/2006/main").Value ?? string.Empty;
            if (string.IsNullOrWhiteSpace(lineRule))
            {
                // Falls back to the typed enum's text, then to Auto when the element has no rule
                // at all.
                lineRule = spacing.LineRule?.Value.ToString() ?? "Auto";
            }

            if (string.Equals(lineRule, "Exact", StringComparison.OrdinalIgnoreCase))
            {
                var points = line / 20d;
                return new LineSpacingInfo
                {
                    Kind = "Exact",
                    Value = points,
                    DisplayText = $"固定值{points:0.00}磅"
                };
            }

            if (string.Equals(lineRule, "AtLeast", StringComparison.OrdinalIgnoreCase))
            {
                var points = line / 20d;
                return new LineSpacingInfo
                {
                    Kind = "AtLeast",
                    Value = points,
                    DisplayText = $"最小值{points:0.00}磅"
                };
            }

            var multiple = line / 240d;
            return new LineSpacingInfo
            {
                Kind = "Auto",
                Value = multiple,
                DisplayText = FormatMultipleLineSpacing(multiple)
            };
        }

        // With no line setting anywhere, single spacing is assumed.
        return new LineSpacingInfo { Kind = "Auto", Value = 1d, DisplayText = "单倍行距" };
    }

    /// <summary>
    /// Snapshot variant: the fixed rule is accepted as "Exactly" or "Exact", and precomputed points
    /// are preferred over twips divided by 20. A missing auto value defaults to 240, which is 1.0
    /// times.
    /// </summary>
    private static LineSpacingInfo ResolveLineSpacing(ParagraphFormatSnapshot paragraphFormat)
    {
        var rule = paragraphFormat.LineSpacingRule;
        if (string.Equals(rule, "Exactly", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(rule, "Exact", StringComparison.OrdinalIgnoreCase))
        {
            var points = paragraphFormat.LineSpacingPoints ?? paragraphFormat.LineSpacing.GetValueOrDefault() / 20d;
            return new LineSpacingInfo { Kind = "Exact", Value = points, DisplayText = $"固定值{points:0.00}磅" };
        }

        if (string.Equals(rule, "AtLeast", StringComparison.OrdinalIgnoreCase))
        {
            var points = paragraphFormat.LineSpacingPoints ?? paragraphFormat.LineSpacing.GetValueOrDefault() / 20d;
            return new LineSpacingInfo { Kind = "AtLeast", Value = points, DisplayText = $"最小值{points:0.00}磅" };
        }

        var multiple = paragraphFormat.LineSpacingMultiple
            ?? paragraphFormat.LineSpacing.GetValueOrDefault(240d) / 240d;
        return new LineSpacingInfo { Kind = "Auto", Value = multiple, DisplayText = FormatMultipleLineSpacing(multiple) };
    }

    /// <summary>
    /// A rule containing "固定" needs Exact spacing within tolerance of the parsed value, and an
    /// unparsable value fails. Any other rule needs Auto spacing, so AtLeast never matches. The
    /// multiple is picked by substring: "1.5倍行距" gives 1.5, "2倍" or "2.0" gives 2, and anything
    /// else gives 1. expectedValue is not read on that path.
    /// </summary>
    private static bool LineSpacingMatches(string? expectedType, string? expectedValue, LineSpacingInfo actual)
    {
        var type = expectedType?.Trim() ?? string.Empty;
        if (type.Contains("固定", StringComparison.OrdinalIgnoreCase))
        {
            return actual.Kind == "Exact" &&
                TryParseNumber(expectedValue, out var expectedPoints) &&
                actual.Value is not null &&
                NearlyEquals(actual.Value.Value, expectedPoints);
        }

        if (actual.Kind != "Auto" || actual.Value is null)
        {
            return false;
        }

        var expectedMultiple = type switch
        {
            var value when value.Contains("1.5") => 1.5d,
            var value when value.Contains("2倍") || value.Contains("2.0") => 2d,
            _ => 1d
        };

        return NearlyEquals(actual.Value.Value, expectedMultiple);
    }

    /// <summary>
    /// Finds the first source with a jc child, matched by local name and ignoring case, reads its
    /// val attribute and maps it to a label; it returns left alignment when no source sets one.
    /// </summary>
    private static string ResolveAlignment(IEnumerable<OpenXmlElement> sources)
    {
        foreach (var element in sources)
        {
            var jc = element.ChildElements.FirstOrDefault(element => string.Equals(element.LocalName, "jc", StringComparison.OrdinalIgnoreCase));
            var horizontalAlignment = jc?.GetAttributes().FirstOrDefault(attribute => string.Equals(attribute.LocalName, "val", StringComparison.OrdinalIgnoreCase)).Value ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(horizontalAlignment))
            {
                return NormalizeResolvedAlignment(horizontalAlignment);
            }
        }

        return "左对齐";
    }

    /// <summary>
    /// Maps OOXML justification values to display labels; start and end map like left and right,
    /// and unrecognized values fall to left.
    /// </summary>
    private static string NormalizeResolvedAlignment(string value) => value.Trim().ToLowerInvariant() switch
    {
        "center" => "居中对齐",
        "right" or "end" => "右对齐",
        "both" => "两端对齐",
        "distribute" or "thaidistribute" => "分散对齐",
        "left" or "start" => "左对齐",
        _ => "左对齐"
    };

    /// <summary>
    /// Runs two passes. The first scans every source for auto spacing or line-unit values in
    /// hundredths, so afterLines 50 gives 0.50 lines. The second looks for twips only if nothing
    /// turned up. So a style's line-unit value outranks a direct twips value, and before=240 with a
    /// 12 pt font gives 1.00 line.
    /// </summary>
    private static ParagraphSpacingInfo ResolveParagraphSpacing(IEnumerable<OpenXmlElement> sources, bool isBefore, double referenceFontSize)
    {
        // Materialized because the sources are enumerated twice.
        var elements = sources.ToList();
        foreach (var element in elements)
        {
            var spacing = element.GetFirstChild<SpacingBetweenLines>();
            var auto = isBefore ? spacing?.BeforeAutoSpacing?.Value : spacing?.AfterAutoSpacing?.Value;
            if (auto == true)
            {
                return new ParagraphSpacingInfo { LineValue = null, DisplayText = "自动" };
            }

            var lines = isBefore ? spacing?.BeforeLines?.Value : spacing?.AfterLines?.Value;
            if (lines.HasValue)
            {
                var value = lines.Value / 100d;
                return new ParagraphSpacingInfo { LineValue = value, DisplayText = $"{value:0.00}行" };
            }
        }

        foreach (var element in elements)
        {
            var spacing = element.GetFirstChild<SpacingBetweenLines>();
            var raw = isBefore ? spacing?.Before?.Value : spacing?.After?.Value;
            if (!double.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var twips))
            {
                continue;
            }

            var points = twips / 20d;
            var lineValue = referenceFontSize <= 0 ? 0d : points / referenceFontSize;
            return new ParagraphSpacingInfo { LineValue = lineValue, DisplayText = $"{lineValue:0.00}行" };
        }

        // With no spacing set anywhere the paragraph is treated as having zero lines.
        return new ParagraphSpacingInfo { LineValue = 0d, DisplayText = "0.00行" };
    }

    /// <summary>
    /// Snapshot variant: points are divided by the reference size, this path has no auto case, and
    /// a reference size of zero or less yields 0.
    /// </summary>
    private static ParagraphSpacingInfo ResolveParagraphSpacing(double points, double referenceFontSize)
    {
        var lineValue = referenceFontSize <= 0 ? 0d : points / referenceFontSize;
        return new ParagraphSpacingInfo { LineValue = lineValue, DisplayText = $"{lineValue:0.00}行" };
    }

    /// <summary>
    /// Fallback order is direct run properties, the run style chain, the paragraph style chain,
    /// then document defaults; callers take the first hit, so earlier entries take precedence.
    /// </summary>
    private static List<OpenXmlElement> BuildRunPropertySources(Run run, Paragraph paragraph, Styles? styles)
    {
        var resolver = EffectiveFormattingResolver.FindForStyles(styles);
        if (resolver is not null)
        {
            // Copies the resolver's sources into a new list.
            return [.. resolver.GetRunPropertySources(run, paragraph)];
        }

        var sources = new List<OpenXmlElement>();
        if (run.RunProperties is not null)
        {
            sources.Add(run.RunProperties);
        }

        var runStyleId = run.RunProperties?.RunStyle?.Val?.Value;
        foreach (var style in GetStyleChain(styles, runStyleId))
        {
            if (style.StyleRunProperties is not null)
            {
                sources.Add(style.StyleRunProperties);
            }
        }

        var paragraphStyleId = GetParagraphStyleId(paragraph, styles);
        foreach (var style in GetStyleChain(styles, paragraphStyleId))
        {
            if (style.StyleRunProperties is not null)
            {
                sources.Add(style.StyleRunProperties);
            }
        }

        if (styles?.DocDefaults?.RunPropertiesDefault?.RunPropertiesBaseStyle is { } docDefaults)
        {
            sources.Add(docDefaults);
        }

        return sources;
    }

    /// <summary>
    /// Fallback order is direct paragraph properties, the paragraph style chain, then document
    /// defaults.
    /// </summary>
    private static List<OpenXmlElement> BuildParagraphPropertySources(Paragraph paragraph, Styles? styles)
    {
        var resolver = EffectiveFormattingResolver.FindForStyles(styles);
        if (resolver is not null)
        {
            return [.. resolver.GetParagraphPropertySources(paragraph)];
        }

        var sources = new List<OpenXmlElement>();
        if (paragraph.ParagraphProperties is not null)
        {
            sources.Add(paragraph.ParagraphProperties);
        }

        var paragraphStyleId = GetParagraphStyleId(paragraph, styles);
        foreach (var style in GetStyleChain(styles, paragraphStyleId))
        {
            if (style.StyleParagraphProperties is not null)
            {
                sources.Add(style.StyleParagraphProperties);
            }
        }

        if (styles?.DocDefaults?.ParagraphPropertiesDefault?.ParagraphPropertiesBaseStyle is { } docDefaults)
        {
            sources.Add(docDefaults);
        }

        return sources;
    }

    /// <summary>
    /// Follows basedOn links lazily, starting from styleId and matching ids case-insensitively. The
    /// visited set ends a cycle such as A→B→A after B, and an id with no matching style ends the
    /// chain.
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
            var style = styles.Elements<Style>().FirstOrDefault(item => string.Equals(item.StyleId?.Value, currentStyleId, StringComparison.OrdinalIgnoreCase));
            if (style is null)
            {
                yield break;
            }

            yield return style;
            currentStyleId = style.BasedOn?.Val?.Value;
        }
    }

    /// <summary>
    /// Uses the explicit pStyle when set, otherwise the style marked as the default paragraph
    /// style, which can be null.
    /// </summary>
    private static string? GetParagraphStyleId(Paragraph paragraph, Styles? styles)
    {
        var explicitStyleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
        if (!string.IsNullOrWhiteSpace(explicitStyleId))
        {
            return explicitStyleId;
        }

        return styles?.Elements<Style>().FirstOrDefault(style => style.Type?.Value == StyleValues.Paragraph && style.Default?.Value == true)?.StyleId?.Value;
    }

    /// <summary>
    /// A paragraph is treated as a heading when any source has an outline level from 0 to 8.
    /// Otherwise the style id plus name is tested: it must contain "Heading", "标题" or "目录", or the
    /// id must start with "TOC".
    /// </summary>
    private static bool IsHeadingParagraph(Paragraph paragraph, Styles? styles)
    {
        foreach (var element in BuildParagraphPropertySources(paragraph, styles))
        {
            var outlineLevel = element.GetFirstChild<OutlineLevel>();
            if (outlineLevel is not null && outlineLevel.Val?.Value is >= 0 and <= 8)
            {
                return true;
            }
        }

        var styleId = GetParagraphStyleId(paragraph, styles);
        if (string.IsNullOrWhiteSpace(styleId))
        {
            return false;
        }

        var style = styles?.Elements<Style>().FirstOrDefault(item => string.Equals(item.StyleId?.Value, styleId, StringComparison.OrdinalIgnoreCase));
        var identity = $"{styleId} {style?.StyleName?.Val?.Value}";

        return identity.Contains("Heading", StringComparison.OrdinalIgnoreCase)
            || identity.Contains("标题", StringComparison.OrdinalIgnoreCase)
            || identity.Contains("目录", StringComparison.OrdinalIgnoreCase)
            || identity.StartsWith("TOC", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the longest unbroken concatenation of text from mismatching runs. Runs without text
    /// neither extend nor break a streak, and ties keep the earlier streak. For example, mismatch
    /// "ab", match "c", mismatch "def" returns "def".
    /// </summary>
    private static string BuildHighlightText(IEnumerable<Run> runs, Func<Run, bool> isMismatch)
    {
        ArgumentNullException.ThrowIfNull(runs);
        ArgumentNullException.ThrowIfNull(isMismatch);

        var current = new StringBuilder();
        var longestMismatch = string.Empty;

        foreach (var run in runs)
        {
            var text = string.Concat(run.Descendants<DocumentFormat.OpenXml.Wordprocessing.Text>().Select(text => text.Text));
            if (string.IsNullOrEmpty(text))
            {
                continue;
            }

            if (isMismatch(run))
            {
                current.Append(text);
                continue;
            }

            if (current.Length > longestMismatch.Length)
            {
                longestMismatch = current.ToString();
            }

            current.Clear();
        }

        if (current.Length > longestMismatch.Length)
        {
            longestMismatch = current.ToString();
        }

        return longestMismatch;
    }

    private static bool HasVisibleText(Run run) => EffectiveFormattingResolver.HasVisibleText(run);

    /// <summary>
    /// Concatenates every Text descendant, including text inside nested elements, then trims the
    /// result.
    /// </summary>
    private static string GetParagraphText(Paragraph paragraph) => string.Concat(paragraph.Descendants<DocumentFormat.OpenXml.Wordprocessing.Text>().Select(text => text.Text)).Trim();

    /// <summary>
    /// Line breaks become spaces, and text longer than 60 characters is cut to 60 with an ellipsis.
    /// </summary>
    private static string MakePreview(string text)
    {
        var cleaned = text.Replace("\r", " ").Replace("\n", " ").Trim();
        return cleaned.Length <= 60 ? cleaned : cleaned[..60] + "…";
    }

    /// <summary>
    /// No values gives the unset label and one value is returned as is; otherwise the label is
    /// followed by at most the first four values.
    /// </summary>
    private static string BuildMixedText(IReadOnlyCollection<string> values, string mixedLabel)
    {
        if (values.Count == 0)
        {
            return "未明确设置";
        }

        if (values.Count == 1)
        {
            return values.First();
        }

        return mixedLabel + "：" + string.Join("、", values.Take(4));
    }

    private static bool FontNamesEqual(string? actual, string? expected) => string.Equals(actual?.Trim(), expected?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Named Chinese sizes are tried first, so "小四" gives 12. Otherwise "磅" is removed and the
    /// number is parsed with the invariant culture, so "12磅" gives 12. On failure points ends up 0.
    /// </summary>
    private static bool TryGetFontSizePoints(string? fontSize, out double points)
    {
        points = 0;
        var text = fontSize?.Trim() ?? string.Empty;
        var table = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            ["初号"] = 42.0,
            ["小初"] = 36.0,
            ["一号"] = 26.0,
            ["小一"] = 24.0,
            ["二号"] = 22.0,
            ["小二"] = 18.0,
            ["三号"] = 16.0,
            ["小三"] = 15.0,
            ["四号"] = 14.0,
            ["小四"] = 12.0,
            ["五号"] = 10.5,
            ["小五"] = 9.0,
            ["六号"] = 7.5,
            ["小六"] = 6.5,
            ["七号"] = 5.5,
            ["八号"] = 5.0
        };

        if (table.TryGetValue(text, out points))
        {
            return true;
        }

        text = text.Replace("磅", string.Empty);
        return double.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out points);
    }

    /// <summary>
    /// Table entries are at least 0.5 pt apart, so at most one name falls within tolerance. Sizes
    /// without a name print with up to two decimals, so 11 gives "11磅".
    /// </summary>
    private static string FormatFontSize(double? points)
    {
        if (points is null)
        {
            return "未明确设置";
        }

        var zhName = new Dictionary<double, string>
        {
            [42.0] = "初号",
            [36.0] = "小初",
            [26.0] = "一号",
            [24.0] = "小一",
            [22.0] = "二号",
            [18.0] = "小二",
            [16.0] = "三号",
            [15.0] = "小三",
            [14.0] = "四号",
            [12.0] = "小四",
            [10.5] = "五号",
            [9.0] = "小五",
            [7.5] = "六号",
            [6.5] = "小六",
            [5.5] = "七号",
            [5.0] = "八号"
        };

        foreach (var pair in zhName)
        {
            if (NearlyEquals(points.Value, pair.Key))
            {
                return pair.Value;
            }
        }

        return $"{points.Value:0.##}磅";
    }

    private static bool ColorMatches(string? expectedColor, string? actualCode, bool allowNearBlack = false) =>
        EffectiveColorComparer.MatchesExpected(expectedColor, actualCode, allowNearBlack);

    /// <summary>
    /// A leading '#' is removed and the code uppercased before matching, so "#ff0000" maps to the
    /// red label; unnamed codes print as '#' plus the code.
    /// </summary>
    private static string FormatColor(string? colorCode)
    {
        var code = colorCode.Trim().TrimStart('#').ToUpperInvariant();
        return code switch
        {
            "AUTO" => "自动",
            "000000" => "黑色",
            "FF0000" => "红色",
            "0000FF" => "蓝色",
            "808080" or "7F7F7F" => "灰色",
            _ => $"#{code}"
        };
    }

    /// <summary>
    /// Only "居中" is rewritten, to match the resolved center label; other trimmed text passes
    /// through and is compared ignoring case.
    /// </summary>
    private static string NormalizeAlignment(string? alignment)
    {
        var text = alignment?.Trim() ?? string.Empty;
        return text switch
        {
            "居中" => "居中对齐",
            "左对齐" => "左对齐",
            "右对齐" => "右对齐",
            "两端对齐" => "两端对齐",
            "分散对齐" => "分散对齐",
            _ => text
        };
    }

    /// <summary>
    /// Common multiples get named labels within tolerance; others print with up to two decimals, so
    /// 1.25 gives "1.25倍行距".
    /// </summary>
    private static string FormatMultipleLineSpacing(double multiple)
    {
        if (NearlyEquals(multiple, 1d))
        {
            return "单倍行距";
        }

        if (NearlyEquals(multiple, 1.5d))
        {
            return "1.5倍行距";
        }

        if (NearlyEquals(multiple, 2d))
        {
            return "2倍行距";
        }

        return $"{multiple:0.##}倍行距";
    }

    /// <summary>
    /// Non-fixed rule text is returned trimmed and unchanged; a fixed rule with value "20" gives
    /// "固定值20.00磅".
    /// </summary>
    private static string BuildExpectedLineSpacingText(string? lineSpacingType, string? lineSpacingValue)
    {
        var type = lineSpacingType?.Trim() ?? string.Empty;
        if (!type.Contains("固定", StringComparison.OrdinalIgnoreCase))
        {
            return type;
        }

        return TryParseNumber(lineSpacingValue, out var points) ? $"固定值{points:0.00}磅" : "固定值";
    }

    /// <summary>
    /// Commas become dots before the invariant parse, so "1,5" is read as 1.5; null or blank input
    /// returns false with a value of 0.
    /// </summary>
    private static bool TryParseNumber(string? valueText, out double value)
    {
        value = 0;
        return !string.IsNullOrWhiteSpace(valueText)
            && double.TryParse(valueText.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }

    private static bool NearlyEquals(double left, double right) => Math.Abs(left - right) <= NumberTolerance;

    /// <summary>
    /// Yields only mismatching characters, merged lazily into ranges. A character extends the
    /// current range when its offset follows directly and its display value matches ignoring case.
    /// A matching character, a gap or a new value closes the range. For example, mismatches at
    /// offsets 0, 1, 2 with values X, X, Y give ranges (0,2) and (2,1).
    /// </summary>
    private static IEnumerable<CharacterFormattingRange> GroupCharacterRanges(
        IEnumerable<ResolvedVisibleCharacterFormatting> characters,
        Func<ResolvedVisibleCharacterFormatting, bool> isMismatch,
        Func<ResolvedVisibleCharacterFormatting, string> valueSelector)
    {
        CharacterFormattingRange? current = null;
        foreach (var character in characters)
        {
            if (isMismatch(character))
            {
                var value = valueSelector(character);
                if (current is not null &&
                    current.Start + current.Length == character.CharacterStart &&
                    string.Equals(current.Value, value, StringComparison.OrdinalIgnoreCase))
                {
                    // Records are immutable, so extending a range builds a new instance with the
                    // text appended and the length summed.
                    current = current with
                    {
                        Text = current.Text + character.Character,
                        Length = current.Length + character.CharacterLength
                    };
                }
                else
                {
                    if (current is not null)
                    {
                        yield return current;
                    }

                    current = new CharacterFormattingRange(character.Character, character.CharacterStart, character.CharacterLength, value);
                }
            }
            else if (current is not null)
            {
                yield return current;
                current = null;
            }
        }
        if (current is not null)
        {
            yield return current;
        }
    }

    /// <summary>
    /// Character and highlight positions are set to the same span, and the range's text is kept as
    /// the original characters.
    /// </summary>
    private static void ApplyCharacterRange(AuditIssue issue, CharacterFormattingRange range)
    {
        issue.CharacterStart = range.Start;
        issue.CharacterLength = range.Length;
        issue.HighlightStart = range.Start;
        issue.HighlightLength = range.Length;
        issue.OriginalCharacter = range.Text;
    }

    /// <summary>
    /// Every body issue has Format severity and the same category; null expected or actual values
    /// are stored as empty strings.
    /// </summary>
    private static void AddIssue(AuditRunResult result, string location, string message, string expected, string actual, string sourceText, string highlightText = "")
    {
        result.Issues.Add(new AuditIssue
        {
            Severity = AuditIssueSeverity.Format,
            Category = "正文格式",
            Location = location,
            Message = message,
            Expected = expected ?? string.Empty,
            Actual = actual ?? string.Empty,
            SourceText = sourceText,
            HighlightText = highlightText
        });
    }

    /// <summary>
    /// Start is the offset of the first character, Length is the sum of character lengths, and
    /// Value is the displayed actual formatting shared by the whole range.
    /// </summary>
    private sealed record CharacterFormattingRange(string Text, int Start, int Length, string Value);

    /// <summary>
    /// Kind is "Exact", "AtLeast" or "Auto"; Value holds points for the first two and a multiple of
    /// single spacing for Auto.
    /// </summary>
    private sealed class LineSpacingInfo
    {
        public double? Value { get; init; }
        public string Kind { get; init; } = string.Empty;
        public string DisplayText { get; init; } = string.Empty;
    }

    /// <summary>
    /// A null LineValue marks automatic spacing; otherwise it is the spacing in lines.
    /// </summary>
    private sealed class ParagraphSpacingInfo
    {
        public double? LineValue { get; init; }
        public string DisplayText { get; init; } = string.Empty;
    }
}
