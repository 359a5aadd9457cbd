/*
 * Audits a generated Word file in which two of three body paragraphs break a 宋体 font rule, then
 * exports the result through ResultExportCoordinator or HtmlSummaryExportService. The tests check
 * the following: the commented copy has one anchored comment per issue and leaves the source
 * unchanged; the Word and Excel summaries have one row per issue; and the HTML page escapes markup
 * and carries no paths, ids or external resources. They also check that a four-file export is
 * recorded in history and that a missing source fails early. Each test removes the history entries
 * its run wrote.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ZenviRix.AuditSystem.Models;
using ZenviRix.AuditSystem.Services;

namespace ZenviRix.AuditSystem.Tests;

public sealed class ExportTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own temporary directory;
    /// Dispose deletes it recursively.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("zenvirix-export-").FullName;

    public void Dispose() => Directory.Delete(_directory, true);

    /// <summary>
    /// Audits a built document whose two body paragraphs are in 黑体 while the rule asks for 宋体.
    /// </summary>
    private AuditRunResult Audit()
    {
        // The Chinese file name tests non-ASCII paths, and the HTML test expects exactly this name
        // to appear on the page.
        string path = Path.Combine(_directory, "合成方案.docx");
        using (var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
        {
            var main = document.AddMainDocumentPart();
            main.Document = new Document(new Body(
                BodyParagraph("第一段正文使用了错误字体。", "黑体"),
                BodyParagraph("第二段正文字体正确。", "宋体"),
                BodyParagraph("第三段正文也使用了错误字体。", "黑体")));
            main.Document.Save();
        }

        var rules = new AuditRuleSet();
        rules.Body.CheckFontName = true;
        rules.Body.FontName = "宋体";
        // The helper is synchronous, so it blocks on RunAsync; at least one issue is required, so
        // the exports have something to write.
        var result = new WordAuditEngine().RunAsync(path, rules).GetAwaiter().GetResult();
        Assert.NotEmpty(result.Issues);
        return result;
    }

    private static Paragraph BodyParagraph(string text, string font) => new(new Run(
        new RunProperties(new RunFonts { Ascii = font, HighAnsi = font, EastAsia = font }),
        new Text(text)));

    /// <summary>
    /// Output goes to the 输出 subfolder of the test directory rather than next to the source file;
    /// each flag selects one export kind.
    /// </summary>
    private ExportRequest Request(AuditRunResult result, bool comment = false, bool word = false, bool excel = false, bool html = false) => new()
    {
        AuditResult = result,
        UseSourceDirectory = false,
        OutputDirectory = Path.Combine(_directory, "输出"),
        CreateCommentDocument = comment,
        CreateWordSummary = word,
        CreateExcelSummary = excel,
        CreateHtmlSummary = html,
    };

    private static ExportResult Export(ExportRequest request) =>
        new ResultExportCoordinator().ExportAsync(request).GetAwaiter().GetResult();

    /// <summary>
    /// Scans up to 100 recent history files, reading each one in full, and deletes those that
    /// mention this run's id, so tests leave no history behind.
    /// </summary>
    private static void Forget(AuditRunResult result)
    {
        foreach (string file in AuditHistoryService.GetRecentFiles(100).Where(file => File.ReadAllText(file).Contains(result.AuditRunId)))
            AuditHistoryService.Delete(file);
    }

    [Fact]
    public void CommentedCopy_AnchorsACommentAtEachLocatedIssue_AndLeavesSourceUnchanged()
    {
        var result = Audit();
        // The source is hashed before export so its bytes can be compared afterwards, which proves
        // the commented copy was written elsewhere.
        byte[] before = SHA256.HashData(File.ReadAllBytes(result.SourceFilePath));
        var export = Export(Request(result, comment: true));
        // Forget runs before the asserts, so the history is cleaned even when an assert fails.
        Forget(result);

        var file = Assert.Single(export.Files);
        Assert.True(file.Succeeded, file.ErrorMessage);
        Assert.Equal(before, SHA256.HashData(File.ReadAllBytes(result.SourceFilePath)));
        using var document = WordprocessingDocument.Open(file.FullPath, false);
        var main = document.MainDocumentPart!;
        var commentIds = main.WordprocessingCommentsPart!.Comments!.Elements<Comment>().Select(comment => comment.Id!.Value).ToList();
        var anchoredIds = main.Document!.Descendants<CommentRangeStart>().Select(start => start.Id!.Value).ToList();
        Assert.Equal(result.Issues.Count, commentIds.Count);
        // The sorted comment ids must match the sorted range-start ids, which means every comment
        // is anchored in the body exactly once.
        Assert.Equal(commentIds.Order(), anchoredIds.Order());
        Assert.All(result.Issues, issue => Assert.True(issue.WasCommentExported));
        Assert.Contains("标客审核：", main.WordprocessingCommentsPart.Comments.InnerText);
    }

    [Fact]
    public void WordAndExcelSummaries_HoldOneRowPerIssue()
    {
        var result = Audit();
        var export = Export(Request(result, word: true, excel: true));
        Forget(result);
        Assert.True(export.Succeeded);

        List<string> wordRows;
        using (var word = WordprocessingDocument.Open(export.Find(ExportFileKind.WordSummary)!.FullPath, false))
        {
            // The issue table is found by the header cell 问题位置, and Skip(1) drops that header row.
            wordRows = word.MainDocumentPart!.Document!.Descendants<Table>()
                .Single(table => table.Elements<TableRow>().First().InnerText.Contains("问题位置"))
                .Elements<TableRow>().Skip(1).Select(row => row.InnerText).ToList();
            // Office 2010 is the first schema that knows the w:start/w:end cell margins the summary writes.
            Assert.Empty(new DocumentFormat.OpenXml.Validation.OpenXmlValidator(FileFormatVersions.Office2010).Validate(word));
        }

        List<string> excelRows;
        using (var excel = SpreadsheetDocument.Open(export.Find(ExportFileKind.ExcelSummary)!.FullPath, false))
        {
            var workbook = excel.WorkbookPart!;
            // The sheet 问题明细 is looked up by name, and its relationship id then resolves to the
            // worksheet part; Skip(1) drops the header row.
            var sheet = workbook.Workbook!.Sheets!.Elements<DocumentFormat.OpenXml.Spreadsheet.Sheet>().Single(item => item.Name == "问题明细");
            excelRows = ((WorksheetPart)workbook.GetPartById(sheet.Id!)).Worksheet!
                .Descendants<DocumentFormat.OpenXml.Spreadsheet.Row>().Skip(1).Select(row => row.InnerText).ToList();
        }

        foreach (var rows in new[] { wordRows, excelRows })
        {
            Assert.Equal(result.Issues.Count, rows.Count);
            // Each issue must match exactly one row by category, location and message, so a
            // duplicated or missing row fails.
            Assert.All(result.Issues, issue => Assert.Single(rows, row =>
                row.Contains(issue.Category) && row.Contains(issue.Location) && row.Contains(issue.Message)));
        }
    }

    [Fact]
    public void HtmlPage_HoldsEachIssueOnce_WithoutPathsOrInternalIds()
    {
        var result = Audit();
        string path = Path.Combine(_directory, "浏览版.html");
        // This calls the HTML exporter directly with a target path, bypassing the coordinator and
        // its history record.
        new HtmlSummaryExportService().ExportAsync(Request(result, html: true), path, CancellationToken.None).GetAwaiter().GetResult();
        string html = File.ReadAllText(path);

        Assert.Equal(result.Issues.Count, Regex.Matches(html, "class=\"issue\"").Count);
        Assert.All(result.Issues, issue => Assert.Single(Regex.Matches(html, Regex.Escape(issue.Message))));
        Assert.Contains("合成方案.docx", html);
        // The page must hold no directory path, NodeId label or value, and no 64-character hex
        // string (the length of a SHA-256 hex digest). It must also have no external links,
        // scripts or network calls.
        Assert.DoesNotContain(_directory, html);
        Assert.DoesNotContain("NodeId", html, StringComparison.OrdinalIgnoreCase);
        Assert.All(result.Issues.Where(issue => issue.NodeId.Length > 0), issue => Assert.DoesNotContain(issue.NodeId, html));
        Assert.DoesNotMatch(@"\b[A-Fa-f0-9]{64}\b", html);
        Assert.DoesNotMatch("<link |<script src|https?://|fetch\\(|XMLHttpRequest|WebSocket", html);
    }

    [Fact]
    public void BuildHtml_EscapesMarkup_KeepsChinese_AndFiltersByFirstLevelCategory()
    {
        // The result is built by hand with no file behind it; the issue category 图片要求 must appear
        // under the first-level filter value 表格格式, and Serious must render as 严重问题.
        var result = new AuditRunResult { SourceFilePath = "方案.docx", IsCompleted = true };
        result.Issues.Add(new AuditIssue { Category = "图片要求", Severity = AuditIssueSeverity.Serious, Message = "图片<b>标题</b>缺失" });
        string html = HtmlSummaryExportService.BuildHtml(new ExportRequest { AuditResult = result, EntityQueryEnabled = false });

        Assert.Contains("图片&lt;b&gt;标题&lt;/b&gt;缺失", html);
        Assert.Contains("class=\"issue\" data-category=\"表格格式\" data-severity=\"严重问题\"", html);
        Assert.Contains("data-entity-status=\"disabled\"", html);
        // The overload that takes only an AuditRunResult, given no issues, must say that the audit
        // found nothing.
        Assert.Contains("本次审核未发现问题", HtmlSummaryExportService.BuildHtml(new AuditRunResult { SourceFilePath = "方案.docx" }));
    }

    [Fact]
    public void ExportingAllFour_WritesFourFiles_AndRecordsTheExportInHistory()
    {
        var result = Audit();
        // The four positional true values switch on the commented copy and the Word, Excel and
        // HTML summaries, in that order.
        var export = Export(Request(result, true, true, true, true));
        // The history file is looked up before Forget, because Forget deletes it.
        string? history = AuditHistoryService.GetRecentFiles(100).FirstOrDefault(file => File.ReadAllText(file).Contains(export.ExportRunId));
        Forget(result);

        Assert.True(export.Succeeded);
        Assert.Equal(4, Directory.GetFiles(Path.Combine(_directory, "输出")).Length);
        // The export adds one record to the result, and its file names must follow the order of
        // export.Files.
        var record = Assert.Single(result.ExportRecords);
        Assert.True(record.GeneratedCommentDocument && record.GeneratedWordSummary && record.GeneratedExcelSummary && record.GeneratedHtmlSummary);
        Assert.Equal(export.Files.Select(file => file.FileName), record.OutputFileNames);
        Assert.NotNull(history);
    }

    [Fact]
    public void Export_WithMissingSourceFile_FailsWithTheCoordinatorMessage()
    {
        var result = Audit();
        // Deleting the source must make the coordinator throw its own message and create no output
        // folder, so the check runs before anything is written.
        File.Delete(result.SourceFilePath);
        var error = Assert.Throws<FileNotFoundException>(() => Export(Request(result, word: true)));
        Assert.Equal("没有找到原始Word文件，请重新导入后再试。", error.Message);
        Assert.False(Directory.Exists(Path.Combine(_directory, "输出")));
    }

    [Fact]
    public void ExportSelfCheck_Passes()
    {
        // The log sanitiser (part of the check) knows Windows paths only, so off Windows the
        // diagnostics folder gets a Windows-shaped segment for the check to find and strip.
        var check = ExportSelfCheckService.Run(OperatingSystem.IsWindows() ? _directory : Path.Combine(_directory, @"D:\诊断"));
        // Only detail lines that do not end in 通过 (passed) are shown on failure.
        Assert.True(check.Passed, string.Join("\n", check.Details.Where(line => !line.EndsWith("通过"))));
    }
}
