/*
 * Audits an open Word package for content outside the normal body text: field codes, footnotes and
 * endnotes, text boxes, author, company and template metadata, identity terms on the cover, and
 * the table of contents' state, links and fonts. Audit runs each check in a fixed order. Each
 * check is switched on by a flag in OtherRuleSettings and appends AuditIssue records to the
 * caller's result through AddIssue. When a document index is passed, only the issues added by this
 * call are then tied to locations. Long loops poll the cancellation token, so a cancelled run
 * throws part way through and leaves the issues already added in the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using ZenviRix.AuditSystem.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZenviRix.AuditSystem.Services;

public static class StructuralAndMetadataAuditService
{
    /// <summary>
    /// Entry point. The five arguments before the token are required. The optional index only
    /// controls whether the new issues get location data afterwards.
    /// </summary>
    public static void Audit(
        WordprocessingDocument document,
        MainDocumentPart mainPart,
        Body body,
        AuditRuleSet rules,
        AuditRunResult result,
        CancellationToken cancellationToken,
        DocumentAuditIndex? documentIndex = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(mainPart);
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(result);

        // The issue count before any check runs marks where this call's issues start, so issues
        // added earlier by other services are not enriched a second time.
        var firstIssueIndex = result.Issues.Count;
        var settings = rules.Other;
        AuditFields(mainPart, body, settings, result, cancellationToken);
        AuditFootnotesAndEndnotes(mainPart, settings, result, cancellationToken);
        AuditTextBoxes(mainPart, body, settings, result, cancellationToken);
        AuditDocumentProperties(document, mainPart, settings, result);
        AuditCoverIdentity(body, settings, result, cancellationToken);
        AuditTableOfContents(mainPart, body, settings, result, cancellationToken);

        if (documentIndex is not null)
        {
            EnrichNewIssues(documentIndex, result, firstIssueIndex);
        }
    }
    /// <summary>
    /// Visits only the issues from firstIssueIndex to the end and picks one anchoring rule per
    /// issue. Property issues go to the document level. Footnote and endnote issues go to the first
    /// indexed paragraph from that part. TOC issues go to the first TOC paragraph, or to the
    /// document level if none is indexed. Every other issue goes through the locator's generic
    /// path.
    /// </summary>
    private static void EnrichNewIssues(
        DocumentAuditIndex documentIndex,
        AuditRunResult result,
        int firstIssueIndex)
    {
        var locator = new IssueLocatorService(documentIndex);

        for (var index = firstIssueIndex; index < result.Issues.Count; index++)
        {
            var issue = result.Issues[index];

            if (string.Equals(issue.Category, "文档属性", StringComparison.Ordinal))
            {
                locator.AttachDocumentLevel(
                    issue,
                    "Document",
                    0,
                    "MainDocument");
                continue;
            }

            // Only the footnote and endnote locations map to a source part. Every other location
            // yields null, which skips the part lookup below.
            var sourcePart = issue.Location switch
            {
                "脚注" => "Footnotes",
                "尾注" => "Endnotes",
                _ => null
            };

            var sourceNode = sourcePart is null
                ? null
                : documentIndex.ParagraphNodes.FirstOrDefault(
                    node => string.Equals(
                        node.SourcePart,
                        sourcePart,
                        StringComparison.Ordinal)
                        && node.Element is not null);

            if (sourceNode?.Element is not null)
            {
                locator.AttachToElement(
                    issue,
                    sourceNode.Element);
                continue;
            }

            // TOC issues carry no paragraph target, so they are anchored to the first indexed
            // paragraph flagged as part of the TOC.
            if (string.Equals(issue.Location, "文档目录", StringComparison.Ordinal))
            {
                var tocNode = documentIndex.ParagraphNodes.FirstOrDefault(
                    node => node.IsInToc
                        && node.Element is not null);

                if (tocNode?.Element is not null)
                {
                    locator.AttachToElement(
                        issue,
                        tocNode.Element);
                    continue;
                }

                locator.AttachDocumentLevel(
                    issue,
                    "Document",
                    0,
                    "MainDocument");
                continue;
            }

            // Field, text-box and cover issues fall through to here one at a time, wrapped in a
            // one-element collection.
            locator.EnrichLegacyIssues([issue]);
        }
    }

    /// <summary>
    /// Reports each distinct field instruction per paragraph in the body, headers and footers. It
    /// covers both complex fields (FieldCode text) and simple fields (the instruction attribute).
    /// </summary>
    private static void AuditFields(
        MainDocumentPart mainPart,
        Body body,
        OtherRuleSettings settings,
        AuditRunResult result,
        CancellationToken cancellationToken)
    {
        if (!settings.CheckFields)
        {
            return;
        }

        // The counter is shared across all areas. The 151st field found anywhere ends the whole
        // check, so at most 150 field issues are produced.
        var count = 0;
        foreach (var area in BuildAreas(mainPart, body))
        {
            // Paragraph numbers restart at 1 in each area and feed the location label, e.g. the
            // third paragraph of the second header.
            var index = 0;
            foreach (var paragraph in area.Root.Descendants<Paragraph>())
            {
                cancellationToken.ThrowIfCancellationRequested();
                index++;
                // Duplicate instructions in one paragraph are merged, ignoring case. The same
                // instruction in two paragraphs is still reported twice.
                var fieldCodes = paragraph.Descendants<FieldCode>()
                    .Select(item => item.Text ?? string.Empty)
                    .Concat(paragraph.Descendants<SimpleField>().Select(item => item.Instruction?.Value ?? string.Empty))
                    .Select(item => item.Trim())
                    .Where(item => item.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase);
                foreach (var field in fieldCodes)
                {
                    if (++count > 150)
                    {
                        return;
                    }
                    // The field type shown in the message is the first whitespace-separated token
                    // of the instruction, e.g. "HYPERLINK \l x" gives "HYPERLINK".
                    var type = field.Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "未知";
                    var paragraphText = GetParagraphText(paragraph);
                    // Only body paragraphs get a global paragraph target. Header and footer issues
                    // get index 0 and an empty target type.
                    var bodyIndex = area.Name == "正文" ? GetGlobalParagraphIndex(body, paragraph) : 0;
                    AddIssue(result, AuditIssueSeverity.Tip, "隐藏结构", $"{area.Name}第{index}段", $"发现{type}域代码，需确认是否包含引用、链接、自动更新或隐藏信息。", "无未确认的域代码", MakePreview(field), MakePreview(paragraphText), area.Name == "正文" ? "DocumentParagraph" : string.Empty, bodyIndex, anchorText: paragraphText);
                }
            }
        }
    }

    private static void AuditFootnotesAndEndnotes(MainDocumentPart mainPart, OtherRuleSettings settings, AuditRunResult result, CancellationToken cancellationToken)
    {
        if (!settings.CheckFootnotesEndnotes)
        {
            return;
        }
        // Notes with negative ids or a non-normal type (separators) are dropped so that only real
        // notes count; an id with no value is treated as -1 and dropped too.
        var footnotes = mainPart.FootnotesPart?.Footnotes?.Elements<Footnote>().Where(note => (note.Id?.Value ?? -1) >= 0 && (note.Type is null || note.Type.Value == FootnoteEndnoteValues.Normal)).ToList() ?? [];
        var endnotes = mainPart.EndnotesPart?.Endnotes?.Elements<Endnote>().Where(note => (note.Id?.Value ?? -1) >= 0 && (note.Type is null || note.Type.Value == FootnoteEndnoteValues.Normal)).ToList() ?? [];
        cancellationToken.ThrowIfCancellationRequested();
        if (footnotes.Count > 0)
        {
            // The preview joins the text of at most the first five notes with a full-width
            // semicolon, then truncates to the preview length.
            AddIssue(result, AuditIssueSeverity.Serious, "隐藏结构", "脚注", $"文档中存在{footnotes.Count}条脚注，可能包含隐藏说明、来源或身份信息。", "无脚注", $"{footnotes.Count}条脚注", MakePreview(string.Join("；", footnotes.Take(5).Select(GetElementText))));
        }
        if (endnotes.Count > 0)
        {
            AddIssue(result, AuditIssueSeverity.Serious, "隐藏结构", "尾注", $"文档中存在{endnotes.Count}条尾注，可能包含隐藏说明、来源或身份信息。", "无尾注", $"{endnotes.Count}条尾注", MakePreview(string.Join("；", endnotes.Take(5).Select(GetElementText))));
        }
    }

    /// <summary>
    /// Finds text-box content by element local name rather than by typed class, so both the
    /// DrawingML content element and the VML textbox element match, in any letter case.
    /// </summary>
    private static void AuditTextBoxes(MainDocumentPart mainPart, Body body, OtherRuleSettings settings, AuditRunResult result, CancellationToken cancellationToken)
    {
        if (!settings.CheckTextBoxes)
        {
            return;
        }
        var count = 0;
        foreach (var area in BuildAreas(mainPart, body))
        {
            foreach (var textBox in area.Root.Descendants().Where(element => element.LocalName.Equals("txbxContent", StringComparison.OrdinalIgnoreCase) || element.LocalName.Equals("textbox", StringComparison.OrdinalIgnoreCase)))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var text = GetElementText(textBox);
                // The ordinal in the location label runs across all areas, not per area. An empty
                // box is still reported, with a fixed placeholder in the actual value.
                AddIssue(result, AuditIssueSeverity.Tip, "隐藏结构", $"{area.Name}文本框第{++count}处", "发现文本框或形状文字，需检查是否包含身份信息或未纳入正文审核的内容。", "无文本框或形状文字", string.IsNullOrWhiteSpace(text) ? "空文本框" : MakePreview(text), MakePreview(text), anchorText: text);
            }
        }
    }

    /// <summary>
    /// Has no master switch. Each property is checked only when its own flag is on and the value
    /// read is not blank.
    /// </summary>
    private static void AuditDocumentProperties(WordprocessingDocument document, MainDocumentPart mainPart, OtherRuleSettings settings, AuditRunResult result)
    {
        var properties = ReadDocumentProperties(document);
        if (settings.CheckAuthorProperty && properties.TryGetValue("作者", out var author) && !string.IsNullOrWhiteSpace(author))
        {
            AddPropertyIssue(result, "作者", author);
        }
        if (settings.CheckCompanyProperty)
        {
            if (properties.TryGetValue("公司", out var company) && !string.IsNullOrWhiteSpace(company))
            {
                AddPropertyIssue(result, "公司", company);
            }
            if (properties.TryGetValue("经理", out var manager) && !string.IsNullOrWhiteSpace(manager))
            {
                AddPropertyIssue(result, "经理", manager);
            }
        }
        if (settings.CheckLastSavedByProperty && properties.TryGetValue("最后修改者", out var modifiedBy) && !string.IsNullOrWhiteSpace(modifiedBy))
        {
            AddPropertyIssue(result, "最后修改者", modifiedBy);
        }
        // Template paths come from two places: the extended-properties template value and the
        // external relationship behind attachedTemplate in the settings part. The same path from
        // both places is reported once.
        if (settings.CheckTemplatePath)
        {
            var templates = new List<string>();
            if (properties.TryGetValue("模板", out var propertyTemplate) && !string.IsNullOrWhiteSpace(propertyTemplate))
            {
                templates.Add(propertyTemplate);
            }
            var settingsPart = mainPart.DocumentSettingsPart;
            if (settingsPart?.Settings is not null)
            {
                var attachedTemplate = settingsPart.Settings.Descendants().FirstOrDefault(element => element.LocalName.Equals("attachedTemplate", StringComparison.OrdinalIgnoreCase));
                if (attachedTemplate is not null)
                {
                    // attachedTemplate stores only a relationship id in the relationships
                    // namespace. The actual path lives in the settings part's external
                    // relationship with that id.
                    var relationshipId = attachedTemplate.GetAttribute("id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships").Value ?? string.Empty;
                    var relation = settingsPart.ExternalRelationships.FirstOrDefault(item => string.Equals(item.Id, relationshipId, StringComparison.Ordinal));
                    if (relation?.Uri is not null)
                    {
                        templates.Add(relation.Uri.ToString());
                    }
                }
            }
            foreach (var template in templates.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                AddPropertyIssue(result, "模板路径", template);
            }
        }
    }

    /// <summary>
    /// Scans top-level body paragraphs only, so text inside tables is never treated as cover text.
    /// Every built-in or configured term found in a paragraph becomes its own Serious issue,
    /// highlighting the term's first occurrence.
    /// </summary>
    private static void AuditCoverIdentity(Body body, OtherRuleSettings settings, AuditRunResult result, CancellationToken cancellationToken)
    {
        if (!settings.CheckCoverIdentity)
        {
            return;
        }
        var terms = new List<string>
        {
            "有限公司",
            "集团",
            "公司",
            "投标人",
            "法定代表人",
            "项目经理",
            "联系人",
            "联系电话",
            "手机",
            "邮箱",
            "地址",
            "统一社会信用代码",
            "内部",
            "测试单位"
        };
        // User terms are appended after the built-in list. Duplicates are removed per paragraph in
        // the loop below.
        terms.AddRange(ParseSensitiveTerms(settings.SensitiveTermsText));
        var paragraphs = body.Elements<Paragraph>().ToList();
        var coverParagraphCount = 0;
        foreach (var paragraph in paragraphs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var text = GetParagraphText(paragraph).Trim();
            // Blank paragraphs are skipped without counting, so empty spacer lines do not use up
            // the 40-paragraph cover budget.
            if (text.Length == 0)
            {
                continue;
            }
            // A heading only ends the cover once at least one non-empty paragraph has been
            // counted. This stops a cover that starts with a heading-styled title from being cut
            // off at once.
            if (coverParagraphCount > 0 && IsLikelyFirstBodyHeading(paragraph, text))
            {
                break;
            }
            coverParagraphCount++;
            if (coverParagraphCount > 40)
            {
                break;
            }
            // Overlapping terms each match separately. For example, a paragraph containing "有限公司"
            // yields one issue for "有限公司" and one for "公司".
            foreach (var term in terms.Where(item => item.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var index = text.IndexOf(term, StringComparison.OrdinalIgnoreCase);
                if (index >= 0)
                {
                    AddIssue(result, AuditIssueSeverity.Serious, "封面暗标", $"封面第{coverParagraphCount}段", $"封面发现可能识别投标人身份的内容“{term}”。", "封面无可识别投标人身份的信息", term, MakePreview(text), "DocumentParagraph", GetGlobalParagraphIndex(body, paragraph), anchorText: text, highlightText: term, highlightStart: index, highlightLength: term.Length);
                }
            }
        }
    }

    /// <summary>
    /// Returns early when all four TOC flags are off. Otherwise it classifies TOC paragraphs once
    /// and shares that list between the hyperlink and font checks.
    /// </summary>
    private static void AuditTableOfContents(MainDocumentPart mainPart, Body body, OtherRuleSettings settings, AuditRunResult result, CancellationToken cancellationToken)
    {
        if (!settings.CheckTocUpdated && !settings.DisallowTocHyperlinks && !settings.CheckTocFontName && !settings.CheckTocFontSize)
        {
            return;
        }
        var styles = mainPart.StyleDefinitionsPart?.Styles;
        var formattingResolver = EffectiveFormattingResolver.GetOrCreate(mainPart);
        var tocRegions = TocRegionClassifier.ClassifyAll(body, styles);
        var tocParagraphs = body.Descendants<Paragraph>()
            .Where(paragraph => tocRegions.TryGetValue(
                paragraph,
                out var region) && region.IsInToc)
            .ToList();
        if (settings.CheckTocUpdated)
        {
            var fields = body.Descendants<SimpleField>().Where(field => (field.Instruction?.Value ?? string.Empty).Contains("TOC", StringComparison.OrdinalIgnoreCase)).ToList();
            var instructions = body.Descendants<FieldCode>().Where(field => (field.Text ?? string.Empty).Contains("TOC", StringComparison.OrdinalIgnoreCase)).ToList();
            var hasToc = fields.Count > 0 || instructions.Count > 0 || tocParagraphs.Count > 0;
            // Any dirty field character in the body counts, not only characters belonging to the
            // TOC field. A dirty flag is only reported when a TOC was found.
            var dirty = fields.Any(field => field.Dirty?.Value == true) || body.Descendants<FieldChar>().Any(field => field.Dirty?.Value == true);
            if (!hasToc)
            {
                AddIssue(result, AuditIssueSeverity.Tip, "目录", "文档目录", "未发现自动目录域，请确认目录是否存在并已更新。", "存在已更新目录", "未发现目录域", string.Empty);
            }
            else if (dirty)
            {
                AddIssue(result, AuditIssueSeverity.Format, "目录", "文档目录", "目录域标记为需要更新，页码或标题可能不是最新结果。", "目录已更新", "目录域为Dirty", string.Empty);
            }
        }
        if (settings.DisallowTocHyperlinks)
        {
            var hyperlinks = tocParagraphs.Sum(paragraph => paragraph.Descendants<Hyperlink>().Count());
            if (hyperlinks > 0)
            {
                AddIssue(result, AuditIssueSeverity.Serious, "目录", "文档目录", $"目录中存在{hyperlinks}处超链接。", "目录无超链接", $"{hyperlinks}处超链接", string.Empty);
            }
        }
        // The font checks walk every visible run, so they are skipped entirely unless one of them
        // is enabled.
        if (!settings.CheckTocFontName && !settings.CheckTocFontSize)
        {
            return;
        }
        var tocParagraphIndex = 0;
        foreach (var tocParagraph in tocParagraphs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            tocParagraphIndex++;
            var paragraphText = GetParagraphText(tocParagraph);
            // Issues are raised per run, so a TOC paragraph with three mismatching runs produces
            // three issues, each highlighting its own run text.
            foreach (var run in tocParagraph.Descendants<Run>().Where(HasVisibleText))
            {
                var runText = GetElementText(run);
                if (settings.CheckTocFontName)
                {
                    var effectiveFormatting = formattingResolver
                        .ResolveRunFormatting(run, tocParagraph);
                    var effectiveFontName =
                        effectiveFormatting.Font.EffectiveFontName;
                    // No name issue is raised when the resolved font came from a fallback or the
                    // font slots disagree, because no single font can be blamed.
                    if (!effectiveFormatting.Font.FontSource.IsFallback
                        && !effectiveFormatting.Font.HasSlotConflict
                        && !EffectiveFormattingResolver.FontNamesEqual(
                            effectiveFontName,
                            settings.TocFontName))
                    {
                        AddIssue(result, AuditIssueSeverity.Format, "目录", $"目录第{tocParagraphIndex}段", $"要求目录字体为{settings.TocFontName}，当前为{effectiveFontName}。", settings.TocFontName, effectiveFontName, MakePreview(paragraphText), "DocumentParagraph", GetGlobalParagraphIndex(body, tocParagraph), anchorText: paragraphText, highlightText: runText);
                    }
                }
                // If the configured size cannot be parsed, the size check is silently skipped for
                // every run.
                if (settings.CheckTocFontSize && EffectiveFormattingResolver.TryGetFontSizePoints(settings.TocFontSize, out var expectedSize))
                {
                    var actualSize = ResolveFontSize(run, tocParagraph, styles);
                    // A run whose size cannot be resolved is also reported. Its actual value is
                    // the resolver's text for a missing size.
                    if (!actualSize.HasValue || Math.Abs(actualSize.Value - expectedSize) > EffectiveFormattingResolver.FontSizeTolerance)
                    {
                        var actualText = EffectiveFormattingResolver.FormatFontSize(actualSize);
                        AddIssue(result, AuditIssueSeverity.Format, "目录", $"目录第{tocParagraphIndex}段", $"要求目录字号为{settings.TocFontSize}，当前为{actualText}。", settings.TocFontSize, actualText, MakePreview(paragraphText), "DocumentParagraph", GetGlobalParagraphIndex(body, tocParagraph), anchorText: paragraphText, highlightText: runText);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Property issues are all Serious and carry the "文档属性" category. EnrichNewIssues keys on this
    /// category to anchor them at the document level.
    /// </summary>
    private static void AddPropertyIssue(AuditRunResult result, string name, string value) => AddIssue(result, AuditIssueSeverity.Serious, "文档属性", name, $"文档{name}属性中存在“{MakePreview(value)}”，可能泄露投标人身份或本地环境。", name + "属性为空", MakePreview(value), MakePreview(value));

    /// <summary>
    /// Returns the body first, then each header, then each footer. Headers and footers are numbered
    /// from 1 in part order, and parts without a root element are skipped without using a number.
    /// </summary>
    private static List<(string Name, OpenXmlElement Root)> BuildAreas(MainDocumentPart mainPart, Body body)
    {
        var areas = new List<(string Name, OpenXmlElement Root)> { ("正文", body) };
        var index = 0;
        foreach (var header in mainPart.HeaderParts)
        {
            if (header.Header is not null)
            {
                areas.Add(($"页眉{++index}", header.Header));
            }
        }
        index = 0;
        foreach (var footer in mainPart.FooterParts)
        {
            if (footer.Footer is not null)
            {
                areas.Add(($"页脚{++index}", footer.Footer));
            }
        }
        return areas;
    }

    /// <summary>
    /// Maps the local element names of core and extended property XML to display keys, ignoring
    /// namespace and case. If a name appears twice, the last non-empty value wins.
    /// </summary>
    private static Dictionary<string, string> ReadDocumentProperties(WordprocessingDocument document)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> names = new(StringComparer.OrdinalIgnoreCase)
        {
            ["creator"] = "作者",
            ["lastModifiedBy"] = "最后修改者",
            ["company"] = "公司",
            ["manager"] = "经理",
            ["template"] = "模板"
        };
        // Core properties are read before extended ones. An entry read from the extended part
        // replaces one with the same key from the core part.
        ReadPropertyPart(document.CoreFilePropertiesPart, names, result);
        ReadPropertyPart(document.ExtendedFilePropertiesPart, names, result);
        return result;
    }

    private static void ReadPropertyPart(OpenXmlPart? part, IReadOnlyDictionary<string, string> names, IDictionary<string, string> result)
    {
        if (part is null)
        {
            return;
        }
        // If the XML fails to load, the exception is swallowed. Values stored before the failure
        // stay in the result.
        try
        {
            using var stream = part.GetStream(FileMode.Open, FileAccess.Read);
            var xml = XDocument.Load(stream);
            foreach (var element in xml.Descendants())
            {
                if (names.TryGetValue(element.Name.LocalName, out var key))
                {
                    var value = element.Value.Trim();
                    if (value.Length > 0)
                    {
                        result[key] = value;
                    }
                }
            }
        }
        catch
        {
            // 元数据损坏不影响正文审核。
        }
    }

    /// <summary>
    /// Splits on ASCII and full-width commas and semicolons, line breaks and '|'. It trims each
    /// entry, drops empty ones and removes duplicates ignoring case. Null input gives an empty
    /// list.
    /// </summary>
    private static List<string> ParseSensitiveTerms(string? text)
        => (text ?? string.Empty)
            .Split([',', '，', ';', '；', '\r', '\n', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Matches a style id containing "Heading" or "标题", or chapter text such as "第一章 总则". "第一章总则"
    /// does not match, because a separator must follow 章.
    /// </summary>
    private static bool IsLikelyFirstBodyHeading(Paragraph paragraph, string text)
    {
        var style = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value ?? string.Empty;
        return style.Contains("Heading", StringComparison.OrdinalIgnoreCase)
            || style.Contains("标题", StringComparison.OrdinalIgnoreCase)
            || Regex.IsMatch(text, @"^第[一二三四五六七八九十百0-9]+章[、，,.\s]");
    }

    private static bool HasVisibleText(Run run)
    {
        return EffectiveFormattingResolver.HasVisibleText(run);
    }

    /// <summary>
    /// Uses the resolver registered for these styles when there is one. Otherwise it takes the
    /// first size found along the run's property sources. Sizes are stored in half-points, so a
    /// value of 21 gives 10.5 pt.
    /// </summary>
    private static double? ResolveFontSize(Run run, Paragraph paragraph, Styles? styles)
    {
        var resolver = EffectiveFormattingResolver.FindForStyles(
            styles);
        if (resolver is not null)
        {
            return resolver
                .ResolveRunFormatting(run, paragraph)
                .FontSizePoints;
        }
        foreach (var source in BuildRunSources(run, paragraph, styles))
        {
            // The complex-script size is used only when the same source has no plain size.
            var value = source.GetFirstChild<FontSize>()?.Val?.Value
                ?? source.GetFirstChild<FontSizeComplexScript>()?.Val?.Value;
            if (double.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var halfPoints))
            {
                return halfPoints / 2d;
            }
        }
        return null;
    }

    /// <summary>
    /// Without a resolver, the order is run properties, then the run style chain, then the
    /// paragraph style chain, then document defaults. The first source with a value wins in
    /// ResolveFontSize.
    /// </summary>
    private static List<OpenXmlElement> BuildRunSources(Run run, Paragraph paragraph, Styles? styles)
    {
        var resolver = EffectiveFormattingResolver.FindForStyles(
            styles);
        if (resolver is not null)
        {
            return resolver
                .GetRunPropertySources(run, paragraph)
                .ToList();
        }
        var sources = new List<OpenXmlElement>();
        if (run.RunProperties is not null)
        {
            sources.Add(run.RunProperties);
        }
        AddStyleSources(sources, styles, run.RunProperties?.RunStyle?.Val?.Value);
        AddStyleSources(sources, styles, paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value);
        var defaults = styles?.DocDefaults?.RunPropertiesDefault?.RunPropertiesBaseStyle;
        if (defaults is not null)
        {
            sources.Add(defaults);
        }
        return sources;
    }

    private static void AddStyleSources(ICollection<OpenXmlElement> sources, Styles? styles, string? styleId)
    {
        if (styles is null || string.IsNullOrWhiteSpace(styleId))
        {
            return;
        }
        // The visited set stops a basedOn cycle, e.g. A based on B based on A, from looping
        // forever. A missing style id ends the chain.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var current = styleId;
        while (!string.IsNullOrWhiteSpace(current) && visited.Add(current))
        {
            var style = styles.Elements<Style>().FirstOrDefault(item => string.Equals(item.StyleId?.Value, current, StringComparison.OrdinalIgnoreCase));
            if (style is null)
            {
                break;
            }
            if (style.StyleRunProperties is not null)
            {
                sources.Add(style.StyleRunProperties);
            }
            current = style.BasedOn?.Val?.Value;
        }
    }

    /// <summary>
    /// Named Chinese sizes are looked up first, e.g. "小四" gives 12. Otherwise "磅" is stripped and
    /// the rest parsed with the invariant culture, so "12磅" also gives 12.
    /// </summary>
    private static bool TryGetFontSizePoints(string? value, out double points)
    {
        Dictionary<string, double> named = new(StringComparer.OrdinalIgnoreCase)
        {
            ["初号"] = 42,
            ["小初"] = 36,
            ["一号"] = 26,
            ["小一"] = 24,
            ["二号"] = 22,
            ["小二"] = 18,
            ["三号"] = 16,
            ["小三"] = 15,
            ["四号"] = 14,
            ["小四"] = 12,
            ["五号"] = 10.5,
            ["小五"] = 9,
            ["六号"] = 7.5,
            ["小六"] = 6.5,
            ["七号"] = 5.5,
            ["八号"] = 5
        };
        var normalized = value?.Trim() ?? string.Empty;
        if (named.TryGetValue(normalized, out points))
        {
            return true;
        }
        return double.TryParse(normalized.Replace("磅", string.Empty), NumberStyles.Number, CultureInfo.InvariantCulture, out points);
    }

    /// <summary>
    /// A value within 0.05 of a named size returns that name, e.g. 10.5 gives "五号". Any other value
    /// is written with up to two decimals plus "磅", e.g. 11 gives "11磅". The named sizes lie at
    /// least 0.5 apart, so at most one can match.
    /// </summary>
    private static string FormatFontSize(double? points)
    {
        if (!points.HasValue)
        {
            return "未明确设置";
        }
        Dictionary<double, string> sizes = new()
        {
            [42] = "初号",
            [36] = "小初",
            [26] = "一号",
            [24] = "小一",
            [22] = "二号",
            [18] = "小二",
            [16] = "三号",
            [15] = "小三",
            [14] = "四号",
            [12] = "小四",
            [10.5] = "五号",
            [9] = "小五",
            [7.5] = "六号",
            [6.5] = "小六",
            [5.5] = "七号",
            [5] = "八号"
        };
        foreach (var (size, name) in sizes)
        {
            if (Math.Abs(points.Value - size) <= .05)
            {
                return name;
            }
        }
        return $"{points.Value:0.##}磅";
    }

    /// <summary>
    /// 1-based position among all body paragraphs, including those nested in tables. It returns 0
    /// when the paragraph is not in the body.
    /// </summary>
    private static int GetGlobalParagraphIndex(Body body, Paragraph paragraph) => body.Descendants<Paragraph>().ToList().IndexOf(paragraph) + 1;

    private static string GetParagraphText(Paragraph paragraph) => string.Concat(paragraph.Descendants<Text>().Select(text => text.Text));

    private static string GetElementText(OpenXmlElement element) => string.Concat(element.Descendants<Text>().Select(text => text.Text));

    /// <summary>
    /// Line breaks become spaces before trimming. Text longer than the limit keeps its first 180
    /// characters and gains an ellipsis, so a 200-character string gives 181 characters.
    /// </summary>
    private static string MakePreview(string text, int max = 180)
    {
        var normalized = (text ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
        return normalized.Length <= max ? normalized : normalized[..max] + "…";
    }

    /// <summary>
    /// Optional target and highlight values default to empty strings, zeros and a start of -1, so
    /// issues with no paragraph or highlight still build a complete record.
    /// </summary>
    private static void AddIssue(
        AuditRunResult result,
        AuditIssueSeverity severity,
        string category,
        string location,
        string message,
        string expected,
        string actual,
        string sourceText,
        string targetType = "",
        int targetIndex = 0,
        int targetSubIndex = 0,
        string? anchorText = "",
        string highlightText = "",
        int highlightStart = -1,
        int highlightLength = 0) => result.Issues.Add(new AuditIssue { Severity = severity, Category = category, Location = location, Message = message, Expected = expected, Actual = actual, SourceText = sourceText, TargetType = targetType, TargetIndex = targetIndex, TargetSubIndex = targetSubIndex, AnchorText = anchorText, HighlightText = highlightText, HighlightStart = highlightStart, HighlightLength = highlightLength });
}
