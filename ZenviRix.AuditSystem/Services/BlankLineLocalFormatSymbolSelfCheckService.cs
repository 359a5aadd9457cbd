/*
 * Runs a regression self-check of blank-line, local-format, symbol-font and whitespace auditing
 * against Word documents it generates in a new timestamped folder. Run builds a main sample and
 * audits it through eight separately configured passes, which are held together in an AuditBundle.
 * It then asserts on the resulting issue lists and on a Word comment export of five chosen issues.
 * Further assertions cover three smaller generated documents: table-cell blanks, vertical merges
 * and whitespace characters. The sample is audited five times, and every signature and issue count
 * must match while its SHA-256 stays the same. Each assertion adds a numbered line that goes into
 * a UTF-8 report and the returned result.
 */
using System.Security.Cryptography;
using System.Text;
using ZenviRix.AuditSystem.Models;
using ZenviRix.AuditSystem.Word;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using V = DocumentFormat.OpenXml.Vml;

namespace ZenviRix.AuditSystem.Services;

public static class BlankLineLocalFormatSymbolSelfCheckService
{
    /// <summary>
    /// Equals the number of Assert calls made in Run: 3 blank-line, 16 local-format, 9 symbol, 3
    /// comment-export, 7 table-blank, 4 vertical-merge, 4 whitespace and 1 stability check, which
    /// is 47.
    /// </summary>
    private const int ExpectedCount = 47;

    public static BlankLineLocalFormatSymbolSelfCheckResult Run(string diagnosticsDirectory)
    {
        // Holds one numbered line per assertion in call order, so the number in each line is its
        // position in this list. Any assertion-count mismatch message is appended after these
        // lines.
        var details = new List<string>();
        // Only assertions that returned true are counted here. Exceptions and false results both
        // leave it unchanged.
        var passed = 0;
        void Assert(string group, string name, Func<bool> assertion)
        {
            bool result;
            // A throwing assertion counts as failed and records the exception, so the remaining
            // checks still run.
            try { result = assertion(); } catch (Exception exception) { details.Add($"{details.Count + 1}. [{group}] {name}：失败（{exception.GetType().Name}: {exception.Message}）"); return; }
            // The line number is taken before the add, so the first assertion is numbered 1 and
            // the forty-seventh is numbered 47.
            details.Add($"{details.Count + 1}. [{group}] {name}：{(result ? "通过" : "失败")}");
            if (result) passed++;
        }

        // A millisecond timestamp gives each run its own folder, so earlier samples and reports
        // are never overwritten.
        var directory = Path.Combine(diagnosticsDirectory, "BlankLineLocalFormatSymbol_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfff"));
        Directory.CreateDirectory(directory);
        var sample = Path.Combine(directory, "BlankLineLocalFormatSymbolSample.docx");
        var report = Path.Combine(directory, "SelfCheckReport.txt");
        CreateSampleDocument(sample);
        // Hashed right after creation and before any audit opens the file. The stability assertion
        // later compares against this value to show that the repeated read-only audits and the
        // comment export left the sample's bytes unchanged.
        var originalHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(sample)));

        var signatures = new List<string>();
        var repeatedIssueCounts = new List<int>();
        AuditRunResult exportAudit;
        using (var bundle = AuditSample(sample))
        {
            // The resolver comes from the sample's main part, so its defaults are the sample's 宋体
            // and 24 half-point document defaults. It is only used by the IsSymbolMismatch checks
            // below.
            var resolver = EffectiveFormattingResolver.GetOrCreate(bundle.MainPart);
            // Issues are matched to a sample paragraph by the paragraph's exact source text, so
            // the sample texts must stay distinct from one another.
            IEnumerable<AuditIssue> IssuesOf(List<AuditIssue> issues, string sourceText) => issues.Where(issue => issue.SourceText == sourceText);
            // True only when exactly one issue exists for that paragraph text and it covers
            // exactly the given character string at the given offset. For "正常临正常" with "临" at
            // start 2, a second issue or a range of length 2 fails the check.
            bool OnlyCharacter(List<AuditIssue> issues, string sourceText, string character, int start) =>
                IssuesOf(issues, sourceText).ToList() is [{ } single] && single.OriginalCharacter == character && single.CharacterStart == start && single.CharacterLength == character.Length;

            // The sample puts one empty paragraph between its first two tables. It should be the
            // only top-level blank-paragraph issue.
            Assert("真实空行", "两个表格之间的空段落报告为真实空行", () => bundle.BlankIssues.Count(issue => issue.TargetType == "BlankParagraph") == 1);
            Assert("真实空行", "单元格内两段文字之间的空段落只报告一次", () => bundle.BlankIssues.Count(issue => issue.TargetType == "TableCellParagraph") == 1);
            // The cell holds "正常段落A", an empty paragraph and "正常段落B", so the blank paragraph is
            // the cell's second paragraph and has index 1.
            Assert("真实空行", "表格单元格空行定位到第2个单元格段落", () => bundle.BlankIssues.Single(issue => issue.TargetType == "TableCellParagraph").Locator is { CellParagraphIndex: 1 });

            Assert("局部格式", "正文局部11磅只报告异常字符", () => OnlyCharacter(bundle.BodySizeIssues, "正常临正常", "临", 2));
            // Under the 四号 rule the whole paragraph is in 22 half-points, so the expected issue
            // starts at 0 and covers all five characters rather than one issue per character.
            Assert("局部格式", "整段四号要求下整段十一磅作为一个范围报告", () => OnlyCharacter(bundle.BodyFourSizeIssues, "整段十一磅", "整段十一磅", 0));
            // "大部正常" and "局部" are in 28 half-points and only "两个" is in 22. "大部正常" is four
            // characters long, so the expected range starts at 4 with length 2.
            Assert("局部格式", "大部四号段落只报告局部两个字符", () => OnlyCharacter(bundle.BodyFourSizeIssues, "大部正常两个局部", "两个", 4));
            Assert("局部格式", "单个异常字符夹在正确字符之间只报告该字符", () => OnlyCharacter(bundle.BodyFourSizeIssues, "甲乙丙", "乙", 1));
            // This paragraph's mark properties carry size 22 while its only run is correct.
            // Reporting it would mean the paragraph mark was treated as a visible character.
            Assert("局部格式", "段落标记字号不参与可见字符审核", () => !IssuesOf(bundle.BodySizeIssues, "段落标记正常").Any());
            // The trailing run has size 22 but holds an empty string, so it has no visible
            // character to report.
            Assert("局部格式", "空Run字号不参与可见字符审核", () => !IssuesOf(bundle.BodySizeIssues, "空Run正常").Any());
            Assert("局部格式", "正文仿宋_GB2312整段报告字体", () => OnlyCharacter(bundle.BodyFontIssues, "仿宋GB测试", "仿宋GB测试", 0));
            Assert("局部格式", "标题局部11磅只报告异常字符", () => OnlyCharacter(bundle.HeadingSizeIssues, "标题临测试", "临", 2));
            Assert("局部格式", "标题仿宋_GB2312报告字体", () => IssuesOf(bundle.HeadingFontIssues, "仿宋标题").Any());
            Assert("局部格式", "正确标题不误报", () => !IssuesOf(bundle.HeadingFontIssues, "三.正常标题").Any() && !IssuesOf(bundle.HeadingSizeIssues, "三.正常标题").Any());
            // Heading paragraphs must only appear in the heading lists. Finding their text in the
            // body size or body font lists would mean they were audited twice.
            Assert("局部格式", "标题不按正文规则重复审核", () => !bundle.BodySizeIssues.Concat(bundle.BodyFontIssues).Any(issue => issue.SourceText is "标题临测试" or "仿宋标题"));
            Assert("局部格式", "表格局部11磅只报告异常字符", () => OnlyCharacter(bundle.TableSizeIssues, "表格临测试", "临", 2));
            // The issue's NodeId must equal the index node of the table cell paragraph found by
            // exact text when the bundle was built.
            Assert("局部格式", "表格局部字号问题定位到所在段落节点", () => IssuesOf(bundle.TableSizeIssues, "表格临测试").Single().NodeId == bundle.Index.FindParagraph(bundle.TableSizeParagraph)!.NodeId);
            Assert("局部格式", "表格仿宋_GB2312报告字体", () => IssuesOf(bundle.TableFontIssues, "表格仿宋测试").Any());
            Assert("局部格式", "表格文字不按正文规则重复审核", () => !bundle.BodySizeIssues.Any(issue => issue.SourceText == "表格临测试"));
            // "临" appears only once in a text box, inside VML text-box content. The NodeId
            // containing "txbxContent" is what places the issue inside the box rather than in the
            // surrounding paragraph.
            Assert("局部格式", "文本框局部11磅定位到文本框内段落", () => bundle.BodySizeIssues.Any(issue => issue.OriginalCharacter == "临" && issue.CharacterLength == 1 && issue.NodeId.Contains("txbxContent", StringComparison.Ordinal)));

            // Only the first arrow is in 仿宋_GB2312 and the second uses the correct run. "施工准备" is
            // four characters, so the flagged arrow sits at offset 4.
            Assert("符号", "中文之间仿宋箭头只报告该箭头", () => OnlyCharacter(bundle.BodyFontIssues, "施工准备→现场围挡→管线探测", "→", 4));
            // SequenceEqual also fixes the order: the arrows at offsets 1 and 3 must come back as
            // two separate issues, first one first.
            Assert("符号", "西文之间两个仿宋箭头分别报告", () => IssuesOf(bundle.BodyFontIssues, "A→B→C").Select(issue => (issue.OriginalCharacter, issue.CharacterStart)).SequenceEqual([("→", 1), ("→", 3)]));
            // Only the "." run uses 等线, and it follows the one-character "二", so the issue must be
            // at offset 1.
            Assert("符号", "标题中等线点号只报告点号", () => OnlyCharacter(bundle.HeadingFontIssues, "二.工程详细说明", ".", 1));
            // The heading text itself uses the correct font. 等线 can only come from the numbering
            // level's symbol run properties, which are defined in the numbering part created with
            // the sample.
            Assert("符号", "自动编号的等线编号符号能够检测", () => IssuesOf(bundle.HeadingFontIssues, "自动编号标题").Any(issue => issue.Actual.Contains("等线", StringComparison.Ordinal)));
            Assert("符号", "箭头→按所在字体槽判定", () => IsSymbolMismatch(resolver, "→"));
            Assert("符号", "带圈数字①按所在字体槽判定", () => IsSymbolMismatch(resolver, "①"));
            Assert("符号", "单位符号℃按所在字体槽判定", () => IsSymbolMismatch(resolver, "℃"));
            Assert("符号", "数学符号×按所在字体槽判定", () => IsSymbolMismatch(resolver, "×"));
            // Same arrow as the first symbol check, with a superscript vertical alignment added to
            // the run properties.
            Assert("符号", "上标符号仍按所在字体槽判定", () => IsSymbolMismatch(resolver, "→", superscript: true));

            // The first bundle's signature and count seed the lists, so five audits are compared.
            signatures.Add(Signature(bundle));
            // The first bundle's signature and count are recorded here, and the loop below adds
            // four more, so five audits are compared in total.
            repeatedIssueCounts.Add(bundle.AllIssues.Count);
            // The export issues are picked while this bundle is still open. After this block the
            // document is disposed.
            exportAudit = BuildFiveIssueExportResult(bundle, sample);
        }

        // Starts at 1 because the first audit already ran above. Each repeat opens and disposes
        // its own read-only document.
        for (var repeat = 1; repeat < 5; repeat++)
        {
            using var repeated = AuditSample(sample);
            signatures.Add(Signature(repeated));
            repeatedIssueCounts.Add(repeated.AllIssues.Count);
        }

        var commentPath = Path.Combine(directory, "BlankLineLocalFormatSymbol_审核批注版.docx");
        // Merging of same-location issues is turned off, so the following assertion expects
        // exactly one added comment per exported issue, five in all.
        var export = WordCommentExportService.Generate(sample, exportAudit.Issues, commentPath, new WordCommentExportOptions { MergeSameLocationIssues = false });
        Assert("批注输出", "5个问题全部写入Word批注", () => export.IsComplete && export.CommentedIssueCount == 5 && export.AddedCommentCount == 5);
        // Reopens the exported copy and reads the text inside each comment range of that
        // paragraph. A single range holding only "两个" means the comment did not spread over the
        // whole run or paragraph.
        Assert("批注输出", "局部字号批注只覆盖两个字符", () => CommentedTexts(commentPath, "大部正常两个局部").SequenceEqual(["两个"]));
        Assert("批注输出", "标题点号批注只覆盖点号", () => CommentedTexts(commentPath, "二.工程详细说明").SequenceEqual(["."]));

        var tableCellPath = Path.Combine(directory, "TableCellBlankCoverage.docx");
        CreateTableCellBlankCoverageDocument(tableCellPath);
        // The helper classifies each cell's direct paragraphs itself and also runs the full audit
        // engine, so classifier output and reported issues can be compared per cell.
        var tableCells = RunTableCellBlankCoverage(tableCellPath);
        // Cells 0, 1 and 2 hold a blank at the start, middle and end of the cell, at paragraph
        // indexes 0, 1 and 1.
        Assert("表格空行", "单元格开头、中间、末尾空行均为真实空行", () => IsClassification(tableCells, 0, 0, BlankParagraphKind.RealBlankParagraph) && IsClassification(tableCells, 1, 1, BlankParagraphKind.RealBlankParagraph) && IsClassification(tableCells, 2, 1, BlankParagraphKind.RealBlankParagraph));
        // Cell 3 has its blanks at indexes 1 and 2, and cell 4 has its blanks at indexes 1 to 3,
        // after one line of text.
        Assert("表格空行", "连续两个和三个空行逐个为真实空行", () => Enumerable.Range(1, 2).All(paragraph => IsClassification(tableCells, 3, paragraph, BlankParagraphKind.RealBlankParagraph)) && Enumerable.Range(1, 3).All(paragraph => IsClassification(tableCells, 4, paragraph, BlankParagraphKind.RealBlankParagraph)));
        Assert("表格空行", "完全空白单元格为真实空行", () => IsClassification(tableCells, 6, 0, BlankParagraphKind.RealBlankParagraph));
        // Paragraph indexes count only the cell's direct paragraphs, so the paragraph following a
        // nested table in cells 7 and 8 is index 0.
        Assert("表格空行", "嵌套表格后的必需段落为结构段落", () => IsClassification(tableCells, 7, 0, BlankParagraphKind.NestedTableStructuralParagraph) && IsClassification(tableCells, 8, 0, BlankParagraphKind.NestedTableStructuralParagraph));
        Assert("表格空行", "嵌套表格后的额外空行为真实空行", () => IsClassification(tableCells, 8, 1, BlankParagraphKind.RealBlankParagraph));
        // Per cell, the number of reported positions must equal the number of RealBlankParagraph
        // kinds. In total, cells 0 to 8 are expected to give 1, 1, 1, 2, 3, 1, 1, 0 and 1 issues,
        // which is 11.
        Assert("表格空行", "每个单元格报告数与真实空行数一致", () => Enumerable.Range(0, tableCells.Classifications.Count).All(cell => CountReported(tableCells, cell) == tableCells.Classifications[cell].Count(kind => kind == BlankParagraphKind.RealBlankParagraph)) && tableCells.Issues.Count == 11);
        // An issue without a Locator, or one whose cell:paragraph key was not recorded from the
        // index, fails the whole assertion.
        Assert("表格空行", "表格空行问题定位到对应段落节点", () => tableCells.Issues.All(issue => issue.Locator is { } locator && tableCells.NodeIdsByPosition.TryGetValue(PositionKey(locator.CellIndex, locator.CellParagraphIndex), out var nodeId) && nodeId == issue.NodeId));

        var verticalMergePath = Path.Combine(directory, "VerticalMergeBlankCoverage.docx");
        CreateVerticalMergeBlankCoverageDocument(verticalMergePath);
        var verticalMerge = RunVerticalMergeBlankCoverage(verticalMergePath);
        // Row 0 restarts a vertical merge and holds only an empty paragraph. It is expected to
        // count as a real blank cell with one issue.
        Assert("纵向合并", "合并起始空单元格按完全空白单元格报告", () => verticalMerge is { RestartKind: BlankParagraphKind.RealBlankParagraph, RestartIssueCount: 1 });
        Assert("纵向合并", "显式continue单元格不报告空行", () => verticalMerge is { ExplicitContinueKind: BlankParagraphKind.TableMergeContinuationParagraph, ExplicitContinueIssueCount: 0 });
        // Row 2's vMerge element carries no val attribute, which OOXML treats as continue, so it
        // must classify like the explicit continue in row 1.
        Assert("纵向合并", "未写val的vMerge按continue处理且不报告", () => verticalMerge is { ImplicitContinueKind: BlankParagraphKind.TableMergeContinuationParagraph, ImplicitContinueIssueCount: 0 });
        // Row 3 is an ordinary cell with an empty paragraph between two texts, so exactly one
        // issue is expected on that row.
        Assert("纵向合并", "普通单元格文字之间的空行照常报告", () => verticalMerge.OrdinaryTableBlankIssueCount == 1);

        var whitespace = RunWhitespaceCoverage(Path.Combine(directory, "WhitespaceCoverage.docx"));
        Assert("空白字符", "单个普通空格报告且只有一条", () => whitespace.Issues.Count(issue => issue.SourceText == "工[空格]期") == 1);
        Assert("空白字符", "连续普通空格合并为一条", () => whitespace.Issues.Count(issue => issue.SourceText == "文字[空格×3]文本") == 1);
        // Six paragraphs give one issue each: the single space, the run of three spaces counted
        // once, and the four other whitespace kinds. That is why the total must be 6.
        Assert("空白字符", "不间断、全角、Tab和零宽空白各报告一条", () => new[] { "甲[不间断空格]乙", "甲[全角空格]乙", "甲[Tab]乙", "甲[零宽空格]乙" }.All(text => whitespace.Issues.Count(issue => issue.SourceText == text) == 1) && whitespace.Issues.Count == 6);
        Assert("空白字符", "空格批注完整写入且只覆盖空格", () => whitespace.CommentExportComplete && whitespace.ExactCommentRange && whitespace.CommentText.Contains("空格", StringComparison.Ordinal));

        // Requires all five signatures to be identical and all five counts to be identical. The
        // whitespace document must be unchanged by its export, and the sample's current hash must
        // still equal the hash taken before auditing.
        Assert("稳定性", "同一文件连续5次结果一致且原Word Hash不变", () => signatures.Distinct(StringComparer.Ordinal).Count() == 1 && repeatedIssueCounts.Distinct().Count() == 1 && whitespace.SourceUnchanged && Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(sample))) == originalHash);

        // A run whose assertion count differs from ExpectedCount can never report a full pass.
        var countPassed = details.Count == ExpectedCount;
        // This line is appended after the numbered lines, so the details list grows by one more
        // entry.
        if (!countPassed) details.Add($"断言数量错误：期望{ExpectedCount}，实际{details.Count}。");
        // The header lines are followed by an empty line and then the numbered details. The file
        // is written as UTF-8 without a byte-order mark.
        File.WriteAllLines(report, new[] { "v13 真实空行、局部格式与符号专项回归", "结果：" + ((countPassed && passed == ExpectedCount) ? "通过" : "失败"), $"通过：{passed}/{ExpectedCount}", "连续5次问题数：" + string.Join(",", repeatedIssueCounts), "样例SHA-256：" + originalHash, string.Empty }.Concat(details), new UTF8Encoding(false));
        // On a count mismatch the reported pass count is capped just below ExpectedCount. If 48
        // assertions all passed, Math.Min(48, 46) reports 46, so a result with the wrong assertion
        // count can never read as 47 of 47.
        return new BlankLineLocalFormatSymbolSelfCheckResult(ExpectedCount, countPassed ? passed : Math.Min(passed, ExpectedCount - 1), details, sample, report, repeatedIssueCounts);
    }

    /// <summary>
    /// The text each comment range covers in the paragraph whose text is exactly paragraphText,
    /// in document order.
    /// </summary>
    private static List<string> CommentedTexts(string path, string paragraphText)
    {
        // Opened read-only. FindParagraph throws when no paragraph has exactly this text; inside
        // an Assert that records a failure.
        using var document = WordprocessingDocument.Open(path, false);
        // The paragraph is matched by the concatenation of all its Text descendants, so comment
        // markers placed between runs do not affect the match.
        var paragraph = FindParagraph(document.MainDocumentPart!.Document!.Body!, paragraphText);
        var texts = new List<string>();
        StringBuilder? current = null;
        // Walks descendants in document order. Text outside any range is skipped, a new range
        // start discards any unclosed buffer, and an end without a start is ignored.
        foreach (var element in paragraph.Descendants())
        {
            if (element is CommentRangeStart) current = new StringBuilder();
            else if (element is CommentRangeEnd && current is not null) { texts.Add(current.ToString()); current = null; }
            else if (element is Text text) current?.Append(text.Text);
        }

        return texts;
    }

    /// <summary>
    /// Keeps the opened sample document alive alongside the issue lists produced from it, so index
    /// nodes and paragraphs stay usable until Dispose closes the document.
    /// </summary>
    private sealed class AuditBundle : IDisposable
    {
        public AuditBundle(
            WordprocessingDocument document,
            MainDocumentPart mainPart,
            Body body,
            DocumentAuditIndex index,
            List<AuditIssue> blankIssues,
            List<AuditIssue> bodySizeIssues,
            List<AuditIssue> bodyFourSizeIssues,
            List<AuditIssue> bodyFontIssues,
            List<AuditIssue> tableSizeIssues,
            List<AuditIssue> tableFontIssues,
            List<AuditIssue> headingSizeIssues,
            List<AuditIssue> headingFontIssues)
        {
            Document = document;
            MainPart = mainPart;
            Body = body;
            Index = index;
            BlankIssues = blankIssues;
            BodySizeIssues = bodySizeIssues;
            BodyFourSizeIssues = bodyFourSizeIssues;
            BodyFontIssues = bodyFontIssues;
            TableSizeIssues = tableSizeIssues;
            TableFontIssues = tableFontIssues;
            HeadingSizeIssues = headingSizeIssues;
            HeadingFontIssues = headingFontIssues;
            // Resolved once here so the table NodeId assertion compares against the same Paragraph
            // instance the index was built from.
            TableSizeParagraph = FindParagraph(body, "表格临测试");
        }

        public WordprocessingDocument Document { get; }
        public MainDocumentPart MainPart { get; }
        public Body Body { get; }
        public DocumentAuditIndex Index { get; }
        public List<AuditIssue> BlankIssues { get; }
        public List<AuditIssue> BodySizeIssues { get; }
        public List<AuditIssue> BodyFourSizeIssues { get; }
        public List<AuditIssue> BodyFontIssues { get; }
        public List<AuditIssue> TableSizeIssues { get; }
        public List<AuditIssue> TableFontIssues { get; }
        public List<AuditIssue> HeadingSizeIssues { get; }
        public List<AuditIssue> HeadingFontIssues { get; }
        public Paragraph TableSizeParagraph { get; }
        /// <summary>
        /// Built as a new list on each access, in a fixed list order. Signature reorders it anyway
        /// before comparing.
        /// </summary>
        public List<AuditIssue> AllIssues => [.. BlankIssues, .. BodySizeIssues, .. BodyFourSizeIssues, .. BodyFontIssues, .. TableSizeIssues, .. TableFontIssues, .. HeadingSizeIssues, .. HeadingFontIssues];
        /// <summary>
        /// Closing the document is all Dispose does. The issue lists stay readable afterwards.
        /// </summary>
        public void Dispose() => Document.Dispose();
    }

    private static AuditBundle AuditSample(string path)
    {
        // The document is intentionally left open and handed to the returned bundle, whose Dispose
        // closes it; every caller wraps the result in using.
        var document = WordprocessingDocument.Open(path, false);
        var mainPart = document.MainDocumentPart!;
        var body = mainPart.Document!.Body!;
        // The index is built once and shared by all eight audit passes, so node ids are the same
        // across the separate issue lists.
        var index = DocumentAuditIndexBuilder.Build(document);

        // Each pass writes into its own AuditRunResult, which is what keeps the issue lists apart
        // for the per-rule assertions.
        var blankResult = new AuditRunResult();
        BasicRequirementAuditService.Audit(body, new BasicRuleSettings { CheckContinuousBlankLines = true }, blankResult, CancellationToken.None, index);

        var bodyTwelveResult = new AuditRunResult();
        // Body size is audited twice, once against 小四 and once against 四号. The sample's 28
        // half-point paragraphs are only correct under the second rule.
        BodyFormatAuditService.Audit(mainPart, body, new BodyRuleSettings { CheckFontSize = true, FontSize = "小四" }, bodyTwelveResult, CancellationToken.None, index);
        var bodyFourSizeResult = new AuditRunResult();
        BodyFormatAuditService.Audit(mainPart, body, new BodyRuleSettings { CheckFontSize = true, FontSize = "四号" }, bodyFourSizeResult, CancellationToken.None, index);
        var bodyFontResult = new AuditRunResult();
        BodyFormatAuditService.Audit(mainPart, body, new BodyRuleSettings { CheckFontName = true, FontName = "宋体" }, bodyFontResult, CancellationToken.None, index);

        var tableSizeResult = new AuditRunResult();
        TableFormatAuditService.Audit(mainPart, body, new TableRuleSettings { CheckFontSize = true, FontSize = "小四" }, tableSizeResult, CancellationToken.None, index);
        var tableFontResult = new AuditRunResult();
        TableFormatAuditService.Audit(mainPart, body, new TableRuleSettings { CheckFontName = true, FontName = "宋体" }, tableFontResult, CancellationToken.None, index);

        var headingSizeRule = new HeadingRuleSettings();
        headingSizeRule.Level1.IsEnabled = true;
        // Headings are recognised by the Word style name "标题 1", which is the name the sample
        // gives to its Heading1 style.
        headingSizeRule.Level1.RecognitionMode = "Word标题样式";
        headingSizeRule.Level1.RecognitionValue = "标题 1";
        headingSizeRule.Level1.CheckFontSize = true;
        headingSizeRule.Level1.FontSize = "小四";
        var headingSizeResult = new AuditRunResult();
        HeadingFormatAuditService.Audit(mainPart, body, headingSizeRule, headingSizeResult, CancellationToken.None, index);

        var headingFontRule = new HeadingRuleSettings();
        headingFontRule.Level1.IsEnabled = true;
        headingFontRule.Level1.RecognitionMode = "Word标题样式";
        headingFontRule.Level1.RecognitionValue = "标题 1";
        headingFontRule.Level1.CheckFontName = true;
        headingFontRule.Level1.FontName = "宋体";
        var headingFontResult = new AuditRunResult();
        HeadingFormatAuditService.Audit(mainPart, body, headingFontRule, headingFontResult, CancellationToken.None, index);

        return new AuditBundle(
            document,
            mainPart,
            body,
            index,
            blankResult.Issues,
            bodyTwelveResult.Issues,
            bodyFourSizeResult.Issues,
            bodyFontResult.Issues,
            tableSizeResult.Issues,
            tableFontResult.Issues,
            headingSizeResult.Issues,
            headingFontResult.Issues);
    }

    private static TableCellBlankCoverageResult RunTableCellBlankCoverage(string path)
    {
        // One list per cell holding the classifier's kind for each direct paragraph, in cell
        // order.
        List<IReadOnlyList<BlankParagraphKind>> classifications = [];
        Dictionary<string, string> nodeIds = new(StringComparer.Ordinal);
        using (var document = WordprocessingDocument.Open(path, false))
        {
            // Single throws unless the document holds exactly one top-level table with exactly one
            // row.
            var cells = document.MainDocumentPart!.Document!.Body!
                .Elements<Table>()
                .Single()
                .Elements<TableRow>()
                .Single()
                .Elements<TableCell>()
                .ToList();
            var index = DocumentAuditIndexBuilder.Build(document);
            for (var cellIndex = 0; cellIndex < cells.Count; cellIndex++)
            {
                // Elements rather than Descendants, so paragraphs inside nested tables are not
                // classified and do not shift the indexes.
                var kinds = cells[cellIndex].Elements<Paragraph>()
                    .Select(paragraph => BlankParagraphClassifier.Classify(paragraph).Kind)
                    .ToList();
                classifications.Add(kinds);
                foreach (var paragraph in cells[cellIndex].Elements<Paragraph>())
                {
                    var node = index.FindParagraph(paragraph);
                    if (node is not null)
                    {
                        // Keys nodes by the index's own cell and paragraph numbers. The
                        // issue-location assertion relies on these matching the Locator numbers
                        // the engine reports.
                        nodeIds[PositionKey(node.CellIndex, node.CellParagraphIndex)] = node.NodeId;
                    }
                }
            }
        }

        var settings = new AuditRuleSet();
        settings.Basic.CheckContinuousBlankLines = true;
        // Runs only after the read-only document above has been disposed. The full engine is run
        // synchronously by blocking on its task.
        var audit = new WordAuditEngine().RunAsync(path, settings).GetAwaiter().GetResult();
        var tableIssues = audit.Issues.Where(issue => issue.TargetType == "TableCellParagraph").ToList();
        // Issues without a Locator are dropped from the positions but stay in tableIssues, so they
        // still count toward the total of 11.
        var reported = tableIssues.Where(issue => issue.Locator is not null)
            .Select(issue => (issue.Locator!.CellIndex, issue.Locator.CellParagraphIndex))
            .ToList();
        return new TableCellBlankCoverageResult(classifications, tableIssues, nodeIds, reported);
    }

    /// <summary>
    /// Out-of-range indexes return false instead of throwing, so a missing cell or paragraph simply
    /// fails the assertion.
    /// </summary>
    private static bool IsClassification(
        TableCellBlankCoverageResult result,
        int cellIndex,
        int paragraphIndex,
        BlankParagraphKind expected) =>
        cellIndex >= 0
        && cellIndex < result.Classifications.Count
        && paragraphIndex >= 0
        && paragraphIndex < result.Classifications[cellIndex].Count
        && result.Classifications[cellIndex][paragraphIndex] == expected;

    private static int CountReported(TableCellBlankCoverageResult result, int cellIndex) =>
        result.ReportedPositions.Count(position => position.CellIndex == cellIndex);

    /// <summary>
    /// Builds keys like "3:2" for cell 3, paragraph 2. The same format is used when recording nodes
    /// and when looking up issue locators.
    /// </summary>
    private static string PositionKey(int cellIndex, int paragraphIndex) => $"{cellIndex}:{paragraphIndex}";

    private static AuditRunResult BuildFiveIssueExportResult(AuditBundle bundle, string path)
    {
        // Single assumes exactly one table-cell blank issue, as the earlier assertion checks. The
        // First calls below throw when their filter matches nothing.
        var blank = bundle.BlankIssues.Single(issue => issue.TargetType == "TableCellParagraph");
        var headingDot = bundle.HeadingFontIssues
            .Where(issue => issue.SourceText == "二.工程详细说明" && issue.OriginalCharacter == ".")
            .OrderBy(issue => issue.Locator?.GlobalOrder ?? int.MaxValue)
            .ThenBy(issue => issue.CharacterStart)
            .First();
        var bodyFont = bundle.BodyFontIssues
            .Where(issue => issue.SourceText == "仿宋GB测试")
            .OrderBy(issue => issue.CharacterStart)
            .First();
        var fourSize = bundle.BodyFourSizeIssues
            .Where(issue => issue.SourceText == "整段十一磅")
            .OrderBy(issue => issue.CharacterStart)
            .First();
        var partialSize = bundle.BodyFourSizeIssues
            .Where(issue => issue.SourceText == "大部正常两个局部" && issue.OriginalCharacter == "两个")
            .OrderBy(issue => issue.CharacterStart)
            .First();
        // The hash is taken from the file as it is on disk now, which is still the untouched
        // sample.
        var bytes = File.ReadAllBytes(path);
        return new AuditRunResult
        {
            SourceFilePath = path,
            SourceFileHash = Convert.ToHexString(SHA256.HashData(bytes)),
            StartedAt = DateTimeOffset.Now,
            CompletedAt = DateTimeOffset.Now,
            IsCompleted = true,
            ExecutionStatus = "完成",
            Issues = [blank, headingDot, bodyFont, fourSize, partialSize]
        };
    }

    /// <summary>
    /// Only category, source text, character, offset and length go into the signature. Node ids and
    /// messages are left out, so two audits match when they flag the same ranges.
    /// </summary>
    private static string Signature(AuditBundle bundle) =>
        string.Join("|", bundle.AllIssues.OrderBy(IssueOrder)
            .Select(issue => $"{issue.Category}:{issue.SourceText}:{issue.OriginalCharacter}:{issue.CharacterStart}:{issue.CharacterLength}"));

    /// <summary>
    /// The offset is zero-padded to eight digits so string order follows numeric order: start 3
    /// becomes "00000003" and sorts before "00000012", whereas unpadded "12" would sort before "3".
    /// </summary>
    private static string IssueOrder(AuditIssue issue) => $"{issue.Category}|{issue.SourceText}|{issue.CharacterStart:D8}";

    private static bool IsSymbolMismatch(EffectiveFormattingResolver resolver, string symbol, bool superscript = false)
    {
        // The test run has 仿宋_GB2312 in its ASCII and East Asian slots and leaves HighAnsi and
        // complex-script unset. The size is 24, and superscript is optional.
        var resolved = ResolveCharacters(resolver, symbol, Fonts("仿宋_GB2312", false), "24", superscript);
        // Passes only when exactly one visible character is resolved and its effective font name
        // equals 仿宋_GB2312, rather than the sample's 宋体 document default.
        return resolved.Count == 1 && EffectiveFormattingResolver.FontNamesEqual(resolved[0].FontName, "仿宋_GB2312");
    }

    private static IReadOnlyList<ResolvedVisibleCharacterFormatting> ResolveCharacters(
        EffectiveFormattingResolver resolver,
        string text,
        RunFonts fonts,
        string size,
        bool superscript = false)
    {
        // Size is written to both sz and szCs, so whichever size the resolver reads is the same.
        var properties = new RunProperties(
            fonts,
            new FontSize { Val = size },
            new FontSizeComplexScript { Val = size });
        if (superscript)
        {
            properties.Append(new VerticalTextAlignment { Val = VerticalPositionValues.Superscript });
        }

        // The paragraph is built in memory and never added to the document. Only the resolver sees
        // it.
        var paragraph = new Paragraph(new Run(properties, new Text(text)));
        return resolver.ResolveVisibleCharacterFormatting(paragraph);
    }

    /// <summary>
    /// First throws when no paragraph's concatenated text equals the given text. When several
    /// match, the earliest in document order is returned.
    /// </summary>
    private static Paragraph FindParagraph(Body body, string text) =>
        body.Descendants<Paragraph>().First(paragraph =>
            string.Concat(paragraph.Descendants<Text>().Select(item => item.Text)) == text);

    private static void CreateSampleDocument(string path)
    {
        // The file is written when the using scope ends at the end of this method, after both the
        // document and the numbering part have been saved.
        using var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var mainPart = document.AddMainDocumentPart();
        var stylesPart = mainPart.AddNewPart<StyleDefinitionsPart>();
        // Document defaults are 宋体 at 24 half-points, the same as CorrectRun. Unformatted text,
        // such as generated numbering, therefore matches the rules except where a run overrides
        // it.
        stylesPart.Styles = new Styles(
            new DocDefaults(
                new RunPropertiesDefault(
                    new RunPropertiesBaseStyle(
                        Fonts("宋体"),
                        new FontSize { Val = "24" },
                        new FontSizeComplexScript { Val = "24" }))),
            new Style(
                new StyleName { Val = "标题 1" },
                new BasedOn { Val = "Normal" })
            { Type = StyleValues.Paragraph, StyleId = "Heading1" });
        stylesPart.Styles.Save();
        var body = new Body();
        // Paragraph order matters only for the top-level blank check: one empty paragraph sits
        // between two tables, and every other paragraph carries text.
        body.Append(
            Table("表格一"),
            new Paragraph(),
            Table("表格二"),
            new Paragraph(CorrectRun("正常"), Run("临", Fonts("宋体"), "22"), CorrectRun("正常")),
            new Paragraph(CorrectRun("施工准备"), Run("→", Fonts("仿宋_GB2312", false), "24"), CorrectRun("现场围挡"), CorrectRun("→"), CorrectRun("管线探测")),
            new Paragraph(CorrectRun("A"), Run("→", Fonts("仿宋_GB2312", false), "24"), CorrectRun("B"), Run("→", Fonts("仿宋_GB2312", false), "24"), CorrectRun("C")),
            new Paragraph(Run("整段十一磅", Fonts("宋体"), "22")),
            new Paragraph(Run("大部正常", Fonts("宋体"), "28"), Run("两个", Fonts("宋体"), "22"), Run("局部", Fonts("宋体"), "28")),
            new Paragraph(Run("甲", Fonts("宋体"), "28"), Run("乙", Fonts("宋体"), "22"), Run("丙", Fonts("宋体"), "28")),
            new Paragraph(Run("仿宋GB测试", Fonts("仿宋_GB2312"), "24")),
            new Paragraph(
                new ParagraphProperties(new ParagraphMarkRunProperties(
                    new FontSize { Val = "22" },
                    new FontSizeComplexScript { Val = "22" })),
                CorrectRun("段落标记正常")),
            new Paragraph(CorrectRun("空Run正常"), Run(string.Empty, Fonts("宋体"), "22")),
            new Paragraph(
                new ParagraphProperties(new ParagraphStyleId { Val = "Heading1" }),
                CorrectRun("标题"), Run("临", Fonts("宋体"), "22"), CorrectRun("测试")),
            new Paragraph(
                new ParagraphProperties(new ParagraphStyleId { Val = "Heading1" }),
                CorrectRun("二"), Run(".", Fonts("等线"), "24"), CorrectRun("工程详细说明")),
            new Paragraph(
                new ParagraphProperties(new ParagraphStyleId { Val = "Heading1" }),
                CorrectRun("三.正常标题")),
            new Paragraph(
                new ParagraphProperties(new ParagraphStyleId { Val = "Heading1" }),
                Run("仿宋标题", Fonts("仿宋_GB2312"), "24")),
            new Paragraph(
                new ParagraphProperties(
                    new ParagraphStyleId { Val = "Heading1" },
                    new NumberingProperties(
                        new NumberingLevelReference { Val = 0 },
                        new NumberingId { Val = 1 })),
                CorrectRun("自动编号标题")),
            new Table(new TableRow(new TableCell(
                new Paragraph(CorrectRun("表格"), Run("临", Fonts("宋体"), "22"), CorrectRun("测试"))))),
            new Table(new TableRow(new TableCell(
                TextParagraph("正常段落A"),
                new Paragraph(),
                TextParagraph("正常段落B")))),
            new Table(new TableRow(new TableCell(
                new Paragraph(Run("表格仿宋测试", Fonts("仿宋_GB2312"), "24"))))),
            new Paragraph(new Run(new Picture(new V.Shape(new V.TextBox(new TextBoxContent(
                new Paragraph(CorrectRun("文本框"), Run("临", Fonts("宋体"), "22")))))
            {
                // The text box paragraph contains "文本框" and "临" in 22 half-points. Its "临" is what
                // the text-box location assertion looks for.
                Id = "TargetedTextBox",
                Style = "width:160pt;height:30pt"
            }))),
            new SectionProperties());
        // The document is saved before the numbering part exists. The numbering part is added and
        // saved separately below, and the heading refers to its numbering id 1.
        mainPart.Document = new Document(body);
        mainPart.Document.Save();
        var numberingPart = mainPart.AddNewPart<NumberingDefinitionsPart>();
        // One abstract definition with a single decimal level whose text is "%1.". Its symbol run
        // properties use 等线, which the automatic-numbering assertion expects to see in the
        // reported actual value.
        numberingPart.Numbering = new Numbering(
            new AbstractNum(
                new Level(
                    new StartNumberingValue { Val = 1 },
                    new NumberingFormat { Val = NumberFormatValues.Decimal },
                    new LevelText { Val = "%1." },
                    new NumberingSymbolRunProperties(Fonts("等线")))
                { LevelIndex = 0 })
            { AbstractNumberId = 1 },
            new NumberingInstance(new AbstractNumId { Val = 1 }) { NumberID = 1 });
        numberingPart.Numbering.Save();
    }

    private static VerticalMergeBlankCoverageResult RunVerticalMergeBlankCoverage(string path)
    {
        using var document = WordprocessingDocument.Open(path, false);
        // The rows are expected in the order built by CreateVerticalMergeBlankCoverageDocument:
        // restart, explicit continue, implicit continue, then an ordinary cell.
        var rows = document.MainDocumentPart!.Document!.Body!.Elements<Table>().Single().Elements<TableRow>().ToList();
        // Single throws unless rows 0 to 2 each have exactly one cell holding exactly one
        // paragraph.
        var restart = rows[0].Elements<TableCell>().Single().Elements<Paragraph>().Single();
        var explicitContinue = rows[1].Elements<TableCell>().Single().Elements<Paragraph>().Single();
        var implicitContinue = rows[2].Elements<TableCell>().Single().Elements<Paragraph>().Single();
        _ = rows[3].Elements<TableCell>().Single().Elements<Paragraph>().ElementAt(1);
        var restartKind = BlankParagraphClassifier.Classify(restart).Kind;
        var explicitKind = BlankParagraphClassifier.Classify(explicitContinue).Kind;
        var implicitKind = BlankParagraphClassifier.Classify(implicitContinue).Kind;

        var settings = new AuditRuleSet();
        settings.Basic.CheckContinuousBlankLines = true;
        var audit = new WordAuditEngine().RunAsync(path, settings).GetAwaiter().GetResult();

        // Counts table-cell blank issues whose Locator row matches. Issues without a Locator are
        // never counted.
        int CountBlankIssuesAtRow(int rowIndex) => audit.Issues.Count(issue =>
            issue.TargetType == "TableCellParagraph"
            && issue.Locator?.RowIndex == rowIndex);

        return new VerticalMergeBlankCoverageResult(
            restartKind,
            explicitKind,
            implicitKind,
            CountBlankIssuesAtRow(0),
            CountBlankIssuesAtRow(1),
            CountBlankIssuesAtRow(2),
            CountBlankIssuesAtRow(3));
    }

    private static WhitespaceCoverageResult RunWhitespaceCoverage(string path)
    {
        CreateWhitespaceCoverageDocument(path);
        // Hashed before the audit so the export step can later be shown not to have modified the
        // source file.
        var sourceHashBefore = SHA256.HashData(File.ReadAllBytes(path));
        AuditRunResult result;
        using (var document = WordprocessingDocument.Open(path, false))
        {
            var body = document.MainDocumentPart!.Document!.Body!;
            var index = DocumentAuditIndexBuilder.Build(document);
            result = new AuditRunResult();
            // Only the continuous-spaces check is enabled, so every issue here comes from
            // whitespace detection.
            BasicRequirementAuditService.Audit(
                body,
                new BasicRuleSettings
                {
                    CheckContinuousSpaces = true
                },
                result,
                CancellationToken.None,
                index);
        }

        // Post-processing runs after the document is closed. The assertions look issues up by the
        // SourceText labels present once it has run.
        AuditResultPostProcessor.Process(result);
        // SingleOrDefault throws if two issues carry this label. A missing label takes the early
        // return below.
        var representative = result.Issues.SingleOrDefault(issue => issue.SourceText == "工[空格]期");
        if (representative is null)
        {
            // Both comment flags are false and the comment text is empty, so the comment assertion
            // fails while the source-unchanged flag is still measured.
            return new WhitespaceCoverageResult(
                result.Issues,
                false,
                false,
                SHA256.HashData(File.ReadAllBytes(path)).SequenceEqual(sourceHashBefore),
                string.Empty);
        }

        // Written next to the whitespace document under a fixed name, so reruns in the same folder
        // would overwrite it.
        var commentPath = Path.Combine(
            Path.GetDirectoryName(path)!,
            "WhitespaceCoverage_审核批注版.docx");
        var exportResult = WordCommentExportService.Generate(
            path,
            [representative],
            commentPath,
            new WordCommentExportOptions
            {
                MergeSameLocationIssues = false
            });

        using var commented = WordprocessingDocument.Open(commentPath, false);
        var paragraph = commented.MainDocumentPart!.Document!.Body!
            .Descendants<Paragraph>()
            .Single(item => string.Concat(item.Descendants<Text>().Select(text => text.Text)) == "工 期");
        var children = paragraph.ChildElements.ToList();
        var rangeStart = children.FindIndex(element => element is CommentRangeStart);
        // The comment must wrap exactly one run: the first CommentRangeStart among the paragraph's
        // direct children, then a run whose text is a single space, then the CommentRangeEnd.
        var exactRange = rangeStart >= 0
            && rangeStart + 2 < children.Count
            && children[rangeStart + 1] is Run space
            && string.Concat(space.Descendants<Text>().Select(text => text.Text)) == " "
            && children[rangeStart + 2] is CommentRangeEnd;
        // Concatenates all text in the comments part. A single exported comment makes this that
        // comment's text.
        var commentText = string.Concat(commented.MainDocumentPart.WordprocessingCommentsPart!.Comments
            .Descendants<Text>()
            .Select(text => text.Text));

        return new WhitespaceCoverageResult(
            result.Issues,
            exportResult.IsComplete && exportResult.AddedCommentCount == 1,
            exactRange,
            SHA256.HashData(File.ReadAllBytes(path)).SequenceEqual(sourceHashBefore),
            commentText);
    }

    private static void CreateVerticalMergeBlankCoverageDocument(string path)
    {
        using var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var mainPart = document.AddMainDocumentPart();
        // Each cell of rows 0 to 2 holds only an empty paragraph, so merge handling alone decides
        // how they are classified.
        var table = new Table(
            new TableRow(
                new TableCell(
                    new TableCellProperties(new VerticalMerge { Val = MergedCellValues.Restart }),
                    new Paragraph())),
            new TableRow(
                new TableCell(
                    new TableCellProperties(new VerticalMerge { Val = MergedCellValues.Continue }),
                    new Paragraph())),
            new TableRow(
                new TableCell(
                    new TableCellProperties(new VerticalMerge()),
                    new Paragraph())),
            new TableRow(
                new TableCell(
                    TextParagraph("普通单元格前文"),
                    new Paragraph(),
                    TextParagraph("普通单元格后文"))));
        mainPart.Document = new Document(new Body(table));
        mainPart.Document.Save();
    }

    private static void CreateWhitespaceCoverageDocument(string path)
    {
        using var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var mainPart = document.AddMainDocumentPart();
        var body = new Body(
            new Paragraph(new Run(new Text("工 期") { Space = SpaceProcessingModeValues.Preserve })),
            new Paragraph(new Run(new Text("文字   文本") { Space = SpaceProcessingModeValues.Preserve })),
            new Paragraph(new Run(new Text("甲\u00A0乙"))),
            new Paragraph(new Run(new Text("甲\u3000乙"))),
            new Paragraph(new Run(new Text("甲")), new Run(new TabChar()), new Run(new Text("乙"))),
            new Paragraph(new Run(new Text("甲\u200B乙"))));
        mainPart.Document = new Document(body);
        mainPart.Document.Save();
    }

    private static void CreateTableCellBlankCoverageDocument(string path)
    {
        using var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var mainPart = document.AddMainDocumentPart();
        // Nine cells, numbered 0 to 8 in the coverage assertions: blank at the start, middle and
        // end; two and three trailing blanks; a blank between normal text; an entirely empty cell;
        // a nested table plus one paragraph; and a nested table plus two paragraphs.
        var table = new Table(new TableRow(
            new TableCell(
                new Paragraph(),
                TextParagraph("开头空行后文字")),
            new TableCell(
                TextParagraph("中间空行前文字"),
                new Paragraph(),
                TextParagraph("中间空行后文字")),
            new TableCell(
                TextParagraph("末尾空行前文字"),
                new Paragraph()),
            new TableCell(
                TextParagraph("连续两个空行前文字"),
                new Paragraph(),
                new Paragraph()),
            new TableCell(
                TextParagraph("连续三个空行前文字"),
                new Paragraph(),
                new Paragraph(),
                new Paragraph()),
            new TableCell(
                TextParagraph("正常段落一"),
                TextParagraph("正常段落二"),
                new Paragraph(),
                TextParagraph("正常段落三")),
            new TableCell(new Paragraph()),
            new TableCell(
                Table("嵌套表格内容"),
                new Paragraph()),
            new TableCell(
                Table("嵌套表格后额外空行"),
                new Paragraph(),
                new Paragraph())));
        mainPart.Document = new Document(new Body(table));
        mainPart.Document.Save();
    }

    /// <summary>
    /// A one-cell, one-paragraph table in the correct format. It is used to surround the top-level
    /// blank paragraph and as the nested tables in the coverage cells.
    /// </summary>
    private static Table Table(string text) => new(new TableRow(new TableCell(
        new Paragraph(CorrectRun(text)))));

    private static Paragraph TextParagraph(string text) => new(CorrectRun(text));
    private static Run CorrectRun(string text) => Run(text, Fonts("宋体"), "24");

    /// <summary>
    /// Takes the size in half-points and writes it to both sz and szCs, so "22" means 11 pt and
    /// "24" means 12 pt.
    /// </summary>
    private static Run Run(string text, RunFonts fonts, string halfPoints) =>
        new(new RunProperties(fonts, new FontSize { Val = halfPoints }, new FontSizeComplexScript { Val = halfPoints }), new Text(text));

    /// <summary>
    /// When includeHighAnsi is false, HighAnsi and ComplexScript are left null, so only the ASCII
    /// and East Asian slots name the font.
    /// </summary>
    private static RunFonts Fonts(string name, bool includeHighAnsi = true) => new()
    {
        Ascii = name,
        HighAnsi = includeHighAnsi ? name : null,
        EastAsia = name,
        ComplexScript = includeHighAnsi ? name : null
    };
}
