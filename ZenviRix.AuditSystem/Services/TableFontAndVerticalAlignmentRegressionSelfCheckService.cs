/*
 * Builds small one-row Word table documents on disk and audits each one with either the table font
 * rule or the table vertical alignment rule enabled, recording one pass or fail line per case. Run
 * creates a timestamped folder and builds each document with CreateTableDocument from Cell-made
 * cells. It audits the file through AuditFont or AuditVertical and passes a predicate built from
 * the issue filters to the local Check function. Check shares the details list and passed counter
 * with Run, and at the end the lines are written as a UTF-8 report and returned with the counts.
 * The comment-locator case also exports an annotated copy and reopens it to count comments.
 */
using System.IO;
using ZenviRix.AuditSystem.Models;
using ZenviRix.AuditSystem.Word;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// Regression checks for the table font name and table cell vertical alignment rules.
///
/// Each test document holds a single one-row table. Multi-cell documents place the
/// expected issues in later cells so the checks also prove read-order cell indices
/// rather than only the first-cell shortcut.
/// </summary>
public static class TableFontAndVerticalAlignmentRegressionSelfCheckService
{
    public static TableFontAndVerticalAlignmentRegressionSelfCheckResult Run(string diagnosticsDirectory)
    {
        // Rejects null, empty or whitespace-only input before any folder or file is created.
        ArgumentException.ThrowIfNullOrWhiteSpace(diagnosticsDirectory);

        // The millisecond-precision suffix gives each run its own folder, so repeated runs do not
        // overwrite earlier documents or reports.
        var root = Path.Combine(diagnosticsDirectory, "TableFontAndVerticalAlignment_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfff"));
        Directory.CreateDirectory(root);

        // Holds one line per Check call, in call order; its Count becomes the total number of
        // cases in the result.
        var details = new List<string>();
        var passed = 0;

        // The font cases set the ascii, hAnsi, eastAsia and cs slots separately so that each case
        // isolates which slot the engine reads for the given text.
        var f01 = CreateTableDocument(root, "TEST-F01_K3_BKGeZi.docx",
            Cell("K3", "BKGeZi", "BKGeZi", "BKGeZi", "宋体"));
        Check("TEST-F01", "K3=非宋体，规则=宋体，生成 TABLE_FONT_NAME", () => HasOnlyTableFontIssue(AuditFont(f01), "K3"));

        var f02 = CreateTableDocument(root, "TEST-F02_K3_Song.docx",
            Cell("K3", "宋体", "宋体", "宋体", "宋体"));
        Check("TEST-F02", "K3=宋体，不生成字体问题", () => HasNoTableFontIssue(AuditFont(f02)));

        // Only hAnsi differs from the rule here, so an expected issue shows the engine judges this
        // character by its hAnsi font rather than its ascii font.
        var f03 = CreateTableDocument(root, "TEST-F03_Phi_HGMinchoE.docx",
            Cell("φ", "宋体", "HGMinchoE", "宋体", "宋体"));
        Check("TEST-F03", "φ=HGMinchoE，按 hAnsi 生效字体生成问题", () => HasOnlyTableFontIssue(AuditFont(f03), "φ"));

        var f04 = CreateTableDocument(root, "TEST-F04_Phi_Song.docx",
            Cell("φ", "宋体", "宋体", "宋体", "宋体"));
        Check("TEST-F04", "φ=宋体，不生成字体问题", () => HasNoTableFontIssue(AuditFont(f04)));

        // The three characters share one run, and the check expects exactly one issue whose text
        // is the whole "MPa". Consecutive Latin characters must therefore be merged into one issue
        // rather than reported one by one.
        var f05 = CreateTableDocument(root, "TEST-F05_MPa_FangSong.docx",
            Cell("MPa", "仿宋", "仿宋", "宋体", "宋体"));
        Check("TEST-F05", "MPa=仿宋，连续 Latin 字符生成一个问题", () => HasOnlyTableFontIssue(AuditFont(f05), "MPa"));

        var f06 = CreateTableDocument(root, "TEST-F06_UPVC_NonSong.docx",
            Cell("UPVC", "等线", "等线", "宋体", "宋体"));
        Check("TEST-F06", "UPVC=非宋体，生成问题", () => HasOnlyTableFontIssue(AuditFont(f06), "UPVC"));

        // The hyphen and digits must stay inside the same single issue as the letters, since the
        // expected text is the full "AC-13C".
        var f07 = CreateTableDocument(root, "TEST-F07_AC13C_NonSong.docx",
            Cell("AC-13C", "仿宋", "仿宋", "宋体", "宋体"));
        Check("TEST-F07", "AC-13C=非宋体，生成问题", () => HasOnlyTableFontIssue(AuditFont(f07), "AC-13C"));

        // Only eastAsia differs from the rule, so Chinese text must be judged by its eastAsia
        // slot.
        var f08 = CreateTableDocument(root, "TEST-F08_Chinese_FangSong.docx",
            Cell("普通中文", "宋体", "宋体", "仿宋", "宋体"));
        Check("TEST-F08", "普通中文=仿宋，按 eastAsia 生效字体生成问题", () => HasOnlyTableFontIssue(AuditFont(f08), "普通中文"));

        // The vertical cases keep identical fonts and vary only w:vAlign, because AuditVertical
        // enables the alignment rule rather than the font rule.
        var v01 = CreateTableDocument(root, "TEST-V01_Center.docx",
            Cell("1", "宋体", "宋体", "宋体", "宋体", TableVerticalAlignmentValues.Center));
        Check("TEST-V01", "显式 center 且规则 center，不生成问题", () => VerticalIssues(AuditVertical(v01)).Count == 0);

        var v02 = CreateTableDocument(root, "TEST-V02_Top.docx",
            Cell("top", "宋体", "宋体", "宋体", "宋体", TableVerticalAlignmentValues.Top));
        Check("TEST-V02", "显式 top 且规则 center，生成单元格问题", () => HasOnlyVerticalIssue(AuditVertical(v02), "top", 0, 0, "顶部对齐"));

        // With no alignment argument, Cell writes an empty tcPr, so this case requires a missing
        // vAlign to be treated as top.
        var v03 = CreateTableDocument(root, "TEST-V03_DefaultTop.docx",
            Cell("121212", "宋体", "宋体", "宋体", "宋体"));
        Check("TEST-V03", "无 w:vAlign 按 Word 默认 top 处理并生成问题", () => HasOnlyVerticalIssue(AuditVertical(v03), "121212", 0, 0, "顶部对齐"));

        var v04 = CreateTableDocument(root, "TEST-V04_Bottom.docx",
            Cell("bottom", "宋体", "宋体", "宋体", "宋体", TableVerticalAlignmentValues.Bottom));
        Check("TEST-V04", "显式 bottom 且规则 center，生成单元格问题", () => HasOnlyVerticalIssue(AuditVertical(v04), "bottom", 0, 0, "底部对齐"));

        // The compliant center cell comes first, so the three expected issues sit at cell indices
        // 1, 2 and 3. An engine that reported every issue at cell 0 would fail the SequenceEqual.
        var v05 = CreateTableDocument(root, "TEST-V05_MixedCells.docx",
            Cell("center", "宋体", "宋体", "宋体", "宋体", TableVerticalAlignmentValues.Center),
            Cell("default", "宋体", "宋体", "宋体", "宋体"),
            Cell("top", "宋体", "宋体", "宋体", "宋体", TableVerticalAlignmentValues.Top),
            Cell("bottom", "宋体", "宋体", "宋体", "宋体", TableVerticalAlignmentValues.Bottom));
        Check("TEST-V05", "center/default-top/top/bottom 分别为正常/报错/报错/报错", () =>
        {
            var issues = VerticalIssues(AuditVertical(v05));
            // The default and explicit top cells both yield the top label, so the All check
            // accepts either label instead of tying each label to a position.
            return issues.Count == 3
                && issues.Select(item => item.Locator?.CellIndex).SequenceEqual(new int?[] { 1, 2, 3 })
                && issues.All(item => item.Actual is "顶部对齐" or "底部对齐");
        });

        var v06 = CreateTableDocument(root, "TEST-V06_CommentLocator.docx",
            Cell("1", "宋体", "宋体", "宋体", "宋体", TableVerticalAlignmentValues.Center),
            Cell("121212", "宋体", "宋体", "宋体", "宋体"),
            Cell("other-top", "宋体", "宋体", "宋体", "宋体", TableVerticalAlignmentValues.Top));
        Check("TEST-V06", "Issue 的行列定位和 Word 批注锚点均对应真实单元格", () =>
        {
            var issues = VerticalIssues(AuditVertical(v06));
            // The annotated copy is written inside root so it stays with the run's other output.
            var commentPath = Path.Combine(root, "TEST-V06_审核批注版.docx");
            // Only the vertical-alignment issues are exported, so the two expected comments
            // correspond one-to-one to the cells at indices 1 and 2.
            var commentResult = WordCommentExportService.Generate(v06, issues, commentPath);
            // Passes only when the locators, the export result's count and the comments actually
            // stored in the saved package all agree on two.
            return issues.Count == 2
                && issues.All(issue => issue.Locator is { TableIndex: 0, RowIndex: 0 } locator
                    && locator.CellIndex >= 1 && locator.IsPreciselyLocated)
                && issues.Select(issue => issue.Locator.CellIndex).SequenceEqual(new[] { 1, 2 })
                && commentResult.IsComplete && commentResult.AddedCommentCount == 2
                && CountComments(commentPath) == 2;
        });

        var reportPath = Path.Combine(root, "TableFontAndVerticalAlignmentRegressionReport.txt");
        File.WriteAllLines(reportPath, details, new System.Text.UTF8Encoding(true));
        return new TableFontAndVerticalAlignmentRegressionSelfCheckResult(details.Count, passed, details, root, reportPath);

        // A local function capturing details and passed; each call adds exactly one line, whether
        // the assertion returns true, returns false or throws.
        void Check(string testId, string description, Func<bool> assertion)
        {
            bool ok;
            var suffix = string.Empty;
            // Exceptions thrown inside the assertion (auditing, exporting, counting) become a
            // failed line carrying the exception type and message, so later cases still run.
            try
            {
                ok = assertion();
            }
            catch (Exception exception)
            {
                ok = false;
                suffix = $"（{exception.GetType().Name}: {exception.Message}）";
            }
            details.Add($"{testId}：{description}：{(ok ? "通过" : "失败")}{suffix}");
            if (ok)
            {
                passed++;
            }
        }
    }

    /// <summary>
    /// Creates a fresh rule set that turns on the table font check with 宋体 as the required name.
    /// Callers then filter the result to TABLE_FONT_NAME issues.
    /// </summary>
    private static AuditRunResult AuditFont(string path)
    {
        var rules = new AuditRuleSet();
        rules.Table.CheckFontName = true;
        rules.Table.FontName = "宋体";
        return Audit(path, rules);
    }

    /// <summary>
    /// Creates a fresh rule set that turns on the table alignment check with 垂直居中 as the required
    /// value. Callers filter the result to TABLE_VERTICAL_ALIGNMENT issues.
    /// </summary>
    private static AuditRunResult AuditVertical(string path)
    {
        var rules = new AuditRuleSet();
        rules.Table.CheckVerticalAlignment = true;
        rules.Table.VerticalAlignment = "垂直居中";
        return Audit(path, rules);
    }

    private static AuditRunResult Audit(string path, AuditRuleSet rules)
    {
        // Blocks synchronously on the asynchronous audit, with no cancellation token.
        return new WordAuditEngine(null).RunAsync(path, rules, null, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Requires exactly one font issue whose OriginalCharacter and HighlightText both equal the
    /// whole cell text, precisely located at table 0, row 0, cell 0, where the single-cell
    /// documents put their text.
    /// </summary>
    private static bool HasOnlyTableFontIssue(AuditRunResult audit, string text)
    {
        var issues = TableFontIssues(audit);
        return issues.Count == 1
            && issues[0].OriginalCharacter == text
            && issues[0].HighlightText == text
            && issues[0].Locator is { TableIndex: 0, RowIndex: 0, CellIndex: 0, IsPreciselyLocated: true };
    }

    private static bool HasNoTableFontIssue(AuditRunResult audit)
    {
        return TableFontIssues(audit).Count == 0;
    }

    /// <summary>
    /// The property pattern binds the located row and cell, and the trailing comparisons then match
    /// them against the expected indices.
    /// </summary>
    private static bool HasOnlyVerticalIssue(AuditRunResult audit, string sourceText, int rowIndex, int cellIndex, string actual = "顶部对齐")
    {
        var issues = VerticalIssues(audit);
        return issues.Count == 1
            && issues[0].SourceText == sourceText
            && issues[0].Actual == actual
            && issues[0].Locator is { TableIndex: 0, RowIndex: var actualRow, CellIndex: var actualCell, IsPreciselyLocated: true }
            && actualRow == rowIndex && actualCell == cellIndex;
    }

    /// <summary>
    /// Issues are selected by exact rule id string, so any other rule's output is ignored.
    /// </summary>
    private static List<AuditIssue> TableFontIssues(AuditRunResult audit)
    {
        return audit.Issues.Where(issue => issue.RuleId == "TABLE_FONT_NAME").ToList();
    }

    private static List<AuditIssue> VerticalIssues(AuditRunResult audit)
    {
        return audit.Issues.Where(issue => issue.RuleId == "TABLE_VERTICAL_ALIGNMENT").ToList();
    }

    /// <summary>
    /// Opens the package read-only and returns 0 when the main part, the comments part or its
    /// Comments root is absent.
    /// </summary>
    private static int CountComments(string path)
    {
        using var document = WordprocessingDocument.Open(path, false);
        return document.MainDocumentPart?.WordprocessingCommentsPart?.Comments?.Elements<Comment>().Count() ?? 0;
    }

    /// <summary>
    /// Writes a conventional Word package holding one table with a single row of the given cells.
    /// </summary>
    private static string CreateTableDocument(string root, string fileName, params TableCell[] cells)
    {
        var path = Path.Combine(root, fileName);
        // The using declaration saves and closes the package when the method returns, before the
        // path is handed to the audit engine.
        using var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var main = document.AddMainDocumentPart();
        // SectionProperties is placed after the table as the body's last child, the usual layout
        // of a regular document body.
        main.Document = new Document(new Body(
            new Table(new TableRow(cells)),
            new SectionProperties()));
        main.Document.Save();
        return path;
    }

    /// <summary>
    /// Builds a single-run table cell with an optional cell property <c>w:vAlign</c>
    /// and a single run font definition. All four OOXML script slots are written explicitly.
    /// </summary>
    private static TableCell Cell(
        string text,
        string ascii,
        string highAnsi,
        string eastAsia,
        string complexScript,
        TableVerticalAlignmentValues? verticalAlignment = null)
    {
        // A tcPr element is always added, even without an alignment, so the default-top case has
        // cell properties that simply lack vAlign.
        var verticalProperties = new TableCellProperties();
        if (verticalAlignment is not null)
        {
            verticalProperties.Append(new TableCellVerticalAlignment { Val = verticalAlignment.Value });
        }

        var fonts = new RunFonts
        {
            Ascii = ascii,
            HighAnsi = highAnsi,
            EastAsia = eastAsia,
            ComplexScript = complexScript
        };

        return new TableCell(
            verticalProperties,
            new Paragraph(
                new Run(
                    new RunProperties(
                        fonts,
                        new FontSize { Val = "24" }),
                    new Text(text))));
    }
}
