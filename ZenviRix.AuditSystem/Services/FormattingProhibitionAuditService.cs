/*
 * Checks a Word document for forbidden character and paragraph formatting and appends one
 * AuditIssue to the result for each violation found. The forbidden kinds are bold, italic,
 * underline, superscript and subscript, coloured text, text effects, borders and shading. Audit
 * walks every paragraph in the body and sends it to the text-box, table, heading or body rules. It
 * skips blank paragraphs and table-of-contents paragraphs, then checks header and footer
 * paragraphs and chart text runs. Prohibitions come from the global scope settings when
 * UseGlobalRules is set, and otherwise from the per-area flags that ResolveProhibitions maps into
 * the same settings shape. Each check first asks the EffectiveFormattingResolver found for the
 * document's Styles, and falls back to reading run and paragraph properties, the basedOn style
 * chain and the document defaults.
 */
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

public static class FormattingProhibitionAuditService
{
    /// <summary>
    /// Matches a chapter-style heading: the leading character, Chinese numerals or ASCII digits,
    /// the chapter character, then punctuation or whitespace. ResolveHeadingLevel maps a match to
    /// level 1.
    /// </summary>
    private static readonly Regex ChapterRegex = new("^第[一二三四五六七八九十百0-9]+章[、，,.\\s]", RegexOptions.Compiled);
    /// <summary>
    /// Same shape as the chapter pattern but ending in the section character. ResolveHeadingLevel
    /// maps a match to level 2.
    /// </summary>
    private static readonly Regex SectionRegex = new("^第[一二三四五六七八九十百0-9]+节[、，,.\\s]", RegexOptions.Compiled);
    /// <summary>
    /// Matches text that begins with Chinese numerals followed by an enumeration comma or a
    /// full-width comma. ResolveHeadingLevel maps a match to level 3.
    /// </summary>
    private static readonly Regex ChineseListRegex = new("^[一二三四五六七八九十百]+[、，]", RegexOptions.Compiled);
    /// <summary>
    /// Accepts both full-width and ASCII parentheses around Chinese numerals or digits.
    /// ResolveHeadingLevel maps a match to level 4.
    /// </summary>
    private static readonly Regex ParenthesizedRegex = new("^[（(][一二三四五六七八九十百0-9]+[）)]", RegexOptions.Compiled);

    /// <summary>
    /// Entry point. The body paragraphs are checked first, then header and footer paragraphs, then
    /// chart text, and issues are appended to result in that order. When documentIndex is null, no
    /// locator information is attached to any issue.
    /// </summary>
    public static void Audit(
        MainDocumentPart mainPart,
        Body body,
        AuditRuleSet rules,
        AuditRunResult result,
        CancellationToken cancellationToken,
        DocumentAuditIndex? documentIndex = null)
    {
        ArgumentNullException.ThrowIfNull(mainPart);
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(result);

        // Returns before any list or resolver work when neither the global settings nor the
        // per-area flags prohibit anything.
        if (!HasAnyEnabledRule(rules))
        {
            return;
        }

        var styles = mainPart.StyleDefinitionsPart?.Styles;
        // The return value is discarded. The call is made for its effect, before the per-paragraph
        // checks look the resolver up by Styles through FindForStyles. Those checks fall back to
        // raw property walking when that lookup returns null.
        _ = EffectiveFormattingResolver.GetOrCreate(mainPart);
        var locator = documentIndex is null ? null : new IssueLocatorService(documentIndex);
        // Descendants include paragraphs inside tables and text boxes, so the loop below
        // classifies each one. paragraphIndex counts blank paragraphs too, so a location of the
        // form "第N段" uses the position in this full list.
        var paragraphs = body.Descendants<Paragraph>().ToList();
        // Counts audited headings per level (1 to 6). The count supplies the ordinal in the
        // location text. A level is only incremented when its paragraph passes the enabled check.
        var headingCounters = new Dictionary<int, int>();

        // Tables in document order, nested tables included. IndexOf on this list gives the table
        // number used in locations.
        var tables = body.Descendants<Table>().ToList();

        for (var paragraphIndex = 0; paragraphIndex < paragraphs.Count; paragraphIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var paragraph = paragraphs[paragraphIndex];
            var paragraphText = GetParagraphText(paragraph);
            // Text comes from every Text descendant, so a paragraph whose text is all whitespace
            // produces no issue in any branch.
            if (string.IsNullOrWhiteSpace(paragraphText))
            {
                continue;
            }

            var globalFormatting = rules.Basic.GlobalFormattingProhibitions;
            // Text-box paragraphs get their own rules only in global mode. In per-area mode they
            // fall through to the table, heading or body branches. This check comes before the
            // table check, so a text box inside a table is treated as a text box.
            if (globalFormatting.UseGlobalRules && paragraph.Ancestors<TextBoxContent>().Any())
            {
                // Records where this paragraph's issues will start, so that the identity and
                // locator steps touch only the issues added just below.
                var firstIssueIndex = result.Issues.Count;
                AuditParagraph(
                    paragraph,
                    styles,
                    rules.Basic.GlobalFormattingProhibitions.TextBox,
                    result,
                    "基本要求",
                    $"正文文本框第{paragraphIndex + 1}段",
                    "TextBox",
                    paragraphIndex + 1,
                    0,
                    paragraphText);
                // Overwrites RuleId and IssueCode on the new issues only. For example, if
                // Issues.Count was 5 and two issues were added, entries 5 and 6 get this rule id
                // and the id with "_VIOLATION" appended. Table, heading and body issues are not
                // given an identity here.
                AssignNewIssueIdentity(result, firstIssueIndex, "GLOBAL_TEXTBOX_FORMATTING_PROHIBITED");
                locator?.AttachNewIssues(result, firstIssueIndex, paragraph);
                continue;
            }

            // FirstOrDefault over Ancestors returns the innermost table, so a paragraph in a
            // nested table is numbered by that inner table.
            var table = paragraph.Ancestors<Table>().FirstOrDefault();
            if (table is not null)
            {
                var tableNumber = tables.IndexOf(table) + 1;
                // Only paragraphs with visible text are counted, and nested-table paragraphs are
                // included. If this paragraph is not in the filtered list, IndexOf returns -1 and
                // the paragraph number becomes 0.
                var tableParagraphs = table.Descendants<Paragraph>().Where(HasVisibleText).ToList();
                var tableParagraphNumber = tableParagraphs.IndexOf(paragraph) + 1;
                var tableFirstIssueIndex = result.Issues.Count;
                // Tables are the only per-area scope that passes a coloured-text flag; the heading
                // and body scopes pass false.
                var tableProhibitions = ResolveProhibitions(
                    rules,
                    FormattingProhibitionScope.Table,
                    rules.Table.DisallowItalic,
                    rules.Table.DisallowUnderline,
                    rules.Table.DisallowBorder,
                    rules.Table.DisallowShading,
                    rules.Table.DisallowShadow,
                    rules.Table.DisallowColoredText);
                AuditParagraph(
                    paragraph,
                    styles,
                    tableProhibitions,
                    result,
                    "表格格式",
                    $"第{tableNumber}个表格第{tableParagraphNumber}段",
                    "TableParagraph",
                    tableNumber,
                    tableParagraphNumber,
                    paragraphText);
                locator?.AttachNewIssues(result, tableFirstIssueIndex, paragraph);
                continue;
            }

            // Table-of-contents paragraphs are skipped only after the text-box and table branches,
            // so a TOC-styled paragraph inside a table is still audited.
            if (IsTableOfContentsParagraph(paragraph, styles))
            {
                continue;
            }

            var headingLevel = ResolveHeadingLevel(paragraph, styles, paragraphText);
            if (headingLevel is >= 1 and <= 6)
            {
                var levelIndex = headingLevel.Value - 1;
                var level = rules.Heading.GetLevel(levelIndex);
                // In per-area mode, a paragraph whose heading level is disabled is skipped
                // entirely; it is not audited as body text either. In global mode the level's
                // IsEnabled flag is ignored.
                if (!globalFormatting.UseGlobalRules && !level.IsEnabled)
                {
                    continue;
                }
                // Example: the third level-2 heading gets ordinal 3. That gives a location of the
                // level's display name followed by "第3处", and a targetIndex of 3.
                var ordinal = headingCounters.TryGetValue(headingLevel.Value, out var current) ? current + 1 : 1;
                headingCounters[headingLevel.Value] = ordinal;
                var firstIssueIndex = result.Issues.Count;
                var headingProhibitions = ResolveProhibitions(
                    rules,
                    FormattingProhibitionScope.Heading,
                    level.DisallowItalic,
                    level.DisallowUnderline,
                    level.DisallowBorder,
                    level.DisallowShading,
                    level.DisallowShadow,
                    false);
                AuditParagraph(
                    paragraph,
                    styles,
                    headingProhibitions,
                    result,
                    "标题格式",
                    $"{level.DisplayName}第{ordinal}处",
                    $"Heading{headingLevel.Value}",
                    ordinal,
                    0,
                    paragraphText);
                locator?.AttachNewIssues(result, firstIssueIndex, paragraph);
                continue;
            }

            // Any paragraph that is not in a text box, a table, a table of contents or a heading
            // is audited with the body scope. Its targetIndex is the 1-based position in the full
            // paragraph list.
            var bodyFirstIssueIndex = result.Issues.Count;
            var bodyProhibitions = ResolveProhibitions(
                rules,
                FormattingProhibitionScope.Body,
                rules.Body.DisallowItalic,
                rules.Body.DisallowUnderline,
                rules.Body.DisallowBorder,
                rules.Body.DisallowShading,
                rules.Body.DisallowShadow,
                false);
            AuditParagraph(
                paragraph,
                styles,
                bodyProhibitions,
                result,
                "正文格式",
                $"文档第{paragraphIndex + 1}段",
                "DocumentParagraph",
                paragraphIndex + 1,
                0,
                paragraphText);
            locator?.AttachNewIssues(result, bodyFirstIssueIndex, paragraph);
        }

        // These run after the body loop and attach no locator information. Each one returns early
        // unless global mode is on.
        AuditHeaderFooterParagraphs(mainPart, styles, rules, result, cancellationToken);
        AuditChartText(mainPart, rules, result, cancellationToken);
    }

    /// <summary>
    /// Runs only in global mode with at least one header/footer rule. index counts visible
    /// paragraphs across all header parts first, then all footer parts, so the numbering continues
    /// from headers into footers.
    /// </summary>
    private static void AuditHeaderFooterParagraphs(
        MainDocumentPart mainPart,
        Styles? styles,
        AuditRuleSet rules,
        AuditRunResult result,
        CancellationToken cancellationToken)
    {
        var global = rules.Basic.GlobalFormattingProhibitions;
        var prohibitions = global.HeaderFooter;
        if (!global.UseGlobalRules || !prohibitions.HasAnyRule)
        {
            return;
        }

        // A header part with no Header element contributes no paragraphs rather than failing.
        var headerParagraphs = mainPart.HeaderParts.SelectMany(part => part.Header?.Descendants<Paragraph>() ?? Enumerable.Empty<Paragraph>());
        var footerParagraphs = mainPart.FooterParts.SelectMany(part => part.Footer?.Descendants<Paragraph>() ?? Enumerable.Empty<Paragraph>());
        var paragraphs = headerParagraphs.Concat(footerParagraphs);
        var index = 0;
        foreach (var paragraph in paragraphs.Where(HasVisibleText))
        {
            cancellationToken.ThrowIfCancellationRequested();
            index++;
            var text = GetParagraphText(paragraph);
            var firstIssueIndex = result.Issues.Count;
            AuditParagraph(
                paragraph,
                styles,
                prohibitions,
                result,
                "基本要求",
                $"页眉页脚第{index}段",
                "HeaderFooter",
                index,
                0,
                text);
            // Every issue raised here gets the header/footer rule identity, replacing whatever
            // AddIssue left.
            AssignNewIssueIdentity(
                result,
                firstIssueIndex,
                "GLOBAL_HEADER_FOOTER_FORMATTING_PROHIBITED");
        }
    }

    /// <summary>
    /// Checks text runs in the chart parts of the main part, in global mode only. Each offending
    /// run gets its own issue, with the run text as both anchor and highlight and the 1-based chart
    /// number as targetIndex.
    /// </summary>
    private static void AuditChartText(
        MainDocumentPart mainPart,
        AuditRuleSet rules,
        AuditRunResult result,
        CancellationToken cancellationToken)
    {
        var global = rules.Basic.GlobalFormattingProhibitions;
        var chartRules = global.ChartText;
        if (!global.UseGlobalRules || !chartRules.HasAnyRule)
        {
            return;
        }

        var chartNumber = 0;
        foreach (var chartPart in mainPart.GetPartsOfType<ChartPart>())
        {
            chartNumber++;
            // Runs are matched by local name "r" in any namespace. Their text is read from the
            // DrawingML Text elements inside them.
            foreach (var textElement in (chartPart.ChartSpace?.Descendants() ?? Enumerable.Empty<OpenXmlElement>())
                .Where(element => element.LocalName == "r"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var text = string.Concat(textElement.Descendants<DocumentFormat.OpenXml.Drawing.Text>().Select(item => item.Text));
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }
                // Only properties set directly on the run are read. A run without its own
                // properties element is never reported.
                var properties = textElement.ChildElements.FirstOrDefault(child => child.LocalName == "rPr");
                if (properties is null)
                {
                    continue;
                }
                // Bold, italic and underline are read as attributes of the properties element, and
                // colour from its first colour child. The effect check applies its own per-flag
                // tests. Any one hit reports the run once.
                if ((chartRules.DisallowBold && ReadOnOffAttribute(properties, "b"))
                    || (chartRules.DisallowItalic && ReadOnOffAttribute(properties, "i"))
                    || (chartRules.DisallowUnderline && ReadUnderlineAttribute(properties))
                    || (chartRules.DisallowColoredText && HasColoredDrawingText(properties))
                    || HasSelectedDrawingEffect(properties, chartRules))
                {
                    var issueStartIndex = result.Issues.Count;
                    AddIssue(
                        result,
                        "基本要求",
                        $"第{chartNumber}个图表文字",
                        "不允许所选全局格式",
                        "存在被禁止的图表文字格式",
                        "ChartText",
                        chartNumber,
                        0,
                        text,
                        text);
                    AssignNewIssueIdentity(
                        result,
                        issueStartIndex,
                        "GLOBAL_CHART_FORMATTING_PROHIBITED");
                }
            }
        }
    }

    /// <summary>
    /// An absent attribute is off. An empty or whitespace value is also off, unlike ResolveOnOff,
    /// where an empty val means on. The values "0", "false" and "off" (case-sensitive) are off; any
    /// other value, such as "1" or "true", is on.
    /// </summary>
    private static bool ReadOnOffAttribute(OpenXmlElement element, string name)
    {
        // The cast to a nullable struct makes FirstOrDefault return null when nothing matches,
        // instead of a default attribute.
        var attribute = element.GetAttributes().Cast<OpenXmlAttribute?>().FirstOrDefault(item => item!.Value.LocalName == name);
        if (attribute is null)
        {
            return false;
        }
        var value = attribute.Value.Value ?? string.Empty;
        return !string.IsNullOrWhiteSpace(value)
               && !(value == "0" || value == "false" || value == "off");
    }

    /// <summary>
    /// An absent "u" attribute means no underline. Only "none", "0" and "false" count as no
    /// underline; a value such as "sng" counts as underlined.
    /// </summary>
    private static bool ReadUnderlineAttribute(OpenXmlElement element)
    {
        var attribute = element.GetAttributes().Cast<OpenXmlAttribute?>().FirstOrDefault(item => item!.Value.LocalName == "u");
        if (attribute is null)
        {
            return false;
        }
        var value = attribute.Value.Value;
        return !(value == "none" || value == "0" || value == "false");
    }

    /// <summary>
    /// Only the first srgbClr or schemeClr descendant in document order is considered. The values
    /// "000000", "tx1" and "dk1" count as uncoloured, ignoring case. Values such as "FF0000" or
    /// "accent1" count as coloured. A colour element with no val attribute yields an empty value
    /// and so counts as coloured.
    /// </summary>
    private static bool HasColoredDrawingText(OpenXmlElement properties)
    {
        var colorElement = properties.Descendants().FirstOrDefault(element =>
            element.LocalName is "srgbClr" or "schemeClr");
        if (colorElement is null)
        {
            return false;
        }
        var value = colorElement.GetAttributes().FirstOrDefault(attribute => attribute.LocalName == "val").Value ?? string.Empty;
        return !value.Equals("000000", StringComparison.OrdinalIgnoreCase)
               && !value.Equals("tx1", StringComparison.OrdinalIgnoreCase)
               && !value.Equals("dk1", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true if any descendant is an effect element whose prohibition is set. Any "ln" or
    /// "outline" element counts when outline or special effects are prohibited, whatever its
    /// content. Emboss and imprint are not checked for chart text.
    /// </summary>
    private static bool HasSelectedDrawingEffect(
        OpenXmlElement properties,
        FormattingProhibitionScopeSettings prohibitions)
    {
        return properties.Descendants().Any(element => element.LocalName switch
        {
            "shadow" or "outerShdw" or "innerShdw" => prohibitions.DisallowShadow,
            "glow" => prohibitions.DisallowGlow,
            "reflection" => prohibitions.DisallowReflection,
            "outline" or "ln" => prohibitions.DisallowOutline || prohibitions.DisallowSpecialTextEffects,
            _ => false
        });
    }

    /// <summary>
    /// Rewrites the identity of every issue from firstIssueIndex to the end of the list. It does
    /// nothing when no issue was added.
    /// </summary>
    private static void AssignNewIssueIdentity(
        AuditRunResult result,
        int firstIssueIndex,
        string ruleId)
    {
        for (var index = firstIssueIndex; index < result.Issues.Count; index++)
        {
            result.Issues[index].RuleId = ruleId;
            result.Issues[index].IssueCode = $"{ruleId}_VIOLATION";
        }
    }

    /// <summary>
    /// In global mode, any scope in the enum with a rule enables the audit. In per-area mode, only
    /// the body, table and heading flags count, and a heading level counts only when it is enabled.
    /// Text-box, header/footer and chart prohibitions have no effect in per-area mode.
    /// </summary>
    private static bool HasAnyEnabledRule(AuditRuleSet rules)
    {
        var global = rules.Basic.GlobalFormattingProhibitions;
        if (global.UseGlobalRules)
        {
            return Enum.GetValues<FormattingProhibitionScope>()
                .Select(global.GetScope)
                .Any(scope => scope.HasAnyRule);
        }
        var body = rules.Body.DisallowItalic || rules.Body.DisallowUnderline || rules.Body.DisallowBorder || rules.Body.DisallowShading || rules.Body.DisallowShadow;
        var table = rules.Table.DisallowItalic || rules.Table.DisallowUnderline || rules.Table.DisallowBorder || rules.Table.DisallowShading || rules.Table.DisallowShadow || rules.Table.DisallowColoredText;
        // Indexes 0 to 5 correspond to heading levels 1 to 6, matching the levelIndex =
        // headingLevel - 1 lookup in Audit.
        var heading = Enumerable.Range(0, 6).Select(rules.Heading.GetLevel).Any(level => level.IsEnabled && (level.DisallowItalic || level.DisallowUnderline || level.DisallowBorder || level.DisallowShading || level.DisallowShadow));
        return body || table || heading;
    }

    /// <summary>
    /// In global mode the per-area flags are ignored and the global scope settings are returned
    /// unchanged. Otherwise a settings object is built: the border flag covers both character and
    /// paragraph borders, the shading flag covers both kinds of shading, and the shadow flag also
    /// covers special text effects. Bold, superscript, subscript, outline, emboss, imprint, glow
    /// and reflection are not set here.
    /// </summary>
    private static FormattingProhibitionScopeSettings ResolveProhibitions(
        AuditRuleSet rules,
        FormattingProhibitionScope scope,
        bool legacyItalic,
        bool legacyUnderline,
        bool legacyBorder,
        bool legacyShading,
        bool legacyShadow,
        bool legacyColoredText)
    {
        var global = rules.Basic.GlobalFormattingProhibitions;
        if (global.UseGlobalRules)
        {
            return global.GetScope(scope);
        }
        return new FormattingProhibitionScopeSettings
        {
            IsEnabled = legacyItalic || legacyUnderline || legacyBorder || legacyShading || legacyShadow || legacyColoredText,
            DisallowItalic = legacyItalic,
            DisallowUnderline = legacyUnderline,
            DisallowCharacterBorder = legacyBorder,
            DisallowParagraphBorder = legacyBorder,
            DisallowCharacterShading = legacyShading,
            DisallowParagraphShading = legacyShading,
            DisallowShadow = legacyShadow,
            DisallowSpecialTextEffects = legacyShadow,
            DisallowColoredText = legacyColoredText
        };
    }

    /// <summary>
    /// Runs the enabled checks in a fixed order. Run-level checks add at most one issue per
    /// paragraph. Character-level checks add one issue per contiguous range of offending
    /// characters.
    /// </summary>
    private static void AuditParagraph(
        Paragraph paragraph,
        Styles? styles,
        FormattingProhibitionScopeSettings prohibitions,
        AuditRunResult result,
        string category,
        string location,
        string targetType,
        int targetIndex,
        int targetSubIndex,
        string paragraphText)
    {
        if (!prohibitions.HasAnyRule)
        {
            return;
        }

        // A paragraph with no visible run yields no issue, even if it has whitespace-only or
        // hidden text.
        var visibleRuns = paragraph.Descendants<Run>().Where(HasVisibleText).ToList();
        if (visibleRuns.Count == 0)
        {
            return;
        }
        // Holds the resolved formatting of each visible character when a resolver is found, and is
        // empty otherwise. When it is empty, bold, italic and underline fall back to run-level
        // checks, while superscript and subscript iterate an empty list and add nothing.
        var visibleCharacters = EffectiveFormattingResolver.FindForStyles(styles)
            ?.ResolveVisibleCharacterFormatting(paragraph) ?? Array.Empty<ResolvedVisibleCharacterFormatting>();

        if (prohibitions.DisallowBold)
        {
            if (visibleCharacters.Count > 0)
            {
                AddCharacterIssueIfNeeded(visibleCharacters, item => item.Bold, result, category, location,
                    "不允许加粗", "存在加粗文字", targetType, targetIndex, targetSubIndex, paragraphText);
            }
            else
            {
                AddRunIssueIfNeeded(visibleRuns, run => ResolveOnOff(run, paragraph, styles, "b", "bCs"),
                    result, category, location, "不允许加粗", "存在加粗文字", targetType, targetIndex, targetSubIndex, paragraphText);
            }
        }
        if (prohibitions.DisallowItalic)
        {
            if (visibleCharacters.Count > 0)
            {
                AddCharacterIssueIfNeeded(visibleCharacters, item => item.Italic, result, category, location,
                    "不允许斜体", "存在斜体文字", targetType, targetIndex, targetSubIndex, paragraphText);
            }
            else
            {
                AddRunIssueIfNeeded(visibleRuns, run => ResolveOnOff(run, paragraph, styles, "i", "iCs"),
                    result, category, location, "不允许斜体", "存在斜体文字", targetType, targetIndex, targetSubIndex, paragraphText);
            }
        }
        // Superscript and subscript are checked only per character; there is no run-level
        // fallback.
        if (prohibitions.DisallowSuperscript)
        {
            AddCharacterIssueIfNeeded(visibleCharacters, item => item.VerticalAlignment == EffectiveVerticalAlignment.Superscript,
                result, category, location, "不允许上标", "存在上标文字", targetType, targetIndex, targetSubIndex, paragraphText);
        }
        if (prohibitions.DisallowSubscript)
        {
            AddCharacterIssueIfNeeded(visibleCharacters, item => item.VerticalAlignment == EffectiveVerticalAlignment.Subscript,
                result, category, location, "不允许下标", "存在下标文字", targetType, targetIndex, targetSubIndex, paragraphText);
        }
        if (prohibitions.DisallowUnderline)
        {
            if (visibleCharacters.Count > 0)
            {
                // Any resolved underline value other than "none", ignoring case, counts as
                // underlined.
                AddCharacterIssueIfNeeded(visibleCharacters, item => !string.Equals(item.Underline, "none", StringComparison.OrdinalIgnoreCase),
                    result, category, location, "不允许下划线", "存在下划线文字", targetType, targetIndex, targetSubIndex, paragraphText);
            }
            else
            {
                AddRunIssueIfNeeded(visibleRuns, run => ResolveUnderline(run, paragraph, styles),
                    result, category, location, "不允许下划线", "存在下划线文字", targetType, targetIndex, targetSubIndex, paragraphText);
            }
        }
        // Coloured text is checked only per run, even when character-level formatting is
        // available.
        if (prohibitions.DisallowColoredText)
        {
            AddRunIssueIfNeeded(visibleRuns, run => ResolveColoredText(run, paragraph, styles),
                result, category, location, "不允许彩色文字", "存在非黑色文字", targetType, targetIndex, targetSubIndex, paragraphText);
        }
        // All text-effect prohibitions share one issue per paragraph. It lists every run that has
        // at least one prohibited effect.
        if (prohibitions.DisallowShadow || prohibitions.DisallowOutline
            || prohibitions.DisallowEmboss || prohibitions.DisallowImprint
            || prohibitions.DisallowGlow || prohibitions.DisallowReflection
            || prohibitions.DisallowSpecialTextEffects)
        {
            AddRunIssueIfNeeded(visibleRuns, run => ResolveTextEffect(run, paragraph, styles, prohibitions),
                result, category, location, "不允许阴影或文字效果", "存在阴影、轮廓、浮雕、发光或反射等文字效果", targetType, targetIndex, targetSubIndex, paragraphText);
        }
        // Produces at most one border issue. A paragraph border takes priority: Actual then names
        // the paragraph border and the highlight is empty, even if bordered runs exist too.
        // Bordered runs are reported only when there is no paragraph border.
        if (prohibitions.DisallowCharacterBorder || prohibitions.DisallowParagraphBorder)
        {
            var paragraphBorder = prohibitions.DisallowParagraphBorder && HasParagraphBorder(paragraph, styles);
            var characterBorderRuns = prohibitions.DisallowCharacterBorder
                ? visibleRuns.Where(run => ResolveRunBorder(run, paragraph, styles)).ToList()
                : new List<Run>();
            if (paragraphBorder || characterBorderRuns.Count > 0)
            {
                AddIssue(result, category, location, "不允许设置边框",
                    paragraphBorder ? "存在段落边框" : "存在字符边框", targetType, targetIndex,
                    targetSubIndex, paragraphText, paragraphBorder ? string.Empty : BuildHighlightText(characterBorderRuns));
            }
        }
        // Follows the same priority as the border check: paragraph shading wins over shaded runs.
        if (prohibitions.DisallowCharacterShading || prohibitions.DisallowParagraphShading)
        {
            var paragraphShading = prohibitions.DisallowParagraphShading && HasParagraphShading(paragraph, styles);
            var characterShadingRuns = prohibitions.DisallowCharacterShading
                ? visibleRuns.Where(run => ResolveRunShading(run, paragraph, styles)).ToList()
                : new List<Run>();
            if (paragraphShading || characterShadingRuns.Count > 0)
            {
                AddIssue(result, category, location, "不允许设置底纹",
                    paragraphShading ? "存在段落底纹" : "存在字符底纹", targetType, targetIndex,
                    targetSubIndex, paragraphText, paragraphShading ? string.Empty : BuildHighlightText(characterShadingRuns));
            }
        }
    }

    /// <summary>
    /// Collects every run that matches and reports them as one issue. The highlight is their
    /// concatenated text, trimmed and cut to 100 characters.
    /// </summary>
    private static void AddRunIssueIfNeeded(
        IReadOnlyCollection<Run> runs,
        Func<Run, bool> predicate,
        AuditRunResult result,
        string category,
        string location,
        string expected,
        string actual,
        string targetType,
        int targetIndex,
        int targetSubIndex,
        string paragraphText)
    {
        var invalidRuns = runs.Where(predicate).ToList();
        if (invalidRuns.Count == 0)
        {
            return;
        }
        AddIssue(result, category, location, expected, actual, targetType, targetIndex, targetSubIndex,
            paragraphText, BuildHighlightText(invalidRuns));
    }

    /// <summary>
    /// Merges adjacent offending characters into ranges and reports one issue per range, with its
    /// start, length and text. Example: bold characters at offsets 0 and 1 (length 1 each), then a
    /// plain one at 2, then bold at 3, give two issues, (0, 2) and (3, 1). A gap in offsets also
    /// starts a new range.
    /// </summary>
    private static void AddCharacterIssueIfNeeded(
        IReadOnlyList<ResolvedVisibleCharacterFormatting> characters,
        Func<ResolvedVisibleCharacterFormatting, bool> isInvalid,
        AuditRunResult result,
        string category,
        string location,
        string expected,
        string actual,
        string targetType,
        int targetIndex,
        int targetSubIndex,
        string paragraphText)
    {
        CharacterFormatRange? current = null;
        // Closes over current and resets it to null after adding, so flushing twice never
        // duplicates an issue.
        void AddCurrentRange()
        {
            if (current is null)
            {
                return;
            }
            AddIssue(result, category, location, expected, actual, targetType, targetIndex,
                targetSubIndex, paragraphText, current.Text);
            // Issues[^1] is the issue AddIssue just appended. Its positions are then set from the
            // range.
            var issue = result.Issues[^1];
            issue.CharacterStart = current.Start;
            issue.CharacterLength = current.Length;
            issue.HighlightStart = current.Start;
            issue.HighlightLength = current.Length;
            issue.OriginalCharacter = current.Text;
            current = null;
        }

        foreach (var item in characters)
        {
            if (!isInvalid(item))
            {
                AddCurrentRange();
                continue;
            }
            // A character extends the range only when it begins exactly where the range ends.
            // Lengths are summed, so characters longer than one unit, such as surrogate pairs,
            // still join correctly.
            if (current is not null && current.Start + current.Length == item.CharacterStart)
            {
                current = current with
                {
                    Text = current.Text + item.Character,
                    Length = current.Length + item.CharacterLength
                };
                continue;
            }

            AddCurrentRange();
            current = new CharacterFormatRange(item.Character, item.CharacterStart, item.CharacterLength);
        }
        // Flushes a range that runs to the last character.
        AddCurrentRange();
    }

    /// <summary>
    /// An immutable range; the with expression above builds the extended copy.
    /// </summary>
    private sealed record CharacterFormatRange(string Text, int Start, int Length);

    /// <summary>
    /// With a resolver, the names map to resolved flags, ignoring case, so ("b", "bCs") both mean
    /// Bold, and unknown names give false. Without one, sources are read in priority order. The
    /// first source that holds any requested element decides, and within a source the names are
    /// tried in the order given. Example: a direct w:b with val "0" returns false even if the
    /// paragraph style sets bold.
    /// </summary>
    private static bool ResolveOnOff(Run run, Paragraph paragraph, Styles? styles, params string[] localNames)
    {
        var resolver = EffectiveFormattingResolver.FindForStyles(styles);
        if (resolver is not null)
        {
            var formatting = resolver.ResolveRunFormatting(run, paragraph);
            return localNames.Any(name => name.ToLowerInvariant() switch
            {
                "bcs" or "b" => formatting.Bold,
                "ics" or "i" => formatting.Italic,
                "strike" => formatting.Strike,
                "dstrike" => formatting.DoubleStrike,
                "vanish" => formatting.Hidden,
                "shadow" => formatting.Shadow,
                "outline" => formatting.Outline,
                "emboss" => formatting.Emboss,
                "imprint" => formatting.Imprint,
                _ => false
            });
        }
        foreach (var source in BuildRunPropertySources(run, paragraph, styles))
        {
            foreach (var localName in localNames)
            {
                var element = source.ChildElements.FirstOrDefault(child => string.Equals(child.LocalName, localName, StringComparison.OrdinalIgnoreCase));
                if (element is not null)
                {
                    // A missing or empty w:val means on, as for WordprocessingML toggle
                    // properties. Only "0", "false" and "off" turn the property off.
                    var value = element.GetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main").Value ?? string.Empty;
                    return string.IsNullOrWhiteSpace(value)
                           || (!value.Equals("0", StringComparison.OrdinalIgnoreCase)
                               && !value.Equals("false", StringComparison.OrdinalIgnoreCase)
                               && !value.Equals("off", StringComparison.OrdinalIgnoreCase));
                }
            }
        }
        return false;
    }

    /// <summary>
    /// In the fallback, the nearest source with a "u" element decides. Unlike toggles, an empty val
    /// here counts as no underline, as do "none", "nil" and "0".
    /// </summary>
    private static bool ResolveUnderline(Run run, Paragraph paragraph, Styles? styles)
    {
        var resolver = EffectiveFormattingResolver.FindForStyles(styles);
        if (resolver is not null)
        {
            var underline = resolver.ResolveRunFormatting(run, paragraph).Underline;
            return !string.Equals(underline, "none", StringComparison.OrdinalIgnoreCase);
        }
        foreach (var source in BuildRunPropertySources(run, paragraph, styles))
        {
            var element = source.ChildElements.FirstOrDefault(child => child.LocalName == "u");
            if (element is not null)
            {
                var value = element.GetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main").Value ?? string.Empty;
                return !string.IsNullOrWhiteSpace(value)
                       && !value.Equals("none", StringComparison.OrdinalIgnoreCase)
                       && !value.Equals("nil", StringComparison.OrdinalIgnoreCase)
                       && !value.Equals("0", StringComparison.OrdinalIgnoreCase);
            }
        }
        return false;
    }

    /// <summary>
    /// In the fallback, any source with an enabled "bdr" counts, not only the nearest one. A direct
    /// border set to nil does not cancel a border defined in a style.
    /// </summary>
    private static bool ResolveRunBorder(Run run, Paragraph paragraph, Styles? styles)
    {
        var resolver = EffectiveFormattingResolver.FindForStyles(styles);
        if (resolver is not null)
        {
            return resolver.ResolveRunFormatting(run, paragraph).CharacterBorder;
        }
        return BuildRunPropertySources(run, paragraph, styles)
            .Any(source => source.ChildElements.Any(child => child.LocalName == "bdr" && IsBorderEnabled(child)));
    }

    /// <summary>
    /// As with borders, any source with enabled run shading makes the run count as shaded.
    /// </summary>
    private static bool ResolveRunShading(Run run, Paragraph paragraph, Styles? styles)
    {
        var resolver = EffectiveFormattingResolver.FindForStyles(styles);
        if (resolver is not null)
        {
            return resolver.ResolveRunFormatting(run, paragraph).CharacterShading;
        }
        return BuildRunPropertySources(run, paragraph, styles)
            .Any(source => source.ChildElements.Any(child => child.LocalName == "shd" && IsShadingEnabled(child)));
    }

    /// <summary>
    /// With a resolver, a run is coloured when its colour is neither automatic nor strict black. In
    /// the fallback, the nearest "color" element decides: an empty value, "auto" or "000000" is not
    /// coloured, while a value such as "FF0000" is.
    /// </summary>
    private static bool ResolveColoredText(Run run, Paragraph paragraph, Styles? styles)
    {
        var resolver = EffectiveFormattingResolver.FindForStyles(styles);
        if (resolver is not null)
        {
            var color = resolver.ResolveRunFormatting(run, paragraph).Color;
            return !color.IsAutomatic && !color.IsStrictBlack;
        }
        foreach (var source in BuildRunPropertySources(run, paragraph, styles))
        {
            var element = source.ChildElements.FirstOrDefault(child => child.LocalName == "color");
            if (element is not null)
            {
                var value = element.GetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main").Value ?? string.Empty;
                return !string.IsNullOrWhiteSpace(value)
                       && !value.Equals("auto", StringComparison.OrdinalIgnoreCase)
                       && !value.Equals("000000", StringComparison.OrdinalIgnoreCase);
            }
        }
        return false;
    }

    /// <summary>
    /// With a resolver, special effects means TextFill or TextOutline, and each other effect is
    /// tested against its own flag. The fallback scans every child of every source. An explicit off
    /// value does not end the search, so later sources are still checked.
    /// </summary>
    private static bool ResolveTextEffect(Run run, Paragraph paragraph, Styles? styles, FormattingProhibitionScopeSettings prohibitions)
    {
        var resolver = EffectiveFormattingResolver.FindForStyles(styles);
        if (resolver is not null)
        {
            var formatting = resolver.ResolveRunFormatting(run, paragraph);
            return (prohibitions.DisallowSpecialTextEffects && (formatting.TextFill || formatting.TextOutline))
                   || (prohibitions.DisallowShadow && formatting.Shadow)
                   || (prohibitions.DisallowOutline && formatting.Outline)
                   || (prohibitions.DisallowEmboss && formatting.Emboss)
                   || (prohibitions.DisallowImprint && formatting.Imprint)
                   || (prohibitions.DisallowGlow && formatting.Glow)
                   || (prohibitions.DisallowReflection && formatting.Reflection);
        }
        var names = new[] { "shadow", "emboss", "imprint", "outline", "glow", "reflection", "textOutline" };
        foreach (var source in BuildRunPropertySources(run, paragraph, styles))
        {
            foreach (var child in source.ChildElements)
            {
                if (!names.Contains(child.LocalName, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }
                var disabled = child.LocalName switch
                {
                    "shadow" => prohibitions.DisallowShadow,
                    "outline" => prohibitions.DisallowOutline,
                    "emboss" => prohibitions.DisallowEmboss,
                    "imprint" => prohibitions.DisallowImprint,
                    "glow" => prohibitions.DisallowGlow,
                    "reflection" => prohibitions.DisallowReflection,
                    "textOutline" => prohibitions.DisallowSpecialTextEffects,
                    _ => false
                };
                if (!disabled)
                {
                    continue;
                }
                // Glow, reflection and textOutline count by their presence alone. The remaining
                // names are toggles and are read from their val.
                if (child.LocalName is "glow" or "reflection" or "textOutline")
                {
                    return true;
                }
                var value = child.GetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main").Value ?? string.Empty;
                if (string.IsNullOrWhiteSpace(value)
                    || (!value.Equals("0", StringComparison.OrdinalIgnoreCase)
                        && !value.Equals("false", StringComparison.OrdinalIgnoreCase)
                        && !value.Equals("off", StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// With a resolver, its paragraph border flag is returned. Otherwise, any source whose "pBdr"
    /// has at least one enabled edge counts.
    /// </summary>
    private static bool HasParagraphBorder(Paragraph paragraph, Styles? styles)
    {
        var resolver = EffectiveFormattingResolver.FindForStyles(styles);
        if (resolver is not null)
        {
            return resolver.ResolveParagraphFormatting(paragraph).ParagraphBorder;
        }
        foreach (var source in BuildParagraphPropertySources(paragraph, styles))
        {
            var borders = source.ChildElements.FirstOrDefault(child => child.LocalName == "pBdr");
            if (borders is null)
            {
                continue;
            }
            if (borders.ChildElements.Any(IsBorderEnabled))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// With a resolver, its paragraph shading flag is returned. Otherwise, any source with an
    /// enabled "shd" element counts.
    /// </summary>
    private static bool HasParagraphShading(Paragraph paragraph, Styles? styles)
    {
        var resolver = EffectiveFormattingResolver.FindForStyles(styles);
        if (resolver is not null)
        {
            return resolver.ResolveParagraphFormatting(paragraph).ParagraphShading;
        }
        return BuildParagraphPropertySources(paragraph, styles)
            .Any(source => source.ChildElements.Any(child => child.LocalName == "shd" && IsShadingEnabled(child)));
    }

    /// <summary>
    /// Reads only the cell's own properties; table styles and conditional formatting are not
    /// consulted.
    /// </summary>
    private static bool HasTableCellShading(TableCell cell)
    {
        var properties = cell.TableCellProperties;
        if (properties is null)
        {
            return false;
        }
        return properties.ChildElements.Any(child => child.LocalName == "shd" && IsShadingEnabled(child));
    }

    /// <summary>
    /// A missing or empty val counts as a border. "nil", "none" and "0" count as no border; for
    /// example, "single" is enabled.
    /// </summary>
    private static bool IsBorderEnabled(OpenXmlElement border)
    {
        var value = border.GetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main").Value ?? string.Empty;
        return string.IsNullOrWhiteSpace(value)
               || (!value.Equals("nil", StringComparison.OrdinalIgnoreCase)
                   && !value.Equals("none", StringComparison.OrdinalIgnoreCase)
                   && !value.Equals("0", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Shading counts if any of three holds: the fill is set and is neither "auto" nor "FFFFFF";
    /// the pattern colour is set and is not "auto"; or the pattern is set and is neither "clear"
    /// nor "nil". Example: clear, auto, FFFFFF gives false, while a fill of "FFFF00" gives true.
    /// </summary>
    private static bool IsShadingEnabled(OpenXmlElement shading)
    {
        var fill = shading.GetAttribute("fill", "http://schemas.openxmlformats.org/wordprocessingml/2006/main").Value ?? string.Empty;
        var color = shading.GetAttribute("color", "http://schemas.openxmlformats.org/wordprocessingml/2006/main").Value ?? string.Empty;
        var pattern = shading.GetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main").Value ?? string.Empty;

        var fillEnabled = !string.IsNullOrWhiteSpace(fill)
                          && !fill.Equals("auto", StringComparison.OrdinalIgnoreCase)
                          && !fill.Equals("FFFFFF", StringComparison.OrdinalIgnoreCase);
        var colorEnabled = !string.IsNullOrWhiteSpace(color)
                           && !color.Equals("auto", StringComparison.OrdinalIgnoreCase);
        var patternEnabled = !string.IsNullOrWhiteSpace(pattern)
                             && !pattern.Equals("clear", StringComparison.OrdinalIgnoreCase)
                             && !pattern.Equals("nil", StringComparison.OrdinalIgnoreCase);

        return fillEnabled || colorEnabled || patternEnabled;
    }

    /// <summary>
    /// Without a resolver, the list is ordered nearest first: direct run properties, the run style
    /// chain, the paragraph style chain, then the document run defaults. Callers that let the first
    /// match win depend on this order.
    /// </summary>
    private static List<OpenXmlElement> BuildRunPropertySources(Run run, Paragraph paragraph, Styles? styles)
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
        foreach (var style in GetStyleChain(styles, runStyleId))
        {
            if (style.StyleRunProperties is not null)
            {
                sources.Add(style.StyleRunProperties);
            }
        }

        // When the paragraph has no explicit style, the document's default paragraph style is
        // used.
        var paragraphStyleId = GetParagraphStyleId(paragraph, styles);
        foreach (var style in GetStyleChain(styles, paragraphStyleId))
        {
            if (style.StyleRunProperties is not null)
            {
                sources.Add(style.StyleRunProperties);
            }
        }

        if (styles?.DocDefaults?.RunPropertiesDefault?.RunPropertiesBaseStyle is not null)
        {
            sources.Add(styles.DocDefaults.RunPropertiesDefault.RunPropertiesBaseStyle);
        }

        return sources;
    }

    /// <summary>
    /// Without a resolver, the list is ordered nearest first: direct paragraph properties, the
    /// paragraph style chain, then the document paragraph defaults.
    /// </summary>
    private static List<OpenXmlElement> BuildParagraphPropertySources(Paragraph paragraph, Styles? styles)
    {
        var resolver = EffectiveFormattingResolver.FindForStyles(styles);
        if (resolver is not null)
        {
            return resolver.GetParagraphPropertySources(paragraph).ToList();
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

        if (styles?.DocDefaults?.ParagraphPropertiesDefault?.ParagraphPropertiesBaseStyle is not null)
        {
            sources.Add(styles.DocDefaults.ParagraphPropertiesDefault.ParagraphPropertiesBaseStyle);
        }

        return sources;
    }

    /// <summary>
    /// Yields the style and then its basedOn ancestors lazily, nearest first, matching ids
    /// case-insensitively. Example: a heading style based on "Normal" yields the heading style,
    /// then Normal. The visited set ends the walk on a cycle, and a missing style ends it early.
    /// </summary>
    private static IEnumerable<Style> GetStyleChain(Styles? styles, string? styleId)
    {
        if (styles == null || string.IsNullOrWhiteSpace(styleId))
        {
            yield break;
        }

        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var current = styleId;
        while (!string.IsNullOrWhiteSpace(current) && visited.Add(current))
        {
            // Each step is a linear scan over all styles.
            var style = styles.Elements<Style>().FirstOrDefault(item => string.Equals(item.StyleId?.Value, current, StringComparison.OrdinalIgnoreCase));
            if (style is null)
            {
                yield break;
            }
            yield return style;
            current = style.BasedOn?.Val?.Value;
        }
    }

    /// <summary>
    /// Returns the explicit style id, or else the id of the style marked as the default paragraph
    /// style. It returns null when there is neither.
    /// </summary>
    private static string? GetParagraphStyleId(Paragraph paragraph, Styles? styles)
    {
        var explicitStyleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
        if (!string.IsNullOrWhiteSpace(explicitStyleId))
        {
            return explicitStyleId;
        }
        return styles?
            .Elements<Style>()
            .FirstOrDefault(style => style.Type?.Value == StyleValues.Paragraph && (style.Default?.Value ?? false))?
            .StyleId?.Value;
    }

    /// <summary>
    /// Only an explicit style is checked; the default style is not. Its id and name are tested for
    /// either table-of-contents marker, ignoring case. Failing that, a field code containing
    /// PAGEREF or TOC marks the paragraph as part of a table of contents.
    /// </summary>
    private static bool IsTableOfContentsParagraph(Paragraph paragraph, Styles? styles)
    {
        var styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
        var styleName = styleId ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(styleId))
        {
            var style = styles?.Elements<Style>().FirstOrDefault(item => string.Equals(item.StyleId?.Value, styleId, StringComparison.OrdinalIgnoreCase));
            styleName += $" {style?.StyleName?.Val?.Value}";
        }
        if (styleName.Contains("TOC", StringComparison.OrdinalIgnoreCase)
            || styleName.Contains("目录", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Field code text from all instruction pieces is joined, so a code split across several
        // runs is still matched.
        var fieldText = string.Concat(paragraph.Descendants<FieldCode>().Select(code => code.Text));
        return fieldText.Contains("PAGEREF", StringComparison.OrdinalIgnoreCase)
               || fieldText.Contains("TOC", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tries three checks in order: the outline level, then a "Heading N" style (or the equivalent
    /// Chinese style word), then text patterns. The first source with an outline level of 0 to 5
    /// gives that level plus 1. Values outside that range, such as 9, are skipped, and the search
    /// continues.
    /// </summary>
    private static int? ResolveHeadingLevel(Paragraph paragraph, Styles? styles, string text)
    {
        foreach (var source in BuildParagraphPropertySources(paragraph, styles))
        {
            var outlineLevel = source.GetFirstChild<OutlineLevel>();
            if (outlineLevel?.Val is not null)
            {
                var rawValue = outlineLevel.Val.Value;
                if (rawValue >= 0 && rawValue <= 5)
                {
                    return rawValue + 1;
                }
            }
        }

        var styleId = GetParagraphStyleId(paragraph, styles);
        if (!string.IsNullOrWhiteSpace(styleId))
        {
            var style = styles?.Elements<Style>().FirstOrDefault(item => string.Equals(item.StyleId?.Value, styleId, StringComparison.OrdinalIgnoreCase));
            // The id and the display name are searched together. A style with id "2" and name
            // "heading 2" therefore resolves to level 2.
            var combined = $"{styleId} {style?.StyleName?.Val?.Value}";
            var levelMatch = Regex.Match(combined, @"(?:Heading|标题)\s*([1-6])", RegexOptions.IgnoreCase);
            if (levelMatch.Success && int.TryParse(levelMatch.Groups[1].Value, out var explicitStyleLevel))
            {
                return explicitStyleLevel;
            }
        }

        var trimmed = text.Trim();
        if (ChapterRegex.IsMatch(trimmed))
        {
            return 1;
        }
        if (SectionRegex.IsMatch(trimmed))
        {
            return 2;
        }
        if (ChineseListRegex.IsMatch(trimmed))
        {
            return 3;
        }
        if (ParenthesizedRegex.IsMatch(trimmed))
        {
            return 4;
        }
        // Example: "2.3.1 Title" has two dots, so it is level 3. "1、Intro" is level 1.
        // "1.2.3.4.5.6.7 x" matches only its first six numbers and is level 6. A trailing
        // separator is required, so "3.5%" does not match.
        var numberedMatch = Regex.Match(trimmed, @"^(\d+(?:\.\d+){0,5})[、.\s]");
        if (numberedMatch.Success)
        {
            return Math.Min(6, numberedMatch.Groups[1].Value.Count(ch => ch == '.') + 1);
        }
        return null;
    }

    /// <summary>
    /// A paragraph counts as visible when any of its runs is visible according to the resolver's
    /// rule.
    /// </summary>
    private static bool HasVisibleText(Paragraph paragraph)
    {
        return paragraph.Descendants<Run>().Any(EffectiveFormattingResolver.HasVisibleText);
    }

    private static bool HasVisibleText(Run run)
    {
        return EffectiveFormattingResolver.HasVisibleText(run);
    }

    /// <summary>
    /// Joins every Text descendant, including hidden runs and text-box content. Tabs and breaks add
    /// no characters.
    /// </summary>
    private static string GetParagraphText(Paragraph paragraph)
    {
        return string.Concat(paragraph.Descendants<Text>().Select(text => text.Text));
    }

    /// <summary>
    /// Joins the runs' text with no separator, then trims it and cuts it to 100 characters, without
    /// an ellipsis.
    /// </summary>
    private static string BuildHighlightText(IEnumerable<Run> runs)
    {
        var builder = new StringBuilder();
        foreach (var run in runs)
        {
            builder.Append(string.Concat(run.Descendants<Text>().Select(text => text.Text)));
        }
        var combined = builder.ToString().Trim();
        return combined.Length <= 100 ? combined : combined[..100];
    }

    /// <summary>
    /// Line breaks become spaces before trimming. Example: text of 150 characters becomes its first
    /// 100 plus "…", 101 characters in all.
    /// </summary>
    private static string MakePreview(string text)
    {
        var normalized = text.Replace("\r", " ").Replace("\n", " ").Trim();
        return normalized.Length <= 100 ? normalized : normalized[..100] + "…";
    }

    /// <summary>
    /// Every issue gets Format severity and a message built from expected and actual. SourceText is
    /// the shortened preview and AnchorText the full paragraph text. No RuleId is set here;
    /// AssignNewIssueIdentity supplies one for some scopes.
    /// </summary>
    private static void AddIssue(AuditRunResult result, string category, string location, string expected,
        string actual, string targetType, int targetIndex, int targetSubIndex, string paragraphText, string highlightText)
    {
        result.Issues.Add(new AuditIssue
        {
            Severity = AuditIssueSeverity.Format,
            Category = category,
            Location = location,
            Message = $"要求{expected}，当前{actual}。",
            Expected = expected,
            Actual = actual,
            SourceText = MakePreview(paragraphText),
            AnchorText = paragraphText,
            HighlightText = highlightText,
            TargetType = targetType,
            TargetIndex = targetIndex,
            TargetSubIndex = targetSubIndex
        });
    }
}
