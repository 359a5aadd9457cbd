/*
 * Writes an audit run's issues to a new .xlsx file with five sheets: a count overview, a sorted
 * issue list, per-category and per-rule tallies, and per-rule execution status. Each Build method
 * turns the result into ExcelRow records that hold plain strings, a number flag and a style index.
 * AddSheet lays those rows into a worksheet, sizes the columns from text length and registers the
 * sheet in the workbook. AddStyles runs before any sheet is added, since every cell's StyleIndex
 * points into the CellFormats list it builds. Text cells are stored inline and passed through
 * XmlTextSanitizer inside the session that Generate opens.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using ZenviRix.AuditSystem.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace ZenviRix.AuditSystem.Services;

/// <summary>生成规范的单工作簿 Excel 问题汇总，不修改正文或使用批注。</summary>
public sealed class ExcelSummaryExportService : IExcelSummaryExportService
{
    /// <summary>
    /// One worksheet row; its cells go into columns A, B, C… in list order, with no gaps.
    /// </summary>
    private sealed record ExcelRow(IReadOnlyList<Cell> Cells);
    /// <summary>
    /// Holds the cell value already as text, so the sheet writer never formats anything; IsNumber
    /// decides between a numeric cell and an inline string.
    /// </summary>
    private sealed record Cell(string Value, bool IsNumber, uint StyleIndex)
    {
        /// <summary>
        /// A null value becomes an empty cell, so callers can pass nullable model fields directly.
        /// </summary>
        public static Cell Text(string value, uint styleIndex = 2) => new(value ?? string.Empty, false, styleIndex);
        /// <summary>
        /// Invariant culture keeps the stored digits and minus sign the same whatever the thread
        /// culture is.
        /// </summary>
        public static Cell Number(long value) => new(value.ToString(CultureInfo.InvariantCulture), true, NumberStyle);
    }

    /// <summary>
    /// Each value is a position in the CellFormats list built by AddStyles (0 is the default
    /// format), so adding or reordering a style means changing both places together.
    /// </summary>
    private const uint HeaderStyle = 1, BodyStyle = 2, NumberStyle = 3, SeriousStyle = 4, FormatStyle = 5, TipStyle = 6, SectionStyle = 7;
    /// <summary>
    /// The token goes to Task.Run as well, so a token that is already cancelled ends the task
    /// before Generate starts.
    /// </summary>
    public Task ExportAsync(ExportRequest request, string outputFilePath, CancellationToken cancellationToken)
        => Task.Run(() => Generate(outputFilePath, request.AuditResult, cancellationToken), cancellationToken);

    public void Generate(string outputFilePath, AuditRunResult result, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputFilePath);
        ArgumentNullException.ThrowIfNull(result);
        cancellationToken.ThrowIfCancellationRequested();
        // The session is disposed at the end of the method, after its ReplacementCount has been
        // logged.
        using var xmlSanitizationSession = XmlTextSanitizer.BeginSession();

        string? directory = Path.GetDirectoryName(Path.GetFullPath(outputFilePath));
        // SpreadsheetDocument.Create does not create missing folders, so the parent directory is
        // made first; a bare file name gives the working directory, which already exists.
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        using var document = SpreadsheetDocument.Create(outputFilePath, SpreadsheetDocumentType.Workbook);
        WorkbookPart workbookPart = document.AddWorkbookPart();
        // An empty Sheets element is created here because AddSheet looks it up and adds one entry
        // for each worksheet.
        workbookPart.Workbook = new Workbook([
            new BookViews(new WorkbookView { ActiveTab = 0 }),
            new Sheets()]);
        AddStyles(workbookPart);

        // Sheet ids run 1 to 5 in the order below, which is also the tab order.
        uint sheetId = 0;
        AddSheet(workbookPart, ++sheetId, "审核概览", BuildOverview(result), false, false);
        AddSheet(workbookPart, ++sheetId, "问题明细", BuildDetails(result, cancellationToken), true, true);
        AddSheet(workbookPart, ++sheetId, "分类统计", BuildCategoryStatistics(result), true, true);
        AddSheet(workbookPart, ++sheetId, "规则统计", BuildRuleStatistics(result), true, true);
        AddSheet(workbookPart, ++sheetId, "执行状态", BuildExecutionStatus(result), true, true);
        workbookPart.Workbook.Save();
        AppLogService.WriteInfo($"Excel问题汇总生成完成；XML非法字符清理{xmlSanitizationSession.ReplacementCount}。");
    }

    /// <summary>
    /// Two-column label/value rows: labels use the section style and counts use the numeric style.
    /// </summary>
    private static List<ExcelRow> BuildOverview(AuditRunResult result)
    {
        int precise = result.Issues.Count(ExportPresentation.IsPreciselyLocatedForOutput);
        int unlocated = ExportPresentation.UnlocatedCount(result);
        // ToString(3) keeps major.minor.build and drops the revision.
        string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.13.0";
        var rows = new List<ExcelRow>
        {
            Header("审核概览", "内容"),
            Body("文件名", Path.GetFileName(result.SourceFilePath)),
            Body("审核时间", result.CompletedAt.ToString("yyyy-MM-dd HH:mm:ss")),
            Number("问题总数", result.Issues.Count),
            Number("严重问题", result.Issues.Count(issue => issue.Severity == AuditIssueSeverity.Serious)),
            Number("格式问题", result.Issues.Count(issue => issue.Severity == AuditIssueSeverity.Format)),
            Number("提示问题", result.Issues.Count(issue => issue.Severity == AuditIssueSeverity.Tip)),
            Number("精准定位数量", precise), Number("未定位数量", unlocated),
            Number("执行失败规则", ExportPresentation.FailedRuleCount(result)), Body("软件版本", version),
        };
        return rows;
    }

    /// <summary>
    /// The row number in the first column is assigned after sorting, so it follows page order and
    /// not the issue's own Sequence.
    /// </summary>
    private static List<ExcelRow> BuildDetails(AuditRunResult result, CancellationToken cancellationToken)
    {
        var rows = new List<ExcelRow>
        {
            Header("序号", "页码", "分类", "RuleId", "规则名称", "IssueCode", "问题位置", "问题说明", "正确要求", "当前情况", "严重程度", "定位置信度", "是否已写入批注", "未定位原因"),
        };
        int number = 0;
        // Issues with no page and no locator get int.MaxValue, so they sort after every located
        // issue; CharacterStart and then Sequence settle ties inside the same position.
        foreach (AuditIssue issue in result.Issues
            .OrderBy(item => item.PageNumber ?? int.MaxValue).ThenBy(item => item.Locator?.GlobalOrder ?? int.MaxValue)
            .ThenBy(item => item.CharacterStart).ThenBy(item => item.Sequence))
        {
            // Checked once for each issue, so a long list can be stopped partway; the exception
            // leaves Generate before the workbook is saved.
            cancellationToken.ThrowIfCancellationRequested();
            number++;
            // Only the severity cell is coloured; any severity other than Serious or Format gets
            // the tip style.
            uint severityStyle = issue.Severity switch
            {
                AuditIssueSeverity.Serious => SeriousStyle,
                AuditIssueSeverity.Format => FormatStyle,
                _ => TipStyle,
            };
            rows.Add(new ExcelRow(
            [
                Cell.Number(number),
                issue.PageNumber.HasValue ? Cell.Number(issue.PageNumber.Value) : Cell.Text("—"),
                Cell.Text(issue.Category), Cell.Text(issue.RuleId), Cell.Text(ExportPresentation.RuleName(issue.RuleId)), Cell.Text(issue.IssueCode),
                Cell.Text(ExportPresentation.EmptyAsDash(issue.Location)), Cell.Text(ExportPresentation.EmptyAsDash(issue.Message)),
                Cell.Text(ExportPresentation.EmptyAsDash(issue.Expected)), Cell.Text(ExportPresentation.EmptyAsDash(issue.Actual)),
                Cell.Text(ExportPresentation.SeverityText(issue.Severity), severityStyle),
                Cell.Text(ExportPresentation.ConfidenceText(issue.Confidence)), Cell.Text(issue.WasCommentExported ? "是" : "否"),
                Cell.Text(ExportPresentation.EmptyAsDash(issue.LocationFailureReason)),
            ]));
        }
        return rows;
    }

    private static List<ExcelRow> BuildCategoryStatistics(AuditRunResult result)
    {
        // Categories are sorted ordinally so the order is the same on every machine culture.
        var rows = new List<ExcelRow> { Header("分类", "严重问题", "格式问题", "提示问题", "合计") };
        foreach (IGrouping<string, AuditIssue> group in result.Issues.GroupBy(issue => issue.Category).OrderBy(group => group.Key, StringComparer.Ordinal))
        {
            rows.Add(new ExcelRow(
            [
                Cell.Text(group.Key),
                Cell.Number(group.Count(issue => issue.Severity == AuditIssueSeverity.Serious)),
                Cell.Number(group.Count(issue => issue.Severity == AuditIssueSeverity.Format)),
                Cell.Number(group.Count(issue => issue.Severity == AuditIssueSeverity.Tip)),
                Cell.Number(group.Count()),
            ]));
        }
        return rows;
    }

    private static List<ExcelRow> BuildRuleStatistics(AuditRunResult result)
    {
        var rows = new List<ExcelRow> { Header("RuleId", "中文规则名称", "问题数量", "精准定位数量", "未定位数量") };
        // Same ordinal ordering as the category sheet, grouped by RuleId.
        foreach (IGrouping<string, AuditIssue> group in result.Issues.GroupBy(issue => issue.RuleId).OrderBy(group => group.Key, StringComparer.Ordinal))
        {
            int precise = group.Count(ExportPresentation.IsPreciselyLocatedForOutput);
            int unlocated = group.Count(ExportPresentation.IsUnlocatedForOutput);
            rows.Add(new ExcelRow(
            [
                Cell.Text(group.Key), Cell.Text(ExportPresentation.RuleName(group.Key)), Cell.Number(group.Count()),
                Cell.Number(precise), Cell.Number(unlocated),
            ]));
        }
        return rows;
    }

    private static List<ExcelRow> BuildExecutionStatus(AuditRunResult result)
    {
        var rows = new List<ExcelRow> { Header("RuleId", "中文规则名称", "处理器", "执行状态", "耗时（毫秒）", "问题数量", "失败说明") };
        // Rules appear in the order they started; RuleId settles rules with the same start time.
        foreach (RuleExecutionRecord record in result.RuleExecutions.OrderBy(item => item.StartedAt).ThenBy(item => item.RuleId, StringComparer.Ordinal))
        {
            // Skipped is tested first, so a skipped rule reads as skipped even when Succeeded is
            // false; the cell style depends on Succeeded alone.
            string status = record.WasSkipped ? "已跳过" : record.Succeeded ? "成功" : "失败";
            rows.Add(new ExcelRow(
            [
                Cell.Text(record.RuleId), Cell.Text(ExportPresentation.RuleName(record.RuleId)), Cell.Text(record.HandlerId), Cell.Text(status, record.Succeeded ? BodyStyle : SeriousStyle),
                Cell.Number(record.DurationMilliseconds), Cell.Number(record.IssueCount), Cell.Text(ExportPresentation.EmptyAsDash(record.ErrorMessage)),
            ]));
        }
        return rows;
    }

    /// <summary>
    /// Every header cell uses the header style; the number of values sets that sheet's column count
    /// for the filter range.
    /// </summary>
    private static ExcelRow Header(params string[] values) => new(values.Select(value => Cell.Text(value, HeaderStyle)).ToArray());
    private static ExcelRow Body(string label, string value) => new([Cell.Text(label, SectionStyle), Cell.Text(value)]);
    private static ExcelRow Number(string label, long value) => new([Cell.Text(label, SectionStyle), Cell.Number(value)]);

    /// <summary>
    /// Worksheet children are appended in the order the worksheet schema requires (sheetViews,
    /// cols, sheetData, autoFilter, pageMargins); Excel flags a file whose elements are out of this
    /// order.
    /// </summary>
    private static void AddSheet(WorkbookPart workbookPart, uint sheetId, string name, IReadOnlyList<ExcelRow> rows, bool freezeFirstRow, bool autoFilter)
    {
        WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
        var worksheet = new Worksheet();
        if (freezeFirstRow)
        {
            // VerticalSplit = 1 with TopLeftCell A2 freezes row 1, so the header stays visible
            // while scrolling.
            worksheet.Append(new SheetViews(new SheetView(new Pane { VerticalSplit = 1, TopLeftCell = "A2", ActivePane = PaneValues.BottomLeft, State = PaneStateValues.Frozen }) { WorkbookViewId = 0 }));
        }
        worksheet.Append(BuildColumns(rows));
        var sheetData = new SheetData();
        for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            // Row and cell references are 1-based, while the list indexes are 0-based.
            var row = new Row { RowIndex = (uint)(rowIndex + 1) };
            for (int columnIndex = 0; columnIndex < rows[rowIndex].Cells.Count; columnIndex++)
                row.Append(CreateCell(rows[rowIndex].Cells[columnIndex], columnIndex, rowIndex + 1));
            sheetData.Append(row);
        }
        worksheet.Append(sheetData);
        if (autoFilter && rows.Count > 0 && rows[0].Cells.Count > 0)
        {
            // The range runs from the header to the last row and is as wide as the header. With 14
            // header cells and 10 issues, that is A1:N11.
            worksheet.Append(new AutoFilter { Reference = $"A1:{ColumnName(rows[0].Cells.Count - 1)}{rows.Count}" });
        }
        worksheet.Append(new PageMargins { Left = 0.3, Right = 0.3, Top = 0.5, Bottom = 0.5, Header = 0.2, Footer = 0.2 });
        worksheetPart.Worksheet = worksheet;
        worksheetPart.Worksheet.Save();

        Workbook workbook = workbookPart.Workbook
            ?? throw new InvalidDataException("Excel 工作簿结构未初始化。");
        Sheets sheets = workbook.GetFirstChild<Sheets>()
            ?? throw new InvalidDataException("Excel 工作表集合未初始化。");
        // The sheet entry links to the part through its relationship id; without it the part
        // exists but Excel shows no tab for it.
        sheets.Append(new Sheet
        {
            Id = workbookPart.GetIdOfPart(worksheetPart),
            SheetId = sheetId,
            Name = name,
        });
    }

    /// <summary>
    /// Each column's width comes from its longest cell. For example, four CJK characters count as
    /// 8, which gives 8 × 1.15 + 2 = 11.2; a 40-unit message gives 48, capped at 42, and wrapping
    /// shows the rest.
    /// </summary>
    private static Columns BuildColumns(IReadOnlyList<ExcelRow> rows)
    {
        // With no rows, a single column is still written so the Columns element is not empty.
        int columnCount = rows.Count == 0 ? 1 : rows.Max(row => row.Cells.Count);
        var columns = new Columns();
        for (int index = 0; index < columnCount; index++)
        {
            int displayLength = rows.Where(row => index < row.Cells.Count).Select(row => DisplayLength(row.Cells[index].Value)).DefaultIfEmpty(8).Max();
            double width = Math.Clamp((displayLength * 1.15) + 2, 9, 42);
            columns.Append(new Column
            {
                Min = (uint)(index + 1), Max = (uint)(index + 1), Width = width,
                CustomWidth = true, BestFit = true,
            });
        }
        return columns;
    }

    /// <summary>
    /// Characters above 255 count twice, a rough allowance for full-width CJK glyphs that take
    /// about two character widths.
    /// </summary>
    private static int DisplayLength(string value) => value.Sum(character => character > 255 ? 2 : 1);

    private static DocumentFormat.OpenXml.Spreadsheet.Cell CreateCell(Cell data, int columnIndex, int rowIndex)
    {
        // Text cells are inline strings, so the package needs no shared-string table part.
        var cell = new DocumentFormat.OpenXml.Spreadsheet.Cell { CellReference = ColumnName(columnIndex) + rowIndex, StyleIndex = data.StyleIndex };
        if (data.IsNumber)
        {
            cell.DataType = CellValues.Number;
            cell.CellValue = new CellValue(data.Value);
        }
        else
        {
            cell.DataType = CellValues.InlineString;
            // Preserve keeps leading and trailing spaces in the text.
            cell.InlineString = new InlineString(new Text(Sanitize(data.Value)) { Space = SpaceProcessingModeValues.Preserve });
        }
        return cell;
    }

    /// <summary>
    /// Bijective base-26 conversion: the decrement before each step makes Z follow Y with no zero
    /// digit. For index 27, value 28 becomes 27, 27 % 26 gives B, 27 / 26 is 1, then 0 gives A, so
    /// the result is AB.
    /// </summary>
    private static string ColumnName(int zeroBasedIndex)
    {
        int value = zeroBasedIndex + 1;
        string name = string.Empty;
        while (value > 0)
        {
            value--;
            char letter = (char)('A' + value % 26);
            name = letter + name;
            value /= 26;
        }
        return name;
    }

    private static void AddStyles(WorkbookPart workbookPart)
    {
        WorkbookStylesPart stylesPart = workbookPart.AddNewPart<WorkbookStylesPart>();
        // Font 0 is regular and font 1 is bold; both use the same face and size.
        var fonts = new Fonts(new Font(new FontName { Val = "宋体" }, new FontSize { Val = 10 }), new Font(new Bold(), new FontName { Val = "宋体" }, new FontSize { Val = 10 }));
        // The first two fills (None and Gray125) are the entries spreadsheet readers expect at
        // positions 0 and 1, so the custom colours start at fill id 2.
        var fills = new Fills(new Fill(new PatternFill { PatternType = PatternValues.None }), new Fill(new PatternFill { PatternType = PatternValues.Gray125 }),
            Fill("DCE6F1"), Fill("F7DEDE"), Fill("F8EED2"), Fill("E3EDF7"), Fill("EDF2F7"));
        // Border 0 has no lines and border 1 is thin on all four sides; every style below uses
        // border 1.
        var borders = new Borders(new Border(), new Border(ThinBorder<LeftBorder>(), ThinBorder<RightBorder>(), ThinBorder<TopBorder>(), ThinBorder<BottomBorder>(), new DiagonalBorder()));
        var formats = new CellFormats(
            new CellFormat(),
            Format(1, 2, 1, true, true),                  // Header.
            Format(0, 0, 1, true, false),                 // Body.
            Format(0, 0, 1, false, true, 1),              // Numeric count.
            Format(0, 3, 1, true, true),                   // Serious.
            Format(0, 4, 1, true, true),                   // Format issue.
            Format(0, 5, 1, true, true),                   // Tip.
            Format(1, 6, 1, true, false));                 // Section titles.
        // The single CellStyleFormats entry is the base format that each cell format builds on.
        stylesPart.Stylesheet = new Stylesheet(fonts, fills, borders, new CellStyleFormats(new CellFormat()), formats);
        stylesPart.Stylesheet.Save();
    }

    /// <summary>
    /// A solid pattern shows its foreground colour, so the given hex colour is the visible
    /// background of the cell.
    /// </summary>
    private static Fill Fill(string color) => new(new PatternFill(new ForegroundColor { Rgb = new HexBinaryValue(color) }, new BackgroundColor { Indexed = 64 }) { PatternType = PatternValues.Solid });

    private static T ThinBorder<T>() where T : BorderPropertiesType, new() => new T { Style = BorderStyleValues.Thin, Color = new DocumentFormat.OpenXml.Spreadsheet.Color { Rgb = new HexBinaryValue("B8C2CC") } };

    /// <summary>
    /// ApplyNumberFormat is set only when a non-zero id is passed, so text styles keep the General
    /// format.
    /// </summary>
    private static CellFormat Format(uint fontId, uint fillId, uint borderId, bool wrap, bool centered, uint numberFormatId = 0) => new()
    {
        FontId = fontId,
        FillId = fillId,
        BorderId = borderId,
        NumberFormatId = numberFormatId,
        ApplyFont = true,
        ApplyFill = true,
        ApplyBorder = true,
        ApplyAlignment = true,
        ApplyNumberFormat = numberFormatId != 0,
        Alignment = new Alignment
        {
            WrapText = wrap,
            Vertical = VerticalAlignmentValues.Center,
            Horizontal = centered ? HorizontalAlignmentValues.Center : HorizontalAlignmentValues.Left,
        },
    };

    /// <summary>
    /// Each replacement made here is counted by the sanitization session opened in Generate and is
    /// reported in the completion log.
    /// </summary>
    private static string Sanitize(string value) => XmlTextSanitizer.Sanitize(value);
}
