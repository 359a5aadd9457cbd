/*
 * Builds small one-table Word documents in a timestamped folder, audits each with a narrow rule
 * set, and records a pass or fail line per case for table overall alignment, table first-line
 * indent, and paired paragraph/overall/vertical alignment rules, then folds in the separate font
 * and vertical alignment regression. Samples come from CreateTableDocument or
 * CreateTableDocumentWithCells, fed by the Paragraph and Cell helpers. Audit runs the engine, and
 * rule-id filters pick out the issues under test. Some cases also export a commented copy and read
 * its comments back. The local Check function shares the details list and the passed counter, and
 * the details count becomes the total in the returned result.
 */
using ZenviRix.AuditSystem.Models;
using ZenviRix.AuditSystem.Word;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Text;

namespace ZenviRix.AuditSystem.Services;

/// <summary>源头回归自检：表格对齐、表格首行缩进及 K3/φ、单元格垂直对齐保护链路。</summary>
public static class TableAlignmentAndIndentRegressionSelfCheckService
{
    /// <summary>
    /// Namespace for raw w: attributes set with SetAttribute, so strings such as "left" or "200"
    /// are written exactly as given rather than through typed values.
    /// </summary>
    private const string WordNamespace = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    /// <summary>生成独立 OOXML 样本并执行 A01-A04、I01-I09、P01-P04 及受保护 K3/φ/垂直居中回归。</summary>
    public static TableAlignmentAndIndentRegressionSelfCheckResult Run(string diagnosticsDirectory)
    {
        // Rejects null, empty or whitespace input before any folder or file is created.
        ArgumentException.ThrowIfNullOrWhiteSpace(diagnosticsDirectory);
        // The timestamp runs to milliseconds in local time, so repeated runs write to separate
        // folders rather than over earlier samples.
        string root = Path.Combine(diagnosticsDirectory, $"TableAlignmentAndIndent_{DateTime.Now:yyyyMMdd_HHmmssfff}");
        Directory.CreateDirectory(root);
        var details = new List<string>();
        // Only Check increments this, while details.Count serves as the total, so total minus
        // passed is the failure count.
        int passed = 0;
        // Only TABLE_ALIGNMENT issues are counted here, so the cell paragraph's left alignment
        // cannot cause a failure; the case proves the rule reads the table's jc and not the text.
        string a01 = CreateTableDocument(root, "A01_TableCenter_CellLeft.docx", "center", [Paragraph("单元格文字左对齐", paragraphAlignment: JustificationValues.Left)]);
        Check("A01", "表格 center、单元格文字 left、规则 center，不生成表格整体对齐问题", () => TableAlignmentIssues(Audit(a01, TableAlignmentRules("居中"))).Count == 0);
        string a02 = CreateTableDocument(root, "A02_TableLeft_CellCenter.docx", "left", [Paragraph("单元格文字居中", paragraphAlignment: JustificationValues.Center)]);
        // Passes only with exactly one issue whose Actual is "左对齐" and whose message names the
        // whole table.
        Check("A02", "表格 left、单元格文字 center、规则 center，报告表格整体左对齐", () =>
        {
            var issues = TableAlignmentIssues(Audit(a02, TableAlignmentRules("居中"))); return issues.Count == 1 && issues[0].Actual == "左对齐" && issues[0].Message.Contains("表格整体", StringComparison.Ordinal);
        });
        string a03 = CreateTableDocument(root, "A03_TableRight.docx", "right", [Paragraph("表格右对齐")]);
        Check("A03", "表格 right 被正确识别为右对齐", () =>
        {
            var issues = TableAlignmentIssues(Audit(a03, TableAlignmentRules("居中"))); return issues.Count == 1 && issues[0].Actual == "右对齐";
        });
        // A null alignment leaves the table properties empty, with no jc element, so the engine's
        // fallback is what gets checked.
        string a04 = CreateTableDocument(root, "A04_TableDefault.docx", null, [Paragraph("未设置表格整体对齐")]);
        Check("A04", "无 tblPr/jc 时按 Word 默认左对齐处理", () =>
        {
            var issues = TableAlignmentIssues(Audit(a04, TableAlignmentRules("居中"))); return issues.Count == 1 && issues[0].Actual == "左对齐";
        });

        // Two characters are written as firstLineChars="200", since the attribute is in hundredths
        // of a character.
        string i01 = CreateTableDocument(root, "I01_IndentTwo.docx", null, [Paragraph("首行缩进两字符", firstLineCharacters: 2)]);
        Check("I01", "表格首行缩进 2 字符、规则 2 字符，不生成问题", () =>
            TableIndentIssues(Audit(i01, TableIndentRules(true))).Count == 0);
        string i02 = CreateTableDocument(root, "I02_IndentZero.docx", null, [Paragraph("首行缩进零字符", firstLineCharacters: 0)]);
        // An explicit zero still writes firstLineChars="0"; the expected Actual text is "0.00字符"
        // on paragraph index 1.
        Check("I02", "表格首行缩进 0 字符、规则 2 字符，生成问题", () =>
            HasOnlyTableIndentIssue(Audit(i02, TableIndentRules(true)), "首行缩进零字符", "0.00字符", 1));
        string i03 = CreateTableDocument(root, "I03_IndentOne.docx", null, [Paragraph("首行缩进一字符", firstLineCharacters: 1)]);
        Check("I03", "表格首行缩进 1 字符、规则 2 字符，生成问题", () =>
            HasOnlyTableIndentIssue(Audit(i03, TableIndentRules(true)), "首行缩进一字符", "1.00字符", 1));
        string i04 = CreateTableDocument(root, "I04_MultipleCellParagraphs.docx", null, [
            Paragraph("第一段正确", firstLineCharacters: 2),
            Paragraph("第二段错误", firstLineCharacters: 0),
            Paragraph("第三段正确", firstLineCharacters: 2)]);
        // Issue indices are 1-based (table 1, row 1, cell 1, paragraph 2), while the Locator is
        // 0-based (CellParagraphIndex 1); both point at the middle paragraph. The exported file
        // must contain exactly one comment.
        Check("I04", "同一单元格 2/0/2，只报告并批注第二段", () =>
        {
            var issues = TableIndentIssues(Audit(i04, TableIndentRules(true)));
            string output = Path.Combine(root, "I04_审核批注版.docx");
            var export = WordCommentExportService.Generate(i04, issues, output);
            return issues.Count == 1 && issues[0].SourceText == "第二段错误" &&
                issues[0].TableIndex == 1 && issues[0].RowIndex == 1 && issues[0].CellIndex == 1 &&
                issues[0].ParagraphIndex == 2 && issues[0].Locator is { TableIndex: 0, RowIndex: 0, CellIndex: 0, CellParagraphIndex: 1, IsPreciselyLocated: true } &&
                export.IsComplete && export.AddedCommentCount == 1 && CountComments(output) == 1;
        });

        string i05 = CreateTableDocument(root, "I05_BodyOn_TableOff.docx", null, [Paragraph("表格规则关闭", firstLineCharacters: 0)]);
        Check("I05", "正文首行缩进开启、表格首行缩进关闭，表格不审核", () =>
        {
            // The body rule is switched on with the same 2.00 value, but only
            // TABLE_FIRST_LINE_INDENT issues are counted, so any body issue does not affect this
            // case.
            var rules = TableIndentRules(false); rules.Body.CheckFirstLineIndent = true; rules.Body.FirstLineIndent = "2.00";
            return TableIndentIssues(Audit(i05, rules)).Count == 0;
        });
        string i06 = CreateTableDocument(root, "I06_BodyOff_TableOn.docx", null, [Paragraph("表格规则开启", firstLineCharacters: 0)]);
        Check("I06", "正文首行缩进关闭、表格首行缩进开启，表格正常审核", () =>
            HasOnlyTableIndentIssue(Audit(i06, TableIndentRules(true)), "表格规则开启", "0.00字符", 1));

        // Exports the profile to JSON and reads it back, then checks that the table switch and
        // value survive while the body switch stays off.
        Check("I07", "规则方案 JSON 导出后读取，表格首行缩进开关和值保持独立", () =>
        {
            var path = Path.Combine(root, "I07_规则方案.json");
            var rules = TableIndentRules(true); rules.Table.FirstLineIndent = "2.00"; rules.Body.CheckFirstLineIndent = false;
            RuleProfileService.Export(new RuleProfileDocument { ProfileId = Guid.NewGuid(), ProfileName = "表格首行缩进导入导出验证", Rules = rules }, path);
            var loaded = RuleProfileService.ReadDocument(path);
            return loaded.Rules.Table.CheckFirstLineIndent && loaded.Rules.Table.FirstLineIndent == "2.00" && !loaded.Rules.Body.CheckFirstLineIndent;
        });

        // Same round trip as I07, but the Body settings are left at their defaults.
        Check("I08", "已保存方案在重新读取（程序重启恢复路径）后保留表格首行缩进设置", () =>
        {
            var path = Path.Combine(root, "I08_重启恢复方案.json");
            var document = new RuleProfileDocument { ProfileId = Guid.NewGuid(), ProfileName = "表格首行缩进重启恢复验证", Rules = TableIndentRules(true) };
            document.Rules.Table.FirstLineIndent = "2.00";
            RuleProfileService.Export(document, path);
            var restarted = RuleProfileService.ReadDocument(path);
            return restarted.Rules.Table.CheckFirstLineIndent && restarted.Rules.Table.FirstLineIndent == "2.00";
        });

        // Writes only hangingChars="200" and no firstLineChars, so the expected result is a
        // 0.00-character first-line indent reported as a problem.
        string i09 = CreateTableDocument(root, "I09_HangingIndent.docx", null, [Paragraph("悬挂缩进不是首行缩进", hangingCharacters: 2)]);
        Check("I09", "悬挂缩进不能被误认为首行缩进", () =>
            HasOnlyTableIndentIssue(Audit(i09, TableIndentRules(true)), "悬挂缩进不是首行缩进", "0.00字符", 1));

        // Issues are not filtered here: with the table left-aligned and the paragraph
        // left-aligned, exactly the two rules switched on must each report once.
        string p01 = CreateTableDocument(root, "P01_ParagraphAndOverallAlignment.docx", "left", [Paragraph("同段两类对齐规则", paragraphAlignment: JustificationValues.Left)]);
        Check("P01", "文字段落对齐和表格整体对齐均为左对齐时，生成两个独立 Issue 与两个 Word 批注", () =>
        {
            var audit = Audit(p01, TableParagraphAndOverallAlignmentRules());
            var issues = audit.Issues;
            string output = Path.Combine(root, "P01_审核批注版.docx");
            var export = WordCommentExportService.Generate(p01, issues, output);
            string commentText = ReadCommentText(output);
            string html = HtmlSummaryExportService.BuildHtml(audit);
            // Both sides are sorted before comparing, so issue order does not matter. Distinct
            // IssueCode and LocationKey values, a DuplicateCount of 1 and a zero merge count show
            // that the two issues were kept apart and not merged. The comment text and the HTML
            // must carry both rule labels.
            return issues.Count == 2 &&
                issues.Select(issue => issue.RuleId).OrderBy(value => value)
                    .SequenceEqual(new[] { "TABLE_ALIGNMENT", "TABLE_HORIZONTAL_ALIGNMENT" }.OrderBy(value => value)) &&
                issues.Select(issue => issue.IssueCode).Distinct(StringComparer.Ordinal).Count() == 2 &&
                issues.Select(issue => issue.LocationKey).Distinct(StringComparer.Ordinal).Count() == 2 &&
                issues.All(issue => issue.DuplicateCount == 1 && issue.Locator?.IsPreciselyLocated == true) &&
                export.IsComplete && export.AddedCommentCount == 2 && export.MergedIssueCount == 0 && CountComments(output) == 2 &&
                !commentText.Contains("相同问题合并数量", StringComparison.Ordinal) &&
                commentText.Contains("【表格文字段落对齐】", StringComparison.Ordinal) &&
                commentText.Contains("【表格整体对齐】", StringComparison.Ordinal) &&
                html.Contains("表格文字段落对齐", StringComparison.Ordinal) &&
                html.Contains("表格整体对齐", StringComparison.Ordinal);
        });

        // The cell gets vAlign top while the rule expects vertical centering, so one cell produces
        // two issues under different rules.
        string p02 = CreateTableDocumentWithCells(root, "P02_ParagraphAndVerticalAlignment.docx", null, [
            Cell(TableVerticalAlignmentValues.Top, Paragraph("段落左对齐且单元格顶部对齐", paragraphAlignment: JustificationValues.Left))]);
        Check("P02", "文字段落左对齐和单元格顶部对齐生成两个不同规则的精准批注", () =>
        {
            var issues = Audit(p02, TableParagraphAndVerticalAlignmentRules()).Issues;
            string output = Path.Combine(root, "P02_审核批注版.docx");
            var export = WordCommentExportService.Generate(p02, issues, output);
            string commentText = ReadCommentText(output);
            return issues.Count == 2 &&
                issues.Any(issue => issue.RuleId == "TABLE_HORIZONTAL_ALIGNMENT" && issue.Actual == "左对齐") &&
                issues.Any(issue => issue.RuleId == "TABLE_VERTICAL_ALIGNMENT" && issue.Actual == "顶部对齐") &&
                issues.Select(issue => issue.IssueCode).Distinct(StringComparer.Ordinal).Count() == 2 &&
                issues.All(issue => issue.DuplicateCount == 1 && issue.TableIndex == 1 && issue.RowIndex == 1 && issue.CellIndex == 1) &&
                export.IsComplete && export.AddedCommentCount == 2 && export.MergedIssueCount == 0 && CountComments(output) == 2 &&
                !commentText.Contains("相同问题合并数量", StringComparison.Ordinal) &&
                commentText.Contains("【表格文字段落对齐】", StringComparison.Ordinal) &&
                commentText.Contains("【表格垂直对齐】", StringComparison.Ordinal);
        });

        string p03 = CreateTableDocumentWithCells(root, "P03_TwoCellsParagraphAlignment.docx", null, [
            Cell(null, Paragraph("第一单元格左对齐", paragraphAlignment: JustificationValues.Left)),
            Cell(null, Paragraph("第二单元格左对齐", paragraphAlignment: JustificationValues.Left))]);
        Check("P03", "两个不同单元格的文字段落对齐错误分别保留和分别批注", () =>
        {
            // Filtered to the paragraph alignment rule. The two issues must sit in cells 1 and 2
            // (1-based), which the Locator gives as 0 and 1.
            var issues = Audit(p03, TableParagraphAlignmentRules()).Issues.Where(issue => issue.RuleId == "TABLE_HORIZONTAL_ALIGNMENT").ToList();
            string output = Path.Combine(root, "P03_审核批注版.docx");
            var export = WordCommentExportService.Generate(p03, issues, output);
            string commentText = ReadCommentText(output);
            return issues.Count == 2 &&
                issues.Select(issue => issue.CellIndex).OrderBy(value => value).SequenceEqual(new[] { 1, 2 }) &&
                issues.Select(issue => issue.Locator?.CellIndex).OrderBy(value => value).SequenceEqual(new int?[] { 0, 1 }) &&
                issues.All(issue => issue.DuplicateCount == 1 && issue.ParagraphIndex == 1) &&
                export.IsComplete && export.AddedCommentCount == 2 && export.MergedIssueCount == 0 && CountComments(output) == 2 &&
                !commentText.Contains("相同问题合并数量", StringComparison.Ordinal);
        });

        // Two cells in one row: the first has a zero indent and the second the correct two
        // characters, so only the first should be flagged.
        string p04 = CreateTableDocumentWithCells(root, "P04_IndentOneCellOnly.docx", null, [
            Cell(null, Paragraph("首行缩进错误单元格", firstLineCharacters: 0)),
            Cell(null, Paragraph("首行缩进正确单元格", firstLineCharacters: 2))]);
        Check("P04", "表格首行缩进只对实际错误的单元格段落生成精准批注", () =>
        {
            var issues = TableIndentIssues(Audit(p04, TableIndentRules(true)));
            string output = Path.Combine(root, "P04_审核批注版.docx");
            var export = WordCommentExportService.Generate(p04, issues, output);
            string commentText = ReadCommentText(output);
            // The single paragraph of the first cell gives ParagraphIndex 1 in the issue and
            // CellParagraphIndex 0 in the Locator.
            return issues.Count == 1 && issues[0].SourceText == "首行缩进错误单元格" && issues[0].Actual == "0.00字符" &&
                issues[0].TableIndex == 1 && issues[0].RowIndex == 1 && issues[0].CellIndex == 1 && issues[0].ParagraphIndex == 1 &&
                issues[0].Locator is { TableIndex: 0, RowIndex: 0, CellIndex: 0, CellParagraphIndex: 0, IsPreciselyLocated: true } &&
                export.IsComplete && export.AddedCommentCount == 1 && CountComments(output) == 1 &&
                commentText.Contains("【表格首行缩进】", StringComparison.Ordinal);
        });

        // The other self-check writes into the same root folder; only its overall Passed flag
        // feeds R01, so its own detail lines are not copied here.
        TableFontAndVerticalAlignmentRegressionSelfCheckResult protectedRegression = TableFontAndVerticalAlignmentRegressionSelfCheckService.Run(root);
        Check("R01", "K3、φ、单元格垂直居中和默认顶端对齐既有回归全部通过", () => protectedRegression.Passed);

        string report = Path.Combine(root, "TableAlignmentAndIndentRegressionReport.txt");
        // UTF8Encoding(true) writes a byte-order mark at the start of the report.
        File.WriteAllLines(report, details, new UTF8Encoding(true));
        return new TableAlignmentAndIndentRegressionSelfCheckResult(details.Count, passed, details, root, report);

        // A local function, so it can add to details and increment passed from the enclosing Run.
        void Check(string testId, string description, Func<bool> assertion)
        {
            bool passedCheck;
            string suffix = string.Empty;
            // Any exception thrown inside an assertion is turned into a failure, with the
            // exception type and message appended in full-width parentheses; one bad case does not
            // stop the later ones.
            try { passedCheck = assertion(); }
            catch (Exception exception) { passedCheck = false; suffix = $"（{exception.GetType().Name}: {exception.Message}）"; }
            details.Add($"{testId}：{description}：{(passedCheck ? "通过" : "失败")}{suffix}");
            if (passedCheck) passed++;
        }
    }

    /// <summary>
    /// The nested initializer Table = { ... } sets members on the Table object the new rule set
    /// already holds; it does not create a new one.
    /// </summary>
    private static AuditRuleSet TableAlignmentRules(string expected) => new() { Table = { CheckTableAlignment = true, TableAlignment = expected } };
    private static AuditRuleSet TableParagraphAlignmentRules() => new() { Table = { CheckHorizontalAlignment = true, HorizontalAlignment = "居中对齐" } };
    /// <summary>
    /// Starts from the paragraph alignment rules and adds the overall alignment check, so both
    /// table rules are active in one run.
    /// </summary>
    private static AuditRuleSet TableParagraphAndOverallAlignmentRules()
    {
        var rules = TableParagraphAlignmentRules();
        rules.Table.CheckTableAlignment = true;
        rules.Table.TableAlignment = "居中";
        return rules;
    }
    /// <summary>
    /// Pairs paragraph alignment with a vertical-centering expectation; used by P02.
    /// </summary>
    private static AuditRuleSet TableParagraphAndVerticalAlignmentRules()
    {
        var rules = TableParagraphAlignmentRules();
        rules.Table.CheckVerticalAlignment = true;
        rules.Table.VerticalAlignment = "垂直居中";
        return rules;
    }
    /// <summary>
    /// The indent value is a string, "2.00", matching the text form that I07 and I08 compare after
    /// the JSON round trip.
    /// </summary>
    private static AuditRuleSet TableIndentRules(bool enabled) => new() { Table = { CheckFirstLineIndent = enabled, FirstLineIndent = "2.00" } };

    /// <summary>
    /// Blocks on the async audit with no cancellation; the engine is constructed with null and
    /// given a null third argument.
    /// </summary>
    private static AuditRunResult Audit(string path, AuditRuleSet rules) => new WordAuditEngine(null)
        .RunAsync(path, rules, null, CancellationToken.None).GetAwaiter().GetResult();

    private static List<AuditIssue> TableAlignmentIssues(AuditRunResult audit) =>
        audit.Issues.Where(issue => issue.RuleId == "TABLE_ALIGNMENT").ToList();

    private static List<AuditIssue> TableIndentIssues(AuditRunResult audit) =>
        audit.Issues.Where(issue => issue.RuleId == "TABLE_FIRST_LINE_INDENT").ToList();

    /// <summary>
    /// Passes only when exactly one table indent issue exists and it matches the text, the Actual
    /// string and the 1-based paragraph index, and it is precisely located.
    /// </summary>
    private static bool HasOnlyTableIndentIssue(AuditRunResult audit, string sourceText, string actual, int paragraphIndex)
    {
        var issues = TableIndentIssues(audit);
        return issues.Count == 1 && issues[0].SourceText == sourceText && issues[0].Actual == actual &&
            issues[0].ParagraphIndex == paragraphIndex && issues[0].Locator?.IsPreciselyLocated == true;
    }
    /// <summary>
    /// Opens the file read-only and returns 0 when there is no comments part or comments element.
    /// </summary>
    private static int CountComments(string path)
    {
        using var document = WordprocessingDocument.Open(path, false);
        return document.MainDocumentPart?.WordprocessingCommentsPart?.Comments?.Elements<Comment>().Count() ?? 0;
    }

    /// <summary>
    /// Joins every comment's inner text with no separator; this is enough for the Contains checks
    /// made on the result.
    /// </summary>
    private static string ReadCommentText(string path)
    {
        using var document = WordprocessingDocument.Open(path, false);
        return string.Concat(document.MainDocumentPart?.WordprocessingCommentsPart?.Comments?.Elements<Comment>()
            .Select(comment => comment.InnerText) ?? Enumerable.Empty<string>());
    }

    /// <summary>
    /// Puts every paragraph into a single cell of a single-row table. SectionProperties comes after
    /// the table, at the end of the body.
    /// </summary>
    private static string CreateTableDocument(string root, string fileName, string? tableAlignment, IEnumerable<Paragraph> paragraphs)
    {
        string path = Path.Combine(root, fileName);
        using var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var mainPart = document.AddMainDocumentPart();
        var tableProperties = new TableProperties();
        if (!string.IsNullOrWhiteSpace(tableAlignment))
        {
            var justification = new TableJustification();
            // The raw attribute lets any string land in w:val unchanged.
            justification.SetAttribute(new OpenXmlAttribute("w", "val", WordNamespace, tableAlignment));
            tableProperties.Append(justification);
        }
        var cell = new TableCell();
        foreach (var paragraph in paragraphs) cell.Append(paragraph);
        var body = new Body(new Table(tableProperties, new TableRow(cell)), new SectionProperties());
        mainPart.Document = new Document(body);
        mainPart.Document.Save();
        return path;
    }

    /// <summary>
    /// Same layout as CreateTableDocument, but the caller supplies whole cells, so one row can hold
    /// several cells, each with its own properties.
    /// </summary>
    private static string CreateTableDocumentWithCells(string root, string fileName, string? tableAlignment, IEnumerable<TableCell> cells)
    {
        string path = Path.Combine(root, fileName);
        using var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var mainPart = document.AddMainDocumentPart();
        var tableProperties = new TableProperties();
        if (!string.IsNullOrWhiteSpace(tableAlignment))
        {
            var justification = new TableJustification();
            justification.SetAttribute(new OpenXmlAttribute("w", "val", WordNamespace, tableAlignment));
            tableProperties.Append(justification);
        }
        var body = new Body(new Table(tableProperties, new TableRow(cells)), new SectionProperties());
        mainPart.Document = new Document(body);
        mainPart.Document.Save();
        return path;
    }

    /// <summary>
    /// The cell properties element is appended before the paragraphs even when empty; a null
    /// alignment adds no vAlign element.
    /// </summary>
    private static TableCell Cell(TableVerticalAlignmentValues? verticalAlignment, params Paragraph[] paragraphs)
    {
        var properties = new TableCellProperties();
        if (verticalAlignment is { } value)
            properties.Append(new TableCellVerticalAlignment { Val = value });
        var cell = new TableCell();
        cell.Append(properties);
        cell.Append(paragraphs);
        return cell;
    }

    private static Paragraph Paragraph(string text, double? firstLineCharacters = null, double? hangingCharacters = null, JustificationValues? paragraphAlignment = null)
    {
        var properties = new ParagraphProperties();
        // An ind element is created only when a value is given, but a given zero still writes the
        // attribute explicitly.
        if (firstLineCharacters is not null || hangingCharacters is not null)
        {
            var indentation = new Indentation();
            if (firstLineCharacters is not null)
                indentation.SetAttribute(new OpenXmlAttribute("w", "firstLineChars", WordNamespace,
                    (firstLineCharacters.Value * 100d).ToString("0", System.Globalization.CultureInfo.InvariantCulture)));
            if (hangingCharacters is not null)
                indentation.SetAttribute(new OpenXmlAttribute("w", "hangingChars", WordNamespace,
                    (hangingCharacters.Value * 100d).ToString("0", System.Globalization.CultureInfo.InvariantCulture)));
            properties.Append(indentation);
        }
        // The jc element is appended after ind when both are present.
        if (paragraphAlignment is { } alignment)
            properties.Append(new Justification { Val = alignment });
        return new Paragraph(properties, new Run(new Text(text)));
    }
}
