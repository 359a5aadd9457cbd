/*
 * Builds a Word summary report of one audit run with the Open XML SDK. Generate creates the
 * package, adds a footer part first so that its relationship id can be used later, and then
 * appends a cover table, three titled tables (per category, per rule, per issue) and the section
 * properties to the body. Every table is built by CreateBaseTable and filled with rows from
 * CreateRow, and every cell, heading and cover line goes through CreateParagraph. All text passes
 * through XmlTextSanitizer inside one session that stays open for the whole document, and its
 * replacement count is logged at the end.
 */
using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

public sealed class WordSummaryExportService : IWordSummaryExportService
{
    /// <summary>
    /// Applied to the East Asian, ASCII and high ANSI font slots of every run, including the
    /// footer.
    /// </summary>
    private const string FontName = "宋体";
    private const string HeaderFill = "DCE6F1";
    private const string SectionFill = "EDF2F7";
    /// <summary>
    /// Usable width in twentieths of a point: the page width 11906 minus the left and right margins
    /// of 1134 each gives 9638. Each table's column widths add up to this value, for example 2600 +
    /// 7038 on the cover.
    /// </summary>
    private const int ContentWidth = 9638;

    /// <summary>
    /// Runs the work on the thread pool. The token is also passed to Generate, so a cancel after
    /// the task starts still stops the work between issue rows.
    /// </summary>
    public Task ExportAsync(ExportRequest request, string outputFilePath, CancellationToken cancellationToken) =>
        Task.Run(() => Generate(outputFilePath, request.AuditResult, cancellationToken), cancellationToken);

    public void Generate(string outputFilePath, AuditRunResult auditResult, System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputFilePath);
        ArgumentNullException.ThrowIfNull(auditResult);
        cancellationToken.ThrowIfCancellationRequested();

        // Disposed only when Generate returns, so ReplacementCount in the log line below covers
        // every Sanitize call made for this document.
        using var sanitizationSession = XmlTextSanitizer.BeginSession();
        // GetFullPath gives a bare file name such as "out.docx" a real parent directory, so the
        // existing-directory check still works.
        var directory = Path.GetDirectoryName(Path.GetFullPath(outputFilePath));
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        using var document = WordprocessingDocument.Create(
            outputFilePath,
            WordprocessingDocumentType.Document);
        var mainPart = document.AddMainDocumentPart();
        mainPart.Document = new Document();
        var body = mainPart.Document.AppendChild(new Body());
        // Must run before SectionProperties is built, because the footer reference needs the
        // relationship id returned here.
        AddFooter(mainPart, out var footerRelationshipId);

        AddCover(body, auditResult);
        body.Append(CreateSectionHeading("一、分类统计"));
        body.Append(CreateCategoryTable(auditResult));
        body.Append(CreateSectionHeading("二、规则统计"));
        body.Append(CreateRuleTable(auditResult));
        body.Append(CreateSectionHeading("三、问题明细"));
        body.Append(CreateIssueTable(auditResult, cancellationToken));
        // Section properties go last in the body, after all content. The page is 11906 by 16838
        // twentieths of a point (A4 portrait), and the margins match the ContentWidth calculation.
        body.Append(new SectionProperties(
            new FooterReference
            {
                Type = HeaderFooterValues.Default,
                Id = footerRelationshipId
            },
            new PageSize { Width = 11906U, Height = 16838U, Orient = PageOrientationValues.Portrait },
            new PageMargin { Top = 1417, Bottom = 1134, Left = 1134U, Right = 1134U, Header = 720U, Footer = 720U, Gutter = 0U }));

        mainPart.Document.Save();
        AppLogService.WriteInfo($"Word问题汇总生成完成；XML非法字符清理{sanitizationSession.ReplacementCount}。");
    }

    private static void AddCover(Body body, AuditRunResult result)
    {
        // Sizes are in half-points, so 28 is 14 pt and 32 is 16 pt. The after values are spacing
        // in twentieths of a point.
        body.Append(CreateParagraph("torbevik", 28, bold: true, centered: true, after: 120));
        body.Append(CreateParagraph("技术方案问题汇总", 32, bold: true, centered: true, after: 360));
        var seriousCount = result.Issues.Count(issue => issue.Severity == AuditIssueSeverity.Serious);
        var formatCount = result.Issues.Count(issue => issue.Severity == AuditIssueSeverity.Format);
        var tipCount = result.Issues.Count(issue => issue.Severity == AuditIssueSeverity.Tip);
        // Precise and unlocated counts come from ExportPresentation and are computed independently
        // of each other.
        var preciseCount = result.Issues.Count(ExportPresentation.IsPreciselyLocatedForOutput);
        var unlocatedCount = ExportPresentation.UnlocatedCount(result);

        var overview = new[,]
        {
            { "原文件名称", Path.GetFileName(result.SourceFilePath) },
            { "审核时间", result.CompletedAt.ToString("yyyy-MM-dd HH:mm:ss") },
            { "问题总数", result.Issues.Count.ToString() },
            { "严重问题", seriousCount.ToString() },
            { "格式问题", formatCount.ToString() },
            { "提示问题", tipCount.ToString() },
            { "精准定位数量", preciseCount.ToString() },
            { "未定位数量", unlocatedCount.ToString() },
            { "执行失败规则数量", ExportPresentation.FailedRuleCount(result).ToString() }
        };
        var table = CreateBaseTable([2600, 7038]);
        // Row 0 is passed as a header, so the file-name row gets the header fill, centred bold
        // text and repeats at the top of later pages. The other rows shade and embolden only their
        // label column.
        for (var row = 0; row < overview.GetLength(0); row++)
        {
            table.Append(CreateRow(
                new[] { overview[row, 0], overview[row, 1] },
                [2600, 7038],
                isHeader: row == 0,
                firstColumnShaded: true));
        }

        body.Append(table);
    }

    private static Table CreateCategoryTable(AuditRunResult result)
    {
        int[] widths = [3238, 1600, 1600, 1600, 1600];
        var table = CreateBaseTable(widths);
        table.Append(CreateRow(["分类", "严重问题", "格式问题", "提示问题", "合计"], widths, isHeader: true));
        // Groups are sorted ordinally by category, which gives a stable order that does not depend
        // on culture. The last column is the group size, so it also counts any severity outside
        // the three listed.
        foreach (var group in result.Issues.GroupBy(issue => issue.Category).OrderBy(group => group.Key, StringComparer.Ordinal))
        {
            table.Append(CreateRow(
                [
                    group.Key,
                    group.Count(issue => issue.Severity == AuditIssueSeverity.Serious).ToString(),
                    group.Count(issue => issue.Severity == AuditIssueSeverity.Format).ToString(),
                    group.Count(issue => issue.Severity == AuditIssueSeverity.Tip).ToString(),
                    group.Count().ToString()
                ],
                widths));
        }

        return table;
    }

    private static Table CreateRuleTable(AuditRunResult result)
    {
        int[] widths = [2500, 3238, 1300, 1300, 1300];
        var table = CreateBaseTable(widths);
        table.Append(CreateRow(["RuleId", "中文规则名称", "问题数量", "精准定位", "未定位"], widths, isHeader: true));
        // One row per distinct RuleId, sorted ordinally. The Chinese name is looked up from the
        // id, not taken from the issues.
        foreach (var group in result.Issues.GroupBy(issue => issue.RuleId).OrderBy(group => group.Key, StringComparer.Ordinal))
        {
            var precise = group.Count(ExportPresentation.IsPreciselyLocatedForOutput);
            var unlocated = group.Count(ExportPresentation.IsUnlocatedForOutput);
            table.Append(CreateRow(
                [
                    group.Key,
                    ExportPresentation.RuleName(group.Key),
                    group.Count().ToString(),
                    precise.ToString(),
                    unlocated.ToString()
                ],
                widths));
        }

        return table;
    }

    private static Table CreateIssueTable(AuditRunResult result, System.Threading.CancellationToken cancellationToken)
    {
        int[] widths = [450, 550, 800, 900, 900, 1450, 1150, 1150, 1050, 1238];
        var table = CreateBaseTable(widths);
        table.Append(CreateRow(
            ["序号", "页码", "分类", "问题位置", "问题类型", "问题说明", "正确要求", "当前情况", "严重程度", "定位状态"],
            widths,
            isHeader: true));

        // Serial number shown in the first column. It is assigned after sorting, so it starts at 1
        // and follows the printed order.
        var order = 0;
        // Sorts by page, then document order, then character offset, then Sequence. A missing page
        // or locator maps to int.MaxValue and sinks to the end: issues on page 3 come before an
        // issue with no page, whatever its other keys are.
        foreach (var issue in result.Issues
                     .OrderBy(issue => issue.PageNumber ?? int.MaxValue)
                     .ThenBy(issue => issue.Locator?.GlobalOrder ?? int.MaxValue)
                     .ThenBy(issue => issue.CharacterStart)
                     .ThenBy(issue => issue.Sequence))
        {
            // Checked once per issue, because this table is the one that grows with the size of
            // the run.
            cancellationToken.ThrowIfCancellationRequested();
            order++;
            table.Append(CreateRow(
                [
                    order.ToString(),
                    issue.PageNumber?.ToString() ?? "—",
                    ExportPresentation.EmptyAsDash(issue.Category),
                    ExportPresentation.EmptyAsDash(issue.Location),
                    ExportPresentation.RuleName(issue.RuleId),
                    ExportPresentation.EmptyAsDash(issue.Message),
                    ExportPresentation.EmptyAsDash(issue.Expected),
                    ExportPresentation.EmptyAsDash(issue.Actual),
                    ExportPresentation.SeverityText(issue.Severity),
                    ExportPresentation.IsUnlocatedForOutput(issue) ? "未定位" : "精准定位"
                ],
                widths));
        }

        return table;
    }

    private static Table CreateBaseTable(IReadOnlyList<int> widths)
    {
        var table = new Table();
        table.Append(new TableProperties(
            new TableWidth { Width = ContentWidth.ToString(), Type = TableWidthUnitValues.Dxa },
            new TableBorders(
                Border<TopBorder>(),
                Border<LeftBorder>(),
                Border<BottomBorder>(),
                Border<RightBorder>(),
                Border<InsideHorizontalBorder>(),
                Border<InsideVerticalBorder>()),
            new TableLayout { Type = TableLayoutValues.Fixed },
            new TableCellMarginDefault(
                new TopMargin { Width = "70", Type = TableWidthUnitValues.Dxa },
                new StartMargin { Width = "70", Type = TableWidthUnitValues.Dxa },
                new BottomMargin { Width = "70", Type = TableWidthUnitValues.Dxa },
                new EndMargin { Width = "70", Type = TableWidthUnitValues.Dxa })));
        // The grid defines the column count. CreateRow also writes each cell's width, and both
        // come from the same widths array.
        var grid = new TableGrid();
        foreach (var width in widths)
        {
            grid.Append(new GridColumn { Width = width.ToString() });
        }

        table.Append(grid);
        return table;
    }

    /// <summary>
    /// Gives every edge the same single line. Size is in eighths of a point, so 4 is a half-point
    /// rule.
    /// </summary>
    private static T Border<T>()
        where T : BorderType, new() =>
        new()
        {
            Val = BorderValues.Single,
            Size = 4U,
            Color = "AEB8C4"
        };

    /// <summary>
    /// Builds one cell per value and takes widths by the same index, so widths must have at least
    /// as many entries as values or the lookup throws.
    /// </summary>
    private static TableRow CreateRow(
        IReadOnlyList<string> values,
        IReadOnlyList<int> widths,
        bool isHeader = false,
        bool firstColumnShaded = false)
    {
        var row = new TableRow();
        if (isHeader)
        {
            // TableHeader makes Word repeat this row at the top of each page the table spans.
            row.Append(new TableRowProperties(new TableHeader()));
        }

        for (var columnIndex = 0; columnIndex < values.Count; columnIndex++)
        {
            var properties = new TableCellProperties(
                new TableCellWidth { Width = widths[columnIndex].ToString(), Type = TableWidthUnitValues.Dxa },
                new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center });
            // && binds tighter than ||: every header cell is shaded with HeaderFill, and a body
            // row is shaded only in column 0, with SectionFill, when firstColumnShaded is set.
            if (isHeader || firstColumnShaded && columnIndex == 0)
            {
                properties.Shading = new Shading
                {
                    Val = ShadingPatternValues.Clear,
                    Fill = isHeader ? HeaderFill : SectionFill
                };
            }

            var cell = new TableCell(properties);
            // Font size 18 half-points is 9 pt for all table text. Only header rows are centred.
            cell.Append(CreateParagraph(
                values[columnIndex],
                18,
                bold: isHeader || firstColumnShaded && columnIndex == 0,
                centered: isHeader));
            row.Append(cell);
        }

        return row;
    }

    /// <summary>
    /// 12 pt bold, with 240 before and 120 after, to separate a heading from the preceding table.
    /// </summary>
    private static Paragraph CreateSectionHeading(string text) =>
        CreateParagraph(text, 24, bold: true, after: 120, before: 240);

    private static Paragraph CreateParagraph(
        string text,
        int fontSize,
        bool bold = false,
        bool centered = false,
        int after = 80,
        int before = 0)
    {
        // With Auto rule, Line is in 240ths of a line, so 300 means 1.25 line spacing.
        var properties = new ParagraphProperties(
            new SpacingBetweenLines { Line = "300", LineRule = LineSpacingRuleValues.Auto, Before = before.ToString(), After = after.ToString() });
        if (centered)
        {
            properties.Append(new Justification { Val = JustificationValues.Center });
        }

        var runProperties = new RunProperties(
            new RunFonts { EastAsia = FontName, Ascii = FontName, HighAnsi = FontName },
            new FontSize { Val = fontSize.ToString() },
            new FontSizeComplexScript { Val = fontSize.ToString() });
        if (bold)
        {
            runProperties.Bold = new Bold();
        }

        return new Paragraph(
            properties,
            new Run(
                runProperties,
                new Text(Sanitize(text)) { Space = SpaceProcessingModeValues.Preserve }));
    }

    private static void AddFooter(MainDocumentPart mainPart, out string relationshipId)
    {
        var footerPart = mainPart.AddNewPart<FooterPart>();
        // A PAGE field built from begin, code, separate and end runs. The "1" is only the cached
        // result shown until Word updates the field, so each page displays its own number.
        var paragraph = new Paragraph(
            new ParagraphProperties(new Justification { Val = JustificationValues.Center }),
            new Run(
                new RunProperties(new RunFonts { EastAsia = FontName, Ascii = FontName, HighAnsi = FontName }),
                new FieldChar { FieldCharType = FieldCharValues.Begin }),
            new Run(new FieldCode(" PAGE ") { Space = SpaceProcessingModeValues.Preserve }),
            new Run(new FieldChar { FieldCharType = FieldCharValues.Separate }),
            new Run(new Text("1")),
            new Run(new FieldChar { FieldCharType = FieldCharValues.End }));
        footerPart.Footer = new Footer(paragraph);
        footerPart.Footer.Save();
        // This id links the footer part to the main part. The section's FooterReference must use
        // it.
        relationshipId = mainPart.GetIdOfPart(footerPart);
    }

    /// <summary>
    /// Central hook so that every cell, heading and cover text is cleaned in the session opened by
    /// Generate.
    /// </summary>
    private static string Sanitize(string value) => XmlTextSanitizer.Sanitize(value);
}
