/*
 * Checks every table in a WordprocessingML body against the table-format rules in
 * TableRuleSettings, and appends one AuditIssue per finding to the shared AuditRunResult. Audit
 * walks the tables in document order and gathers each table's own non-blank paragraphs; nested
 * tables are audited separately. It runs the checks in a fixed sequence, then gives the issues
 * from that table a paragraph locator if they lack a precise one. Effective formatting comes from
 * EffectiveFormattingResolver when one exists for the styles. Otherwise it comes from a local walk
 * of direct properties, the basedOn style chain and document defaults, where the first source that
 * sets a value wins.
 */
using System.Globalization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using ZenviRix.AuditSystem.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZenviRix.AuditSystem.Services;

public static class TableFormatAuditService
{
    /// <summary>
    /// Absolute slack used by NearlyEquals for every numeric comparison here: points, line
    /// multiples, spacing in lines and indent characters. For example, 1.04 lines matches an
    /// expected 1.0, while 1.06 does not.
    /// </summary>
    private const double NumberTolerance = 0.05;

    /// <summary>
    /// Entry point. Only the four reference arguments are validated; documentIndex and
    /// globalProhibitions may be null. Without documentIndex no IssueLocatorService is built, so
    /// neither the per-check attachments nor the final locator pass run, and issues keep only their
    /// textual location. Issues are appended to result grouped by table, and within a table in the
    /// order of the check calls.
    /// </summary>
    public static void Audit(
        MainDocumentPart mainPart,
        Body body,
        TableRuleSettings settings,
        AuditRunResult result,
        CancellationToken cancellationToken,
        DocumentAuditIndex? documentIndex = null,
        bool allowNearBlackTextColor = false,
        GlobalFormattingProhibitionSettings? globalProhibitions = null)
    {
        ArgumentNullException.ThrowIfNull(mainPart);
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(result);

        var styles = mainPart.StyleDefinitionsPart?.Styles;
        // One resolver for the main part, shared by the font name, size, bold and first-line
        // indent checks of all tables.
        var themeFontResolver = EffectiveFormattingResolver.GetOrCreate(mainPart);
        var locatorService = documentIndex == null ? null : new IssueLocatorService(documentIndex);
        // Descendants walks depth-first, so a table nested in a cell comes right after its outer
        // table and gets the next number; every table in the list is audited as a table of its
        // own.
        var tables = body.Descendants<Table>().ToList();
        for (var tableIndex = 0; tableIndex < tables.Count; tableIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var table = tables[tableIndex];
            var tableNumber = tableIndex + 1;
            var location = $"第{tableNumber}个表格";
            var sourceText = MakePreview(GetTableText(table));
            // Keeps only paragraphs whose nearest Table ancestor is this table and that hold
            // non-whitespace text. Their 1-based position in this list is the paragraph number the
            // per-paragraph checks report and the locator pass below reads back.
            var textParagraphs = GetOwnedParagraphs(table)
                .Where(paragraph => !string.IsNullOrWhiteSpace(GetParagraphText(paragraph)))
                .ToList();
            var textRuns = textParagraphs
                .SelectMany(paragraph => paragraph.Descendants<Run>())
                .Where(HasVisibleText)
                .ToList();
            // Marks where this table's issues begin, so the locator pass below touches only issues
            // added for the current table.
            var issueStartIndex = result.Issues.Count;

            // The order of these calls fixes the order of issues in the result; each check returns
            // at once when its own switch is off.
            AuditFontName(textParagraphs, styles, themeFontResolver, settings, result, tableNumber, documentIndex);
            AuditFontSize(textParagraphs, themeFontResolver, settings, result, tableNumber, documentIndex);
            AuditFontColor(textParagraphs, styles, settings, result, tableNumber, allowNearBlackTextColor);
            AuditBold(textParagraphs, themeFontResolver, settings, result, tableNumber, documentIndex);
            AuditLineSpacing(textParagraphs, styles, settings, result, tableNumber);
            AuditHorizontalAlignment(textParagraphs, styles, settings, result, tableNumber, locatorService);
            AuditVerticalAlignment(table, settings, result, tableNumber, locatorService);
            AuditParagraphSpacing(textParagraphs, styles, settings, result, tableNumber, isBefore: true);
            AuditParagraphSpacing(textParagraphs, styles, settings, result, tableNumber, isBefore: false);
            AuditFirstLineIndent(table, themeFontResolver, settings, result, tableNumber, locatorService);
            AuditTableAlignment(table, settings, result, location, sourceText, tableNumber, locatorService);
            // With global prohibitions in force, shading is checked when the table section has any
            // rule and forbids character or paragraph shading; otherwise the table settings' own
            // two shading flags decide.
            AuditEffectiveTableShading(
                mainPart,
                table,
                globalProhibitions?.UseGlobalRules == true
                    ? globalProhibitions.Table.HasAnyRule &&
                      (globalProhibitions.Table.DisallowCharacterShading || globalProhibitions.Table.DisallowParagraphShading)
                    : settings.DisallowTableShading || settings.DisallowShading,
                result,
                tableNumber,
                documentIndex);
            // The coloured-text prohibition uses the same choice between global rules and table
            // settings as shading.
            AuditColoredText(
                textRuns,
                styles,
                settings,
                globalProhibitions?.UseGlobalRules == true
                    ? globalProhibitions.Table.HasAnyRule && globalProhibitions.Table.DisallowColoredText
                    : settings.DisallowColoredText,
                result,
                location,
                sourceText,
                allowNearBlackTextColor);
            AuditRowBreakAcrossPages(table, settings, result, location, sourceText);

            // Fallback location pass. Issues that are already precisely located are left alone.
            // For the rest a paragraph is picked in three steps: TargetSubIndex read as a 1-based
            // index into textParagraphs, else the single paragraph whose text contains
            // HighlightText, else, only when there is no highlight text, the table's first text
            // paragraph.
            if (locatorService != null)
            {
                for (var i = issueStartIndex; i < result.Issues.Count; i++)
                {
                    var issue = result.Issues[i];
                    if (issue.Locator?.IsPreciselyLocated == true)
                    {
                        continue;
                    }

                    Paragraph? matchedParagraph = null;
                    // Example: TargetSubIndex 3 with five text paragraphs picks textParagraphs[2];
                    // 0 or 6 falls through to the text search.
                    if (issue.TargetSubIndex > 0 && issue.TargetSubIndex <= textParagraphs.Count)
                    {
                        matchedParagraph = textParagraphs[issue.TargetSubIndex - 1];
                    }
                    if (matchedParagraph is null && !string.IsNullOrEmpty(issue.HighlightText))
                    {
                        var candidates = textParagraphs
                            .Where(paragraph => GetParagraphText(paragraph).Contains(issue.HighlightText, StringComparison.Ordinal))
                            .ToList();
                        // Zero or several matches leave the paragraph unmatched, because the
                        // highlight text would not point at one place.
                        if (candidates.Count == 1)
                        {
                            matchedParagraph = candidates[0];
                        }
                    }
                    // An issue that has highlight text but no unique match gets no locator here
                    // rather than falling back to the first paragraph.
                    matchedParagraph ??= string.IsNullOrEmpty(issue.HighlightText) ? textParagraphs.FirstOrDefault() : null;

                    if (matchedParagraph is not null)
                    {
                        // -1 and 0 leave the range to the issue's own highlight; an issue without
                        // one is attached to the whole paragraph.
                        locatorService.AttachToElement(issue, matchedParagraph, -1, 0);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Compares each visible character's resolved font with settings.FontName. Only characters
    /// whose font the resolver confirms can be reported; unconfirmed ones are logged but never
    /// counted as mismatches. Adjacent mismatching characters with the same font form one range,
    /// and each range becomes one issue carrying its exact character offsets.
    /// </summary>
    private static void AuditFontName(
        IReadOnlyList<Paragraph> paragraphs,
        Styles? styles,
        EffectiveFormattingResolver themeFontResolver,
        TableRuleSettings settings,
        AuditRunResult result,
        int tableNumber,
        DocumentAuditIndex? documentIndex)
    {
        if (!settings.CheckFontName || paragraphs.Count == 0)
        {
            return;
        }

        var expected = settings.FontName;
        for (var index = 0; index < paragraphs.Count; index++)
        {
            var paragraph = paragraphs[index];
            var characters = themeFontResolver.ResolveVisibleCharacterFormatting(paragraph, documentIndex: documentIndex);
            if (characters.Count == 0)
            {
                continue;
            }

            // Every resolved character goes to the diagnostics log, matching or not, before any
            // grouping takes place.
            foreach (var character in characters)
            {
                var isMismatch = character.HasConfirmedFont &&
                                 !EffectiveFormattingResolver.FontNamesEqual(character.FontName, expected);
                RuntimeFontDiagnosticsService.LogTableFontCharacter(character, expected, isMismatch);
            }

            foreach (var range in GroupCharacterRanges(characters,
                         item => item.HasConfirmedFont && !EffectiveFormattingResolver.FontNamesEqual(item.FontName, expected),
                         item => string.IsNullOrWhiteSpace(item.RawFontName) ? item.FontName : item.RawFontName))
            {
                AddTableParagraphIssue(
                    result,
                    tableNumber,
                    index + 1,
                    $"要求表格文字为{expected}，字符“{range.Text}”当前为{range.Value}。",
                    expected,
                    range.Value,
                    paragraph,
                    range.Text);
                // The issue just added is the last one in the list, so [^1] is the issue that
                // receives this range's offsets.
                ApplyCharacterRange(result.Issues[^1], range);
            }
        }
    }

    /// <summary>
    /// Compares each visible character's resolved size in points with the size parsed from
    /// settings.FontSize. A character with no resolved size counts as a mismatch. Mismatches are
    /// grouped the same way as font names, so one paragraph can yield several issues.
    /// </summary>
    private static void AuditFontSize(
        IReadOnlyList<Paragraph> paragraphs,
        EffectiveFormattingResolver formattingResolver,
        TableRuleSettings settings,
        AuditRunResult result,
        int tableNumber,
        DocumentAuditIndex? documentIndex)
    {
        if (!settings.CheckFontSize || paragraphs.Count == 0)
        {
            return;
        }

        var expected = settings.FontSize;
        // If the rule text cannot be turned into points, one table-level issue is added and no
        // character is checked; its preview comes from the table that owns the first paragraph.
        if (!EffectiveFormattingResolver.TryGetFontSizePoints(expected, out var expectedPoints))
        {
            AddIssue(
                result,
                $"第{tableNumber}个表格",
                "表格字号规则无法识别。",
                expected,
                "无法执行字号检查",
                MakePreview(GetTableText(paragraphs[0].Ancestors<Table>().FirstOrDefault())),
                string.Empty,
                "Table",
                tableNumber,
                0,
                string.Empty);
            return;
        }

        for (var index = 0; index < paragraphs.Count; index++)
        {
            var paragraph = paragraphs[index];
            var characters = formattingResolver.ResolveVisibleCharacterFormatting(paragraph, documentIndex: documentIndex);
            if (characters.Count == 0)
            {
                continue;
            }

            foreach (var range in GroupCharacterRanges(
                characters,
                item => !item.FontSizePoints.HasValue || !NearlyEquals(item.FontSizePoints.Value, expectedPoints),
                item => EffectiveFormattingResolver.FormatFontSize(item.FontSizePoints)))
            {
                AddTableParagraphIssue(
                    result,
                    tableNumber,
                    index + 1,
                    $"要求表格文字字号为{expected}，字符“{range.Text}”当前为{range.Value}。",
                    expected,
                    range.Value,
                    paragraph,
                    range.Text);
                ApplyCharacterRange(result.Issues[^1], range);
            }
        }
    }

    /// <summary>
    /// Run-level colour check that adds at most one issue per paragraph. Each visible run's colour
    /// is resolved and the mismatching runs are collected. Actual lists their distinct formatted
    /// colours: one colour alone, or the mixed label with up to four colours. The highlight is the
    /// longest unbroken stretch of mismatching runs, not every mismatch.
    /// </summary>
    private static void AuditFontColor(
        IReadOnlyList<Paragraph> paragraphs,
        Styles? styles,
        TableRuleSettings settings,
        AuditRunResult result,
        int tableNumber,
        bool allowNearBlackTextColor)
    {
        if (!settings.CheckFontColor || paragraphs.Count == 0)
        {
            return;
        }

        var expected = settings.FontColor;
        for (var index = 0; index < paragraphs.Count; index++)
        {
            var paragraph = paragraphs[index];
            var runs = paragraph.Descendants<Run>()
                .Where(HasVisibleText)
                .ToList();
            if (runs.Count == 0)
            {
                continue;
            }

            var mismatchRuns = runs
                .Where(run => !ColorMatches(expected, ResolveFontColor(run, styles), allowNearBlackTextColor))
                .ToList();
            if (mismatchRuns.Count == 0)
            {
                continue;
            }

            var actual = BuildMixedText(
                mismatchRuns.Select(run => FormatColor(ResolveFontColor(run, styles))).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                "混合颜色");
            AddTableParagraphIssue(
                result,
                tableNumber,
                index + 1,
                $"要求表格字体颜色为{expected}，当前局部为{actual}。",
                expected,
                actual,
                paragraph,
                BuildHighlightText(runs, run => mismatchRuns.Contains(run)));
        }
    }

    /// <summary>
    /// Expected boldness comes from free text: true only when the requirement contains 加粗 but not
    /// 不加粗. So 加粗 gives true, while 不加粗, empty text or any other text gives false. Characters whose
    /// resolved bold state differs from the expectation are grouped into ranges, one issue per
    /// range.
    /// </summary>
    private static void AuditBold(
        IReadOnlyList<Paragraph> paragraphs,
        EffectiveFormattingResolver formattingResolver,
        TableRuleSettings settings,
        AuditRunResult result,
        int tableNumber,
        DocumentAuditIndex? documentIndex)
    {
        if (!settings.CheckBold || paragraphs.Count == 0)
        {
            return;
        }

        var requirement = settings.BoldRequirement;
        var expectedBold = requirement.Contains("加粗", StringComparison.OrdinalIgnoreCase) &&
                           !requirement.Contains("不加粗", StringComparison.OrdinalIgnoreCase);
        var expectedText = expectedBold ? "加粗" : "不加粗";
        for (var index = 0; index < paragraphs.Count; index++)
        {
            var paragraph = paragraphs[index];
            var characters = formattingResolver.ResolveVisibleCharacterFormatting(paragraph, documentIndex: documentIndex);
            if (characters.Count == 0)
            {
                continue;
            }

            foreach (var range in GroupCharacterRanges(
                characters,
                item => item.Bold != expectedBold,
                item => item.Bold ? "加粗" : "不加粗"))
            {
                AddTableParagraphIssue(
                    result,
                    tableNumber,
                    index + 1,
                    $"要求表格文字{expectedText}，字符“{range.Text}”当前为{range.Value}。",
                    expectedText,
                    range.Value,
                    paragraph,
                    range.Text);
                ApplyCharacterRange(result.Issues[^1], range);
            }
        }
    }

    /// <summary>
    /// Resolves each text paragraph's line spacing from its property sources and reports every
    /// paragraph whose spacing fails LineSpacingMatches. These issues carry no highlight text, so
    /// the locator pass in Audit places them by their paragraph number.
    /// </summary>
    private static void AuditLineSpacing(
        IReadOnlyList<Paragraph> paragraphs,
        Styles? styles,
        TableRuleSettings settings,
        AuditRunResult result,
        int tableNumber)
    {
        if (!settings.CheckLineSpacing || paragraphs.Count == 0)
        {
            return;
        }

        var expectedType = settings.LineSpacingType;
        var expectedValue = settings.LineSpacingValue;
        var expectedText = BuildExpectedLineSpacingText(expectedType, expectedValue);

        for (var index = 0; index < paragraphs.Count; index++)
        {
            var paragraph = paragraphs[index];
            var actual = ResolveLineSpacing(BuildParagraphPropertySources(paragraph, styles));
            if (LineSpacingMatches(expectedType, expectedValue, actual))
            {
                continue;
            }

            AddTableParagraphIssue(
                result,
                tableNumber,
                index + 1,
                $"要求表格行距为{expectedText}，当前为{actual.DisplayText}。",
                expectedText,
                actual.DisplayText,
                paragraph,
                string.Empty);
        }
    }

    /// <summary>
    /// Maps the expected setting onto the labels ResolveParagraphAlignment produces and reports
    /// each paragraph whose label differs, ignoring case. This is the only per-paragraph check that
    /// passes the locator service and a rule id, so its issues are attached to the whole paragraph
    /// at once.
    /// </summary>
    private static void AuditHorizontalAlignment(
        IReadOnlyList<Paragraph> paragraphs,
        Styles? styles,
        TableRuleSettings settings,
        AuditRunResult result,
        int tableNumber,
        IssueLocatorService? locatorService)
    {
        if (!settings.CheckHorizontalAlignment || paragraphs.Count == 0)
        {
            return;
        }

        // An unrecognised setting is kept as typed, so it matches only if it already equals one of
        // the resolved labels.
        var expected = NormalizeAlignment(settings.HorizontalAlignment);
        for (var index = 0; index < paragraphs.Count; index++)
        {
            var paragraph = paragraphs[index];
            var actual = ResolveParagraphAlignment(BuildParagraphPropertySources(paragraph, styles));
            if (string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            AddTableParagraphIssue(
                result,
                tableNumber,
                index + 1,
                $"要求表格文字段落对齐为{expected}，当前为{actual}。",
                expected,
                actual,
                paragraph,
                string.Empty,
                "TABLE_HORIZONTAL_ALIGNMENT",
                locatorService);
        }
    }

    /// <summary>
    /// Checks each cell of this table's own rows and adds one issue per mismatching cell. A cell
    /// with no text paragraph is skipped even when its alignment differs, because the issue needs a
    /// paragraph to anchor to. The location names the 1-based row and cell position, and the issue
    /// is attached to the whole first text paragraph.
    /// </summary>
    private static void AuditVerticalAlignment(
        Table table,
        TableRuleSettings settings,
        AuditRunResult result,
        int tableNumber,
        IssueLocatorService? locatorService)
    {
        if (!settings.CheckVerticalAlignment)
        {
            return;
        }

        // Any setting not recognised as centre or bottom is treated as top, the same label that a
        // cell without vAlign resolves to.
        var expected = NormalizeVerticalAlignment(settings.VerticalAlignment);
        foreach (var item in GetOwnedCellContexts(table))
        {
            var actual = ResolveCellVerticalAlignment(item.Cell);
            if (string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var anchor = item.Cell.Elements<Paragraph>().FirstOrDefault(paragraph => !string.IsNullOrWhiteSpace(GetParagraphText(paragraph)));
            if (anchor is null)
            {
                continue;
            }

            var sourceText = GetParagraphText(anchor);
            var locationLabel = $"第{tableNumber}个表格第{item.RowIndex + 1}行第{item.CellIndex + 1}列";
            // AddIssue appends exactly one issue, so the count taken before the call is that
            // issue's index.
            var beforeCount = result.Issues.Count;
            AddIssue(
                result,
                locationLabel,
                $"要求表格垂直对齐为{expected}，当前为{actual}。",
                expected,
                actual,
                MakePreview(sourceText),
                sourceText,
                "TableCell",
                tableNumber,
                item.RowIndex + 1,
                "TABLE_VERTICAL_ALIGNMENT");
            var issue = result.Issues[beforeCount];
            PopulateTableCellPosition(issue, tableNumber, item, anchor);
            locatorService?.AttachToElement(issue, anchor, 0, sourceText.Length);
        }
    }

    /// <summary>
    /// Handles both space before and space after, chosen by isBefore, measured in lines. An
    /// unparsable expected value adds one table-level issue and ends the check. A paragraph passes
    /// only when a line value was resolved and lies within tolerance of the expected one; a
    /// paragraph with no spacing set anywhere resolves to 0 lines.
    /// </summary>
    private static void AuditParagraphSpacing(
        IReadOnlyList<Paragraph> paragraphs,
        Styles? styles,
        TableRuleSettings settings,
        AuditRunResult result,
        int tableNumber,
        bool isBefore)
    {
        var enabled = isBefore ? settings.CheckSpaceBefore : settings.CheckSpaceAfter;
        if (!enabled || paragraphs.Count == 0)
        {
            return;
        }

        var expected = isBefore ? settings.SpaceBefore : settings.SpaceAfter;
        if (!TryParseNumber(expected, out var expectedValue))
        {
            AddIssue(
                result,
                $"第{tableNumber}个表格",
                isBefore ? "表格段前间距规则数值无效。" : "表格段后间距规则数值无效。",
                expected,
                "无法执行检查",
                MakePreview(GetParagraphText(paragraphs[0])),
                string.Empty,
                "Table",
                tableNumber,
                0,
                string.Empty);
            return;
        }

        // Example: an expected 0.5 is shown as 0.50 followed by the line unit.
        var expectedText = $"{expectedValue:0.00}行";
        for (var index = 0; index < paragraphs.Count; index++)
        {
            var paragraph = paragraphs[index];
            // Twip-based spacing is turned into lines against the size of the paragraph's first
            // visible run that has a size, or 12 pt if none has one.
            var referenceFontSize = ResolveReferenceFontSize(paragraph, styles);
            var actual = ResolveParagraphSpacing(BuildParagraphPropertySources(paragraph, styles), isBefore, referenceFontSize);
            if (actual.LineValue.HasValue && NearlyEquals(actual.LineValue.Value, expectedValue))
            {
                continue;
            }

            AddTableParagraphIssue(
                result,
                tableNumber,
                index + 1,
                isBefore ? $"要求表格段前间距{expectedText}，当前为{actual.DisplayText}。" : $"要求表格段后间距{expectedText}，当前为{actual.DisplayText}。",
                expectedText,
                actual.DisplayText,
                paragraph,
                string.Empty);
        }
    }

    /// <summary>
    /// Compares the table's own jc with the expected alignment and adds at most one issue per
    /// table. The anchor is the table's first text paragraph. When there is none, the issue text
    /// falls back to the table preview and no locator is attached.
    /// </summary>
    private static void AuditTableAlignment(
        Table table,
        TableRuleSettings settings,
        AuditRunResult result,
        string location,
        string sourceText,
        int tableNumber,
        IssueLocatorService? locatorService)
    {
        if (!settings.CheckTableAlignment)
        {
            return;
        }

        var expected = NormalizeTableAlignment(settings.TableAlignment);
        var actual = ResolveTableAlignment(table);
        if (string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var paragraph = GetOwnedParagraphs(table).FirstOrDefault(paragraph => !string.IsNullOrWhiteSpace(GetParagraphText(paragraph)));
        var text = paragraph is null ? sourceText : GetParagraphText(paragraph);
        var issueBeforeCount = result.Issues.Count;
        AddIssue(
            result,
            location,
            $"要求表格整体{expected}，当前为{actual}。",
            expected,
            actual,
            MakePreview(text),
            text,
            "Table",
            tableNumber,
            0,
            "TABLE_ALIGNMENT");

        var issue = result.Issues[issueBeforeCount];
        issue.TableIndex = tableNumber;
        if (paragraph is not null)
        {
            locatorService?.AttachToElement(issue, paragraph, 0, text.Length);
        }
    }

    /// <summary>
    /// Expects an indent in characters and compares it with the resolver's
    /// FirstLineIndentCharacters for each text paragraph of each owned cell. An unparsable setting
    /// adds a single issue with no table number or preview. Paragraph numbers count every paragraph
    /// in the cell, blank ones included, so they match the paragraph's position inside the cell.
    /// </summary>
    private static void AuditFirstLineIndent(
        Table table,
        EffectiveFormattingResolver formattingResolver,
        TableRuleSettings settings,
        AuditRunResult result,
        int tableNumber,
        IssueLocatorService? locatorService)
    {
        if (!settings.CheckFirstLineIndent)
        {
            return;
        }

        if (!TryParseNumber(settings.FirstLineIndent, out var expected))
        {
            AddIssue(result, $"第{tableNumber}个表格", "表格首行缩进规则数值无效。", settings.FirstLineIndent, "无法执行检查", string.Empty, string.Empty, "Table");
            return;
        }

        foreach (var cellContext in GetOwnedCellContexts(table))
        {
            var paragraphIndex = 0;
            foreach (var paragraph in cellContext.Cell.Elements<Paragraph>())
            {
                paragraphIndex++;
                var text = GetParagraphText(paragraph);
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                var actualFormatting = formattingResolver.ResolveParagraphFormatting(paragraph);
                var actual = actualFormatting.FirstLineIndentCharacters;
                // Example: expected 2 and resolved 1.97 pass; a resolved 1.9 is reported as 1.90
                // against 2.00 characters.
                if (NearlyEquals(actual, expected))
                {
                    continue;
                }

                var expectedText = $"{expected:0.00}字符";
                var actualText = $"{actual:0.00}字符";
                var issueBeforeCount = result.Issues.Count;
                AddIssue(
                    result,
                    $"第{tableNumber}个表格第{cellContext.RowIndex + 1}行第{cellContext.CellIndex + 1}列第{paragraphIndex}段",
                    $"要求表格首行缩进{expectedText}，当前为{actualText}。",
                    expectedText,
                    actualText,
                    MakePreview(text),
                    text,
                    "TableCellParagraph",
                    tableNumber,
                    paragraphIndex,
                    "TABLE_FIRST_LINE_INDENT");
                var issue = result.Issues[issueBeforeCount];
                issue.TableIndex = tableNumber;
                issue.RowIndex = cellContext.RowIndex + 1;
                issue.CellIndex = cellContext.CellIndex + 1;
                issue.ParagraphIndex = paragraphIndex;
                locatorService?.AttachToElement(issue, paragraph, 0, text.Length);
            }
        }
    }

    private static void AuditColoredShading(Table table, bool isEnabled, AuditRunResult result, string location, string sourceText)
    {
        if (!isEnabled)
        {
            return;
        }

        var cellCount = GetOwnedCells(table)
            .Count(cell => HasColoredShading(cell.TableCellProperties?.GetFirstChild<Shading>()));
        var tablePropertiesShading = HasColoredShading(table.TableProperties?.GetFirstChild<Shading>());
        var rowCount = GetOwnedRows(table)
            .Count(row => HasColoredShading(row.TableRowProperties?.GetFirstChild<Shading>()));
        if (cellCount == 0 && rowCount == 0 && !tablePropertiesShading)
        {
            return;
        }

        var actual = cellCount > 0 ? $"{cellCount}个单元格存在彩色底纹" :
            rowCount > 0 ? $"{rowCount}行存在彩色底纹" : "表格存在彩色底纹";
        AddIssue(result, location, $"要求无彩色底纹，当前{actual}。", "无彩色底纹", actual, sourceText);
    }

    /// <summary>
    /// Uses EffectiveTableShadingResolver to find visible shading at three levels for each cell it
    /// returns: the cell itself, each direct paragraph of the cell, and each run with visible text
    /// in those paragraphs. Every hit is a separate issue, so a shaded run inside a shaded cell
    /// yields two issues. tableParagraphs holds all owned paragraphs, blank ones included, and
    /// serves only to number the paragraph in each issue.
    /// </summary>
    private static void AuditEffectiveTableShading(
        MainDocumentPart mainPart,
        Table table,
        bool isEnabled,
        AuditRunResult result,
        int tableNumber,
        DocumentAuditIndex? documentIndex)
    {
        if (!isEnabled)
        {
            return;
        }

        var resolver = new EffectiveTableShadingResolver(mainPart);
        var tableParagraphs = GetOwnedParagraphs(table).ToList();
        foreach (var cell in resolver.Resolve(table))
        {
            // Cell-level issues anchor to the cell's first text paragraph, or to its first
            // paragraph when the cell has no text.
            var anchorParagraph = cell.Cell.Elements<Paragraph>().FirstOrDefault(paragraph => !string.IsNullOrWhiteSpace(GetParagraphText(paragraph)))
                ?? cell.Cell.Elements<Paragraph>().FirstOrDefault();
            if (cell.Value.HasVisibleShading)
            {
                AddTableShadingIssue(result, tableNumber, cell.RowIndex, cell.CellIndex, anchorParagraph!, tableParagraphs, documentIndex, cell.Value, "单元格底纹");
            }

            foreach (var paragraph in cell.Cell.Elements<Paragraph>())
            {
                var paragraphShading = resolver.ResolveParagraphShading(paragraph);
                if (paragraphShading.HasVisibleShading)
                {
                    AddTableShadingIssue(
                        result,
                        tableNumber,
                        cell.RowIndex,
                        cell.CellIndex,
                        paragraph,
                        tableParagraphs,
                        documentIndex,
                        paragraphShading,
                        "表格内段落底纹");
                }

                foreach (var run in paragraph.Descendants<Run>())
                {
                    var runShading = resolver.ResolveRunShading(run);
                    // Runs without visible text are ignored here, while cell and paragraph shading
                    // is reported whatever text they hold.
                    if (runShading.HasVisibleShading && EffectiveFormattingResolver.HasVisibleText(run))
                    {
                        AddTableShadingIssue(
                            result,
                            tableNumber,
                            cell.RowIndex,
                            cell.CellIndex,
                            paragraph,
                            tableParagraphs,
                            documentIndex,
                            runShading,
                            "表格内文字底纹",
                            GetRunText(run));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds the shading issue directly instead of through AddIssue, because it also sets
    /// IssueCode, AnchorText and highlight offsets. The shading-kind label is appended to
    /// IssueCode, which tells cell, paragraph and run shading apart. A locator with exact
    /// confidence is created only when documentIndex knows the paragraph; otherwise the issue is
    /// left to the locator pass in Audit.
    /// </summary>
    private static void AddTableShadingIssue(
        AuditRunResult result,
        int tableNumber,
        int rowIndex,
        int cellIndex,
        Paragraph paragraph,
        IReadOnlyList<Paragraph> tableParagraphs,
        DocumentAuditIndex? documentIndex,
        EffectiveShadingValue shading,
        string shadingKind,
        string? preferredAnchor = null)
    {
        var indexNode = paragraph is null ? null : documentIndex?.FindParagraph(paragraph);
        var paragraphText = paragraph is null ? string.Empty : GetParagraphText(paragraph);
        // A given run text becomes the anchor and highlight; without one the whole paragraph text
        // is the anchor.
        var anchor = string.IsNullOrWhiteSpace(preferredAnchor) ? paragraphText : preferredAnchor;
        var highlightStart = 0;
        var highlightLength = Math.Min(Math.Max(1, anchor.Length), 1);
        // The start is the first ordinal occurrence of the run text in the paragraph, clamped to 0
        // when it is not found. A run whose text also appears earlier in the paragraph is
        // therefore placed at the earlier copy.
        if (!string.IsNullOrWhiteSpace(preferredAnchor) && paragraph is not null)
        {
            highlightStart = Math.Max(0, paragraphText.IndexOf(preferredAnchor, StringComparison.Ordinal));
            highlightLength = preferredAnchor.Length;
        }

        // Actual shows the resolved RGB with a leading #; without an RGB it says whether the
        // shading is a pattern or a visible colour of unknown value.
        var actual = string.IsNullOrWhiteSpace(shading.Rgb)
            ? shading.IsPattern ? "图案底纹" : "未知可见颜色"
            : "#" + shading.Rgb;
        // 1-based position of the paragraph among all owned paragraphs, found by reference, or 0
        // when it is not among them.
        var paragraphIndex = paragraph is null
            ? 0
            : tableParagraphs.Select((candidate, index) => new { candidate, index })
                .Where(item => ReferenceEquals(item.candidate, paragraph))
                .Select(item => item.index + 1)
                .DefaultIfEmpty(0)
                .First();
        // The document index's table path is preferred; otherwise a table/row/column path is built
        // from 1-based numbers.
        var tablePath = indexNode?.TablePath ?? $"表格{tableNumber}/行{rowIndex + 1}/列{cellIndex + 1}";
        var issue = new AuditIssue
        {
            RuleId = "TABLE.SHADING.DISALLOWED",
            IssueCode = "TABLE.SHADING.DISALLOWED_" + shadingKind,
            Severity = AuditIssueSeverity.Format,
            Category = "表格格式",
            Location = $"第{tableNumber}个表格第{rowIndex + 1}行第{cellIndex + 1}列（{tablePath}）",
            Message = $"要求表格无底纹，实际为{actual}。来源：{shading.Source}；原始：{shading.RawColor}；解析 RGB：{shading.Rgb}。",
            Expected = "表格无底纹",
            Actual = actual,
            SourceText = MakePreview(anchor),
            AnchorText = anchor,
            HighlightText = anchor,
            HighlightStart = highlightStart,
            HighlightLength = highlightLength,
            TargetType = "TableCellParagraph",
            TargetIndex = tableNumber,
            TargetSubIndex = paragraphIndex
        };
        if (indexNode is not null && documentIndex is not null)
        {
            issue.Locator = documentIndex.CreateLocator(
                indexNode,
                highlightStart,
                highlightLength,
                issue.RuleId,
                issue.IssueCode,
                LocationConfidence.Exact);
        }
        result.Issues.Add(issue);
    }

    /// <summary>
    /// Concatenates the run's text nodes without trimming, unlike GetParagraphText.
    /// </summary>
    private static string GetRunText(Run run)
    {
        return string.Concat(run.Descendants<DocumentFormat.OpenXml.Wordprocessing.Text>().Select(text => text.Text));
    }

    /// <summary>
    /// Table-wide check for non-black text that adds at most one issue per table. It does nothing
    /// when CheckFontColor is on, since AuditFontColor already reports these runs against an
    /// explicit colour. Colours judged black, using the near-black allowance, are dropped; the rest
    /// are formatted, deduplicated and listed up to four.
    /// </summary>
    private static void AuditColoredText(
        IReadOnlyCollection<Run> textRuns,
        Styles? styles,
        TableRuleSettings settings,
        bool isEnabled,
        AuditRunResult result,
        string location,
        string sourceText,
        bool allowNearBlackTextColor)
    {
        var hasColorRule = settings.CheckFontColor;
        if (!isEnabled || hasColorRule || textRuns.Count == 0)
        {
            return;
        }

        var colors = textRuns
            .Select(run => ResolveFontColor(run, styles))
            .Where(color => !IsBlackColor(color, allowNearBlackTextColor))
            .Select(FormatColor)
            .Distinct()
            .ToList();
        if (colors.Count == 0)
        {
            return;
        }

        var actual = BuildMixedText(colors, "多种彩色文字");
        AddIssue(result, location, $"要求无彩色文字，当前存在{actual}。", "黑色文字", actual, sourceText);
    }

    /// <summary>
    /// Counts the table's direct TableRow children that lack an effective cantSplit and reports the
    /// count in a single issue; a table whose rows all have it adds nothing.
    /// </summary>
    private static void AuditRowBreakAcrossPages(Table table, TableRuleSettings settings, AuditRunResult result, string location, string sourceText)
    {
        if (!settings.DisallowRowBreakAcrossPages)
        {
            return;
        }

        var count = table.Elements<TableRow>().ToList()
            .Count(row => !HasCantSplit(row));
        if (count == 0)
        {
            return;
        }

        var actual = $"{count}行允许跨页断开";
        AddIssue(result, location, $"要求表格行不跨页断开，当前有{actual}。", "表格行不跨页断开", actual, sourceText);
    }

    /// <summary>
    /// Prefers the resolver registered for these styles. Without one, it walks the run's property
    /// sources in priority order and reads the first sz, or szCs when sz is absent, as half-points;
    /// for example, sz 21 gives 10.5 pt. A value that fails to parse moves on to the next source,
    /// and null means no source set a size.
    /// </summary>
    private static double? ResolveFontSizePoints(Run run, Styles? styles)
    {
        var paragraph = run.Ancestors<Paragraph>().FirstOrDefault();
        var resolver = EffectiveFormattingResolver.FindForStyles(styles);
        if (resolver is not null)
        {
            return resolver.ResolveRunFormatting(run, paragraph).FontSizePoints;
        }
        var sources = BuildRunPropertySources(run, paragraph, styles);

        foreach (var source in sources)
        {
            var value = source.GetFirstChild<FontSize>()?.Val?.Value ??
                        source.GetFirstChild<FontSizeComplexScript>()?.Val?.Value;
            if (double.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var halfPoints))
            {
                return halfPoints / 2;
            }
        }

        return null;
    }

    /// <summary>
    /// Uses the same resolver-first pattern as the size lookup. The fallback returns the first
    /// non-blank w:color value, trimmed and upper-cased, or AUTO when no source sets one.
    /// </summary>
    private static string ResolveFontColor(Run run, Styles? styles)
    {
        var paragraph = run.Ancestors<Paragraph>().FirstOrDefault();
        var resolver = EffectiveFormattingResolver.FindForStyles(styles);
        if (resolver is not null)
        {
            return resolver.ResolveRunFormatting(run, paragraph).Color.FinalRgb;
        }
        var sources = BuildRunPropertySources(run, paragraph, styles);

        foreach (var source in sources)
        {
            var color = source.GetFirstChild<Color>()?.Val?.Value;
            if (!string.IsNullOrWhiteSpace(color))
            {
                return color.Trim().ToUpperInvariant();
            }
        }

        return "AUTO";
    }

    private static bool ResolveBold(Run run, Styles? styles)
    {
        var paragraph = run.Ancestors<Paragraph>().FirstOrDefault();
        var resolver = EffectiveFormattingResolver.FindForStyles(styles);
        if (resolver is not null)
        {
            return resolver.ResolveRunFormatting(run, paragraph).Bold;
        }
        var sources = BuildRunPropertySources(run, paragraph, styles);

        foreach (var source in sources)
        {
            var bold = source.GetFirstChild<Bold>();
            if (bold is not null)
            {
                return bold.Val?.Value ?? true;
            }
        }

        return false;
    }

    /// <summary>
    /// Kind is Exact, AtLeast or Auto; Value is in points for the first two and is a multiple of
    /// single spacing for Auto.
    /// </summary>
    private sealed class LineSpacingInfo
    {
        public double? Value { get; init; }
        public string Kind { get; init; } = string.Empty;
        public string DisplayText { get; init; } = string.Empty;
    }

    /// <summary>
    /// Paragraph spacing expressed in lines; every return path of ResolveParagraphSpacing sets
    /// LineValue.
    /// </summary>
    private sealed class ParagraphSpacingInfo
    {
        public double? LineValue { get; init; }
        public string DisplayText { get; init; } = string.Empty;
    }

    private static LineSpacingInfo ResolveLineSpacing(IEnumerable<OpenXmlElement?> sources)
    {
        foreach (var source in sources)
        {
            var spacing = source.GetFirstChild<SpacingBetweenLines>();
            if (spacing?.Line is null || !double.TryParse(spacing.Line.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var rawLine))
            {
                continue;
            }

            // The comparisons below ignore case, so both the raw attribute spellings and the typed
            // value names match.
            var rule = spacing.GetAttributes().FirstOrDefault(attribute => attribute.LocalName == "lineRule" && attribute.NamespaceUri == "http://schemas.openxmlformats.org/wordprocessingml/2006/main").Value
                        ?? string.Empty;
            if (string.IsNullOrWhiteSpace(rule))
            {
                rule = spacing.LineRule?.Value.ToString() ?? "Auto";
            }

            var points = rawLine / 20.0;
            if (string.Equals(rule, "Exact", StringComparison.OrdinalIgnoreCase))
            {
                return new LineSpacingInfo { Kind = "Exact", Value = points, DisplayText = $"固定值{points:0.00}磅" };
            }
            if (string.Equals(rule, "AtLeast", StringComparison.OrdinalIgnoreCase))
            {
                return new LineSpacingInfo { Kind = "AtLeast", Value = points, DisplayText = $"最小值{points:0.00}磅" };
            }

            var multiple = rawLine / 240.0;
            return new LineSpacingInfo
            {
                Kind = "Auto",
                Value = multiple,
                DisplayText = FormatMultipleLineSpacing(multiple)
            };
        }

        return new LineSpacingInfo { Kind = "Auto", Value = 1, DisplayText = "单倍行距" };
    }

    /// <summary>
    /// Finds the jc child by local name in any namespace and returns the label for the first source
    /// with a non-blank val. With no jc anywhere, the paragraph counts as left aligned.
    /// </summary>
    private static string ResolveParagraphAlignment(IEnumerable<OpenXmlElement?> sources)
    {
        foreach (var source in sources)
        {
            var jc = source?.ChildElements.FirstOrDefault(element => string.Equals(element.LocalName, "jc", StringComparison.OrdinalIgnoreCase));
            var val = jc?.GetAttributes().FirstOrDefault(attribute => string.Equals(attribute.LocalName, "val", StringComparison.OrdinalIgnoreCase)).Value ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(val))
            {
                return NormalizeResolvedAlignment(val);
            }
        }

        return "左对齐";
    }

    /// <summary>
    /// Left, start and any unknown value map to left; end maps to right, and both distribute forms
    /// map to distributed.
    /// </summary>
    private static string NormalizeResolvedAlignment(string value)
    {
        return value.Trim().ToLowerInvariant() switch
        {
            "center" => "居中对齐",
            "right" or "end" => "右对齐",
            "both" => "两端对齐",
            "distribute" or "thaidistribute" => "分散对齐",
            "start" or "left" => "左对齐",
            _ => "左对齐"
        };
    }

    /// <summary>
    /// Reads only the cell's own vAlign, the raw attribute first and then the typed value. No
    /// value, or anything other than center or bottom, counts as top aligned.
    /// </summary>
    private static string ResolveCellVerticalAlignment(TableCell cell)
    {
        var value = cell.TableCellProperties?.GetFirstChild<TableCellVerticalAlignment>()?.GetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main").Value
                    ?? cell.TableCellProperties?.GetFirstChild<TableCellVerticalAlignment>()?.Val?.Value.ToString()
                    ?? string.Empty;
        if (string.IsNullOrWhiteSpace(value))
        {
            return "顶部对齐";
        }

        return value.ToLowerInvariant() switch
        {
            "center" => "垂直居中",
            "bottom" => "底部对齐",
            _ => "顶部对齐"
        };
    }

    /// <summary>
    /// Makes two passes over the same sources. The first takes the first beforeLines or afterLines
    /// value, in hundredths of a line, so 50 gives 0.50 lines. Only if no source has one does the
    /// second take before or after in twips, convert it to points and divide by the reference font
    /// size: 240 twips is 12 pt, which at a 12 pt reference is 1.00 line. A non-positive reference
    /// gives 0, and no value at all gives 0 lines.
    /// </summary>
    private static ParagraphSpacingInfo ResolveParagraphSpacing(IEnumerable<OpenXmlElement?> sources, bool isBefore, double referenceFontSize)
    {
        // Materialised because the sources are enumerated twice.
        var materialized = sources.ToList();

        foreach (var source in materialized)
        {
            var spacing = source.GetFirstChild<SpacingBetweenLines>();
            var linesValue = isBefore ? spacing?.BeforeLines?.Value : spacing?.AfterLines?.Value;
            if (!linesValue.HasValue)
            {
                continue;
            }

            var lines = linesValue.Value / 100.0;
            return new ParagraphSpacingInfo { LineValue = lines, DisplayText = $"{lines:0.00}行" };
        }

        foreach (var source in materialized)
        {
            var spacing = source.GetFirstChild<SpacingBetweenLines>();
            var twips = isBefore ? spacing?.Before?.Value : spacing?.After?.Value;
            if (!double.TryParse(twips, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsedTwips))
            {
                continue;
            }

            var points = parsedTwips / 20.0;
            var lines = referenceFontSize <= 0 ? 0 : points / referenceFontSize;
            return new ParagraphSpacingInfo { LineValue = lines, DisplayText = $"{lines:0.00}行" };
        }

        return new ParagraphSpacingInfo { LineValue = 0, DisplayText = "0.00行" };
    }

    /// <summary>
    /// Only the earliest visible run with a resolvable size counts, so a paragraph of mixed sizes
    /// is judged by its first one; 12 pt is used when none resolves.
    /// </summary>
    private static double ResolveReferenceFontSize(Paragraph paragraph, Styles? styles)
    {
        return paragraph.Descendants<Run>()
            .Where(HasVisibleText)
            .Select(run => ResolveFontSizePoints(run, styles))
            .FirstOrDefault(value => value.HasValue)
            .GetValueOrDefault(12);
    }

    /// <summary>
    /// Reads the table's own jc, first as the raw main-namespace attribute and then as the typed
    /// justification. Only center and right or end are told apart; empty or any other value counts
    /// as left.
    /// </summary>
    private static string ResolveTableAlignment(Table table)
    {
        var value = table.TableProperties?.ChildElements
            .FirstOrDefault(element => element.LocalName.Equals("jc", StringComparison.OrdinalIgnoreCase) &&
                                       element.NamespaceUri.Equals("http://schemas.openxmlformats.org/wordprocessingml/2006/main", StringComparison.OrdinalIgnoreCase))
            ?.GetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main").Value
                    ?? table.TableProperties?.GetFirstChild<TableJustification>()?.Val?.Value.ToString()
                    ?? string.Empty;
        if (string.IsNullOrWhiteSpace(value))
        {
            return "左对齐";
        }

        return value.ToLowerInvariant() switch
        {
            "center" => "居中对齐",
            "right" or "end" => "右对齐",
            _ => "左对齐"
        };
    }

    /// <summary>
    /// Priority order for run properties on the fallback path: the run's own properties, its
    /// character style chain, the paragraph's style chain (explicit or the default paragraph
    /// style), then the document run defaults. Callers take the first source that sets a value, so
    /// this order decides precedence. When a resolver is registered for the styles, its source list
    /// is returned instead.
    /// </summary>
    private static List<OpenXmlElement?> BuildRunPropertySources(Run run, Paragraph? paragraph, Styles? styles)
    {
        var resolver = EffectiveFormattingResolver.FindForStyles(styles);
        if (resolver is not null)
        {
            return resolver.GetRunPropertySources(run, paragraph).Select(source => (OpenXmlElement?)source).ToList();
        }

        var sources = new List<OpenXmlElement?>();
        if (run.RunProperties is not null)
        {
            sources.Add(run.RunProperties);
        }

        var runStyleId = run.RunProperties?.RunStyle?.Val?.Value;
        AddRunStyleSources(sources, styles, runStyleId);

        var paragraphStyleId = GetParagraphStyleId(paragraph, styles);
        AddRunStyleSources(sources, styles, paragraphStyleId);

        var runDefaults = styles?.DocDefaults?.RunPropertiesDefault?.RunPropertiesBaseStyle;
        if (runDefaults is not null)
        {
            sources.Add(runDefaults);
        }

        return sources;
    }

    private static void AddRunStyleSources(List<OpenXmlElement?> sources, Styles? styles, string? styleId)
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
    /// Same precedence for paragraph properties: direct properties, then the paragraph style chain
    /// from the nearest style to its base, then the document paragraph defaults.
    /// </summary>
    private static List<OpenXmlElement?> BuildParagraphPropertySources(Paragraph paragraph, Styles? styles)
    {
        var resolver = EffectiveFormattingResolver.FindForStyles(styles);
        if (resolver is not null)
        {
            return resolver.GetParagraphPropertySources(paragraph).Select(source => (OpenXmlElement?)source).ToList();
        }

        var sources = new List<OpenXmlElement?>();
        if (paragraph.ParagraphProperties is not null)
        {
            sources.Add(paragraph.ParagraphProperties);
        }

        var styleId = GetParagraphStyleId(paragraph, styles);
        foreach (var style in GetStyleChain(styles, styleId))
        {
            if (style.StyleParagraphProperties is not null)
            {
                sources.Add(style.StyleParagraphProperties);
            }
        }

        var docDefaults = styles?.DocDefaults?.ParagraphPropertiesDefault?.ParagraphPropertiesBaseStyle;
        if (docDefaults is not null)
        {
            sources.Add(docDefaults);
        }

        return sources;
    }

    /// <summary>
    /// When the paragraph names no style, falls back to the style flagged as the default paragraph
    /// style; null when neither exists.
    /// </summary>
    private static string? GetParagraphStyleId(Paragraph? paragraph, Styles? styles)
    {
        var directStyleId = paragraph?.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
        if (!string.IsNullOrWhiteSpace(directStyleId))
        {
            return directStyleId;
        }

        return styles?.Elements<Style>()
            .FirstOrDefault(style => style.Type?.Value == StyleValues.Paragraph && (style.Default?.Value ?? false))
            ?.StyleId?.Value;
    }

    /// <summary>
    /// Yields the style and then each basedOn ancestor, matching ids while ignoring case. The
    /// visited set ends the walk on a cycle such as A based on B based on A, and an id with no
    /// matching style ends it too.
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

    private static bool HasColoredShading(Shading? shading)
    {
        if (shading is null)
        {
            return false;
        }

        var fill = shading.Fill?.Value?.Trim().TrimStart('#').ToUpperInvariant() ?? string.Empty;
        return !string.IsNullOrWhiteSpace(fill) &&
               fill is not ("AUTO" or "FFFFFF" or "NONE" or "NIL");
    }

    /// <summary>
    /// A cantSplit element counts as on unless its val is 0, false or off; with no val attribute
    /// the value is empty, which counts as on.
    /// </summary>
    private static bool HasCantSplit(TableRow row)
    {
        var cantSplit = row.TableRowProperties?.GetFirstChild<CantSplit>();
        if (cantSplit is null)
        {
            return false;
        }

        var value = cantSplit.GetAttributes().FirstOrDefault(attribute => attribute.LocalName == "val" && attribute.NamespaceUri == "http://schemas.openxmlformats.org/wordprocessingml/2006/main").Value ?? string.Empty;
        return value is not ("0" or "false" or "off");
    }

    /// <summary>
    /// Only the short centre setting is rewritten to the full label; the other known labels and any
    /// unknown text pass through as typed.
    /// </summary>
    private static string NormalizeAlignment(string? alignment)
    {
        var value = alignment?.Trim() ?? string.Empty;
        return value switch
        {
            "居中" => "居中对齐",
            "左对齐" => "左对齐",
            "右对齐" => "右对齐",
            "两端对齐" => "两端对齐",
            "分散对齐" => "分散对齐",
            _ => value
        };
    }

    /// <summary>
    /// Accepts several spellings for centre and bottom; everything else, empty text included,
    /// becomes top.
    /// </summary>
    private static string NormalizeVerticalAlignment(string? alignment)
    {
        var value = alignment?.Trim() ?? string.Empty;
        return value switch
        {
            "居中" or "垂直居中" => "垂直居中",
            "底端" or "底部" or "垂直底端" or "底端对齐" or "底部对齐" => "底部对齐",
            _ => "顶部对齐"
        };
    }

    /// <summary>
    /// Table alignment settings use the same mapping as paragraph alignment.
    /// </summary>
    private static string NormalizeTableAlignment(string? alignment)
    {
        return NormalizeAlignment(alignment);
    }

    /// <summary>
    /// Accepts a comma as decimal separator by turning it into a dot before an invariant parse, so
    /// 0,5 reads as 0.5. Null or blank text fails and leaves value at 0.
    /// </summary>
    private static bool TryParseNumber(string? valueText, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(valueText))
        {
            return false;
        }

        return double.TryParse(valueText.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }

    private static bool NearlyEquals(double left, double right) => Math.Abs(left - right) <= NumberTolerance;

    private static bool HasVisibleText(Run run)
    {
        return EffectiveFormattingResolver.HasVisibleText(run);
    }

    /// <summary>
    /// Concatenates every text node under the paragraph, nested ones included, and trims the
    /// result. All blank checks and highlight searches in this class use this trimmed text.
    /// </summary>
    private static string GetParagraphText(Paragraph paragraph)
    {
        return string.Concat(paragraph.Descendants<DocumentFormat.OpenXml.Wordprocessing.Text>().Select(text => text.Text)).Trim();
    }

    /// <summary>
    /// Joins the non-blank texts of the table's own paragraphs with single spaces; a null table
    /// gives an empty string.
    /// </summary>
    private static string GetTableText(Table? table)
    {
        if (table is null)
        {
            return string.Empty;
        }

        return string.Join(" ", GetOwnedParagraphs(table).Select(GetParagraphText).Where(text => !string.IsNullOrWhiteSpace(text)));
    }

    /// <summary>
    /// Keeps a paragraph only when its nearest Table ancestor is this table, so text inside a
    /// nested table belongs to the nested table alone.
    /// </summary>
    private static IEnumerable<Paragraph> GetOwnedParagraphs(Table table)
    {
        return table.Descendants<Paragraph>()
            .Where(paragraph => paragraph.Ancestors<Table>().FirstOrDefault() == table);
    }

    private static IEnumerable<TableCell> GetOwnedCells(Table table)
    {
        return table.Descendants<TableCell>()
            .Where(cell => cell.Ancestors<Table>().FirstOrDefault() == table);
    }

    /// <summary>
    /// Zero-based row numbers count the table's own rows in document order. Cell numbers count cell
    /// elements within the row, so a cell spanning several grid columns still advances the count by
    /// one.
    /// </summary>
    private static IEnumerable<TableCellContext> GetOwnedCellContexts(Table table)
    {
        var rowIndex = 0;
        foreach (var row in GetOwnedRows(table))
        {
            var cellIndex = 0;
            foreach (var cell in row.Elements<TableCell>())
            {
                yield return new TableCellContext(rowIndex, cellIndex, cell);
                cellIndex++;
            }

            rowIndex++;
        }
    }

    private sealed record TableCellContext(int RowIndex, int CellIndex, TableCell Cell);

    /// <summary>
    /// Applies the same nearest-ancestor rule as GetOwnedParagraphs, but to rows.
    /// </summary>
    private static IEnumerable<TableRow> GetOwnedRows(Table table)
    {
        return table.Descendants<TableRow>()
            .Where(row => row.Ancestors<Table>().FirstOrDefault() == table);
    }

    /// <summary>
    /// Line breaks become spaces, and text over 60 characters is cut to its first 60 plus an
    /// ellipsis; 60 characters or fewer are kept whole.
    /// </summary>
    private static string MakePreview(string text)
    {
        var normalized = text.Replace("\r", " ").Replace("\n", " ").Trim();
        return normalized.Length <= 60 ? normalized : normalized[..60] + "…";
    }

    /// <summary>
    /// No values gives the not-set label and one value is returned as it is. Two or more give the
    /// mixed label followed by at most the first four values.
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

    private static bool ColorMatches(string? expectedColor, string? actualColor, bool allowNearBlack = false)
    {
        return EffectiveColorComparer.MatchesExpected(expectedColor, actualColor, allowNearBlack);
    }

    /// <summary>
    /// Tests for black by reusing the expected-colour matcher with the black label as the expected
    /// colour.
    /// </summary>
    private static bool IsBlackColor(string colorCode, bool allowNearBlack = false)
    {
        return EffectiveColorComparer.MatchesExpected("黑色", colorCode, allowNearBlack);
    }

    /// <summary>
    /// Names AUTO and a few common hex codes. Any other code is shown upper-cased with a leading #;
    /// for example, 1f4e79 becomes #1F4E79.
    /// </summary>
    private static string FormatColor(string colorCode)
    {
        var normalized = colorCode.Trim().TrimStart('#').ToUpperInvariant();
        return normalized switch
        {
            "AUTO" => "自动",
            "000000" => "黑色",
            "FF0000" => "红色",
            "0000FF" => "蓝色",
            "808080" or "7F7F7F" => "灰色",
            _ => "#" + normalized
        };
    }

    /// <summary>
    /// A type containing the fixed keyword needs Exact spacing whose points match the parsed
    /// expected value. Any other type needs Auto spacing equal to a multiple taken from the type
    /// text: 1.5 when it contains 1.5, 2 when it contains 2倍 or 2.0, otherwise 1. AtLeast spacing
    /// never matches, and the value text plays no part for multiples.
    /// </summary>
    private static bool LineSpacingMatches(string? expectedType, string? expectedValue, LineSpacingInfo actual)
    {
        var type = expectedType?.Trim() ?? string.Empty;
        if (type.Contains("固定", StringComparison.OrdinalIgnoreCase))
        {
            return actual.Kind == "Exact" &&
                   actual.Value.HasValue &&
                   TryParseNumber(expectedValue, out var exact) &&
                   NearlyEquals(actual.Value.Value, exact);
        }

        if (actual.Kind != "Auto" || !actual.Value.HasValue)
        {
            return false;
        }

        var expectedMultiple = type.Contains("1.5") ? 1.5 :
            type.Contains("2倍") || type.Contains("2.0") ? 2.0 : 1.0;
        return NearlyEquals(actual.Value.Value, expectedMultiple);
    }

    /// <summary>
    /// Non-fixed types are shown as typed. Fixed ones add the parsed points, so 18 shows as 18.00
    /// pt, or they show just the fixed label when the value does not parse.
    /// </summary>
    private static string BuildExpectedLineSpacingText(string? lineSpacingType, string? lineSpacingValue)
    {
        var type = lineSpacingType?.Trim() ?? string.Empty;
        if (!type.Contains("固定", StringComparison.OrdinalIgnoreCase))
        {
            return type;
        }

        return TryParseNumber(lineSpacingValue, out var value)
            ? $"固定值{value:0.00}磅"
            : "固定值";
    }

    /// <summary>
    /// Snaps multiples within tolerance to the single, 1.5 and double labels; other multiples print
    /// with up to two decimals, so 1.25 stays 1.25.
    /// </summary>
    private static string FormatMultipleLineSpacing(double multiple)
    {
        if (NearlyEquals(multiple, 1.0))
        {
            return "单倍行距";
        }
        if (NearlyEquals(multiple, 1.5))
        {
            return "1.5倍行距";
        }
        if (NearlyEquals(multiple, 2.0))
        {
            return "2倍行距";
        }
        return $"{multiple:0.##}倍行距";
    }

    /// <summary>
    /// Adds a paragraph-level issue labelled with the table and its text-paragraph number, then
    /// fills in the table, row, cell and in-cell paragraph positions. The whole paragraph is
    /// attached only when a locator service is passed; otherwise the final pass in Audit places the
    /// issue.
    /// </summary>
    private static void AddTableParagraphIssue(
        AuditRunResult result,
        int tableNumber,
        int paragraphNumber,
        string message,
        string expected,
        string actual,
        Paragraph paragraph,
        string highlightText,
        string ruleId = "",
        IssueLocatorService? locatorService = null)
    {
        var beforeCount = result.Issues.Count;
        AddIssue(
            result,
            $"第{tableNumber}个表格第{paragraphNumber}段",
            message,
            expected,
            actual,
            MakePreview(GetParagraphText(paragraph)),
            highlightText,
            "TableParagraph",
            tableNumber,
            paragraphNumber,
            ruleId);

        var issue = result.Issues[beforeCount];
        PopulateTableParagraphPosition(issue, tableNumber, paragraph);
        if (locatorService is not null)
        {
            var paragraphText = GetParagraphText(paragraph);
            locatorService.AttachToElement(
                issue,
                paragraph,
                0,
                paragraphText.Length);
        }
    }

    /// <summary>
    /// Looks up the cell holding the paragraph among its table's cell contexts to fill 1-based row
    /// and cell numbers, or 0 when the paragraph is not in a cell. The paragraph number is the
    /// count of the cell's direct paragraphs before it, plus one.
    /// </summary>
    private static void PopulateTableParagraphPosition(AuditIssue issue, int tableNumber, Paragraph paragraph)
    {
        var ownerCell = paragraph.Ancestors<TableCell>().FirstOrDefault();
        var ownerTable = paragraph.Ancestors<Table>().FirstOrDefault();
        var cellContext = ownerTable is not null && ownerCell is not null
            ? GetOwnedCellContexts(ownerTable).FirstOrDefault(item => ReferenceEquals(item.Cell, ownerCell))
            : null;
        issue.TableIndex = tableNumber;
        issue.RowIndex = cellContext?.RowIndex + 1 ?? 0;
        issue.CellIndex = cellContext?.CellIndex + 1 ?? 0;
        issue.ParagraphIndex = ownerCell is null ? 0 : ownerCell.Elements<Paragraph>().TakeWhile(item => !ReferenceEquals(item, paragraph)).Count() + 1;
    }

    /// <summary>
    /// Fills the same positions from a cell context that is already known; the paragraph number is
    /// the anchor's 1-based place among the cell's direct paragraphs.
    /// </summary>
    private static void PopulateTableCellPosition(
        AuditIssue issue,
        int tableNumber,
        TableCellContext cell,
        Paragraph anchor)
    {
        issue.TableIndex = tableNumber;
        issue.RowIndex = cell.RowIndex + 1;
        issue.CellIndex = cell.CellIndex + 1;
        issue.ParagraphIndex = cell.Cell.Elements<Paragraph>().TakeWhile(item => !ReferenceEquals(item, anchor)).Count() + 1;
    }

    private static string BuildFontSizeHighlightText(
        IEnumerable<FormattingRangeInfo<double?>> ranges,
        double expectedPoints)
    {
        var current = new StringBuilder();
        var longest = string.Empty;
        foreach (var range in ranges.OrderBy(range => range.Start))
        {
            if (!range.Value.HasValue || !NearlyEquals(range.Value.Value, expectedPoints))
            {
                current.Append(range.Text);
                continue;
            }

            if (current.Length > longest.Length)
            {
                longest = current.ToString();
            }
            current.Clear();
        }

        if (current.Length > longest.Length)
        {
            longest = current.ToString();
        }

        return longest.Trim();
    }

    /// <summary>
    /// Scans the runs in order and returns the longest unbroken stretch of mismatching run text,
    /// trimmed. Runs with no text neither extend nor break a stretch. Example: runs red A, black B,
    /// red C and red D give CD.
    /// </summary>
    private static string BuildHighlightText(IEnumerable<Run> runs, Func<Run, bool> isMismatch)
    {
        var current = new StringBuilder();
        var longest = string.Empty;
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

            if (current.Length > longest.Length)
            {
                longest = current.ToString();
            }
            current.Clear();
        }

        if (current.Length > longest.Length)
        {
            longest = current.ToString();
        }

        return longest.Trim();
    }

    /// <summary>
    /// Text and offsets of a stretch of characters that share one mismatching value; Start and
    /// Length come from the resolved characters' positions.
    /// </summary>
    private sealed record CharacterFormattingRange(
        string Text,
        int Start,
        int Length,
        string Value);

    /// <summary>
    /// Lazily merges consecutive mismatching characters into ranges. A character extends the
    /// current range only when it starts exactly where the range ends and has the same value,
    /// ignoring case; a matching character, a gap or a different value closes the range. Example:
    /// characters 0 and 1 valued X, character 2 valued Y, character 3 matching and character 4
    /// valued X give ranges 0–1 X, 2 Y and 4 X.
    /// </summary>
    private static IEnumerable<CharacterFormattingRange> GroupCharacterRanges(
        IEnumerable<ResolvedVisibleCharacterFormatting> characters,
        Func<ResolvedVisibleCharacterFormatting, bool> isMismatch,
        Func<ResolvedVisibleCharacterFormatting, string> valueSelector)
    {
        CharacterFormattingRange? current = null;
        foreach (var character in characters)
        {
            if (!isMismatch(character))
            {
                if (current is not null) yield return current;
                current = null;
                continue;
            }

            var value = valueSelector(character);
            if (current is not null &&
                current.Start + current.Length == character.CharacterStart &&
                string.Equals(current.Value, value, StringComparison.OrdinalIgnoreCase))
            {
                current = current with
                {
                    Text = current.Text + character.Character,
                    Length = current.Length + character.CharacterLength
                };
            }
            else
            {
                if (current is not null) yield return current;
                current = new CharacterFormattingRange(
                    character.Character,
                    character.CharacterStart,
                    character.CharacterLength,
                    value);
            }
        }

        if (current is not null) yield return current;
    }

    /// <summary>
    /// Sets both the character offsets and the highlight offsets to the range, so the issue points
    /// at the range's characters.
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
    /// Shared issue builder. It appends exactly one issue at the end of result.Issues, which the
    /// callers' captured-count indexing relies on; every issue it builds has the format severity
    /// and the table-format category.
    /// </summary>
    private static void AddIssue(
        AuditRunResult result,
        string location,
        string message,
        string expected,
        string actual,
        string sourceText,
        string highlightText = "",
        string targetType = "",
        int targetIndex = 0,
        int targetSubIndex = 0,
        string ruleId = "")
    {
        result.Issues.Add(new AuditIssue
        {
            RuleId = ruleId,
            Severity = AuditIssueSeverity.Format,
            Category = "表格格式",
            Location = location,
            Message = message,
            Expected = expected,
            Actual = actual,
            SourceText = sourceText,
            HighlightText = highlightText,
            TargetType = targetType,
            TargetIndex = targetIndex,
            TargetSubIndex = targetSubIndex
        });
    }
}
