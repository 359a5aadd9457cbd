using System.Security.Cryptography;
using System.Text;
using ZenviRix.AuditSystem.Models;
using ZenviRix.AuditSystem.Word;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using V = DocumentFormat.OpenXml.Vml;

namespace ZenviRix.AuditSystem.Services;

public static partial class BlankLineLocalFormatSymbolSelfCheckService
{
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
            // Resolved once at construction, while the document is open. First throws if the
            // sample lacks a paragraph whose concatenated text is exactly 表格临测试.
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
        /// The collection expression builds a new list on each access, so adding to AllIssues never
        /// changes the per-rule lists.
        /// </summary>
        public List<AuditIssue> AllIssues => [.. BlankIssues, .. BodySizeIssues, .. BodyFourSizeIssues, .. BodyFontIssues, .. TableSizeIssues, .. TableFontIssues, .. HeadingSizeIssues, .. HeadingFontIssues];
        /// <summary>
        /// Only the document is owned here. The issue lists and parts stay readable after Dispose,
        /// but parts and the body must not be touched after it.
        /// </summary>
        public void Dispose() => Document.Dispose();
    }

    /// <summary>
    /// The document is opened read-only and left open inside the returned bundle, so the caller
    /// must dispose it. Each rule runs in its own AuditRunResult so that each category's issues can
    /// be asserted separately.
    /// </summary>
    private static AuditBundle AuditSample(string path)
    {
        var document = WordprocessingDocument.Open(path, false);
        var mainPart = document.MainDocumentPart!;
        var body = mainPart.Document!.Body!;
        var index = DocumentAuditIndexBuilder.Build(document);

        var blankResult = new AuditRunResult();
        BasicRequirementAuditService.Audit(body, new BasicRuleSettings { CheckContinuousBlankLines = true }, blankResult, CancellationToken.None, index);

        var bodyTwelveResult = new AuditRunResult();
        // Body size is audited twice, against 小四 and against 四号. The 28 half-point sample
        // paragraphs are wrong under the first and right under the second, so each setting flags a
        // different set.
        BodyFormatAuditService.Audit(mainPart, body, new BodyRuleSettings { CheckFontSize = true, FontSize = "小四" }, bodyTwelveResult, CancellationToken.None, index);
        var bodyFourSizeResult = new AuditRunResult();
        BodyFormatAuditService.Audit(mainPart, body, new BodyRuleSettings { CheckFontSize = true, FontSize = "四号" }, bodyFourSizeResult, CancellationToken.None, index);
        var bodyFontResult = new AuditRunResult();
        BodyFormatAuditService.Audit(mainPart, body, new BodyRuleSettings { CheckFontName = true, FontName = "宋体" }, bodyFontResult, CancellationToken.None, index);

        var tableSizeResult = new AuditRunResult();
        TableFormatAuditService.Audit(mainPart, body, new TableRuleSettings { CheckFontSize = true, FontSize = "小四" }, tableSizeResult, CancellationToken.None, index);
        var tableFontResult = new AuditRunResult();
        TableFormatAuditService.Audit(mainPart, body, new TableRuleSettings { CheckFontName = true, FontName = "宋体" }, tableFontResult, CancellationToken.None, index);

        // Headings are recognised by the style name 标题 1, which must match the StyleName given to
        // the Heading1 style in CreateSampleDocument.
        var headingSizeRule = new HeadingRuleSettings();
        headingSizeRule.Level1.IsEnabled = true;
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
        List<IReadOnlyList<BlankParagraphKind>> classifications = [];
        Dictionary<string, string> nodeIds = new(StringComparer.Ordinal);
        using (var document = WordprocessingDocument.Open(path, false))
        {
            // The coverage sample holds exactly one table with one row, and Single throws
            // otherwise. Cell positions below are indexes into that row.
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
                var kinds = cells[cellIndex].Elements<Paragraph>()
                    .Select(paragraph => BlankParagraphClassifier.Classify(paragraph).Kind)
                    .ToList();
                classifications.Add(kinds);
                foreach (var paragraph in cells[cellIndex].Elements<Paragraph>())
                {
                    var node = index.FindParagraph(paragraph);
                    if (node is not null)
                    {
                        // The key is "cell:paragraph", for example "2:1" for the second paragraph
                        // of the third cell. Paragraphs the index cannot find are left out of the
                        // map.
                        nodeIds[PositionKey(node.CellIndex, node.CellParagraphIndex)] = node.NodeId;
                    }
                }
            }
        }

        var settings = new AuditRuleSet();
        settings.Basic.CheckContinuousBlankLines = true;
        // The full engine is run synchronously on its own, separate from the direct classifier
        // calls, so classification and reported positions can be cross-checked per cell.
        var audit = new WordAuditEngine().RunAsync(path, settings).GetAwaiter().GetResult();
        var tableIssues = audit.Issues.Where(issue => issue.TargetType == "TableCellParagraph").ToList();
        var reported = tableIssues.Where(issue => issue.Locator is not null)
            .Select(issue => (issue.Locator!.CellIndex, issue.Locator.CellParagraphIndex))
            .ToList();
        return new TableCellBlankCoverageResult(classifications, tableIssues, nodeIds, reported);
    }

    /// <summary>
    /// Out-of-range cell or paragraph indexes return false instead of throwing.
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

    private static string PositionKey(int cellIndex, int paragraphIndex) => $"{cellIndex}:{paragraphIndex}";

    private static AuditRunResult BuildFiveIssueExportResult(AuditBundle bundle, string path)
    {
        // Single requires exactly one table-cell blank issue in the sample. The empty paragraph
        // between 正常段落A and 正常段落B is the only candidate; a second report or a missing one throws.
        var blank = bundle.BlankIssues.Single(issue => issue.TargetType == "TableCellParagraph");
        // The heading 二.工程详细说明 has a dot run in 等线 while the level-1 rule expects 宋体. Issues with
        // no locator sort last through int.MaxValue, so a located issue is preferred.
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
        // Picks the local 22 half-point run 两个 inside a paragraph that is otherwise 28 half-points
        // (四号). The export must mark only those two characters, not the whole paragraph.
        var partialSize = bundle.BodyFourSizeIssues
            .Where(issue => issue.SourceText == "大部正常两个局部" && issue.OriginalCharacter == "两个")
            .OrderBy(issue => issue.CharacterStart)
            .First();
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
    /// The signature is order-independent because it sorts first, so two audit runs over the same
    /// file can be compared as plain strings.
    /// </summary>
    private static string Signature(AuditBundle bundle) =>
        string.Join("|", bundle.AllIssues.OrderBy(IssueOrder)
            .Select(issue => $"{issue.Category}:{issue.SourceText}:{issue.OriginalCharacter}:{issue.CharacterStart}:{issue.CharacterLength}"));

    /// <summary>
    /// CharacterStart is zero-padded to 8 digits so the ordering stays numeric inside a string
    /// sort. For example 00000010 sorts after 00000002, while a plain "10" would sort before "2".
    /// </summary>
    private static string IssueOrder(AuditIssue issue) => $"{issue.Category}|{issue.SourceText}|{issue.CharacterStart:D8}";

    private static bool IsSymbolMismatch(EffectiveFormattingResolver resolver, string symbol, bool superscript = false)
    {
        // Only EastAsia is set to 仿宋_GB2312 here, because Fonts with includeHighAnsi false leaves
        // HighAnsi and ComplexScript null. The symbol counts as a mismatch only when it resolves
        // to exactly one visible character whose font still compares equal to 仿宋_GB2312, meaning
        // the resolver used the East Asian slot for it.
        var resolved = ResolveCharacters(resolver, symbol, Fonts("仿宋_GB2312", false), "24", superscript);
        return resolved.Count == 1 && EffectiveFormattingResolver.FontNamesEqual(resolved[0].FontName, "仿宋_GB2312");
    }

    private static IReadOnlyList<ResolvedVisibleCharacterFormatting> ResolveCharacters(
        EffectiveFormattingResolver resolver,
        string text,
        RunFonts fonts,
        string size,
        bool superscript = false)
    {
        var properties = new RunProperties(
            fonts,
            new FontSize { Val = size },
            new FontSizeComplexScript { Val = size });
        if (superscript)
        {
            properties.Append(new VerticalTextAlignment { Val = VerticalPositionValues.Superscript });
        }

        var paragraph = new Paragraph(new Run(properties, new Text(text)));
        return resolver.ResolveVisibleCharacterFormatting(paragraph);
    }

    private static Paragraph FindParagraph(Body body, string text) =>
        body.Descendants<Paragraph>().First(paragraph =>
            string.Concat(paragraph.Descendants<Text>().Select(item => item.Text)) == text);

    /// <summary>
    /// The numbering part is added after the document is saved, and the Heading1 numbered paragraph
    /// refers to NumberingId 1. Its number symbol uses 等线, which the heading font check sees
    /// alongside the 宋体 text.
    /// </summary>
    private static void CreateSampleDocument(string path)
    {
        using var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var mainPart = document.AddMainDocumentPart();
        var stylesPart = mainPart.AddNewPart<StyleDefinitionsPart>();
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
        // Defaults are 宋体 at 24 half-points (12 pt, 小四). CorrectRun repeats them explicitly, so
        // only the deliberately different runs should be flagged.
        stylesPart.Styles.Save();
        var body = new Body();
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
                // The text box gets a fixed id and size so that its local 22 half-point run sits
                // in a known, locatable container.
                Id = "TargetedTextBox",
                Style = "width:160pt;height:30pt"
            }))),
            new SectionProperties());
        mainPart.Document = new Document(body);
        mainPart.Document.Save();
        var numberingPart = mainPart.AddNewPart<NumberingDefinitionsPart>();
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
        var rows = document.MainDocumentPart!.Document!.Body!.Elements<Table>().Single().Elements<TableRow>().ToList();
        var restart = rows[0].Elements<TableCell>().Single().Elements<Paragraph>().Single();
        var explicitContinue = rows[1].Elements<TableCell>().Single().Elements<Paragraph>().Single();
        var implicitContinue = rows[2].Elements<TableCell>().Single().Elements<Paragraph>().Single();
        // The second paragraph of the fourth row is fetched only so that ElementAt throws if that
        // row does not hold at least two paragraphs; the value is discarded and no kind is
        // classified for it.
        _ = rows[3].Elements<TableCell>().Single().Elements<Paragraph>().ElementAt(1);
        var restartKind = BlankParagraphClassifier.Classify(restart).Kind;
        var explicitKind = BlankParagraphClassifier.Classify(explicitContinue).Kind;
        var implicitKind = BlankParagraphClassifier.Classify(implicitContinue).Kind;

        var settings = new AuditRuleSet();
        settings.Basic.CheckContinuousBlankLines = true;
        var audit = new WordAuditEngine().RunAsync(path, settings).GetAwaiter().GetResult();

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
        var sourceHashBefore = SHA256.HashData(File.ReadAllBytes(path));
        AuditRunResult result;
        using (var document = WordprocessingDocument.Open(path, false))
        {
            var body = document.MainDocumentPart!.Document!.Body!;
            var index = DocumentAuditIndexBuilder.Build(document);
            result = new AuditRunResult();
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

        AuditResultPostProcessor.Process(result);
        // SingleOrDefault throws if more than one issue carries this source text, so duplicate
        // reports for the "工 期" paragraph fail the check instead of picking one.
        var representative = result.Issues.SingleOrDefault(issue => issue.SourceText == "工[空格]期");
        if (representative is null)
        {
            return new WhitespaceCoverageResult(
                result.Issues,
                false,
                false,
                SHA256.HashData(File.ReadAllBytes(path)).SequenceEqual(sourceHashBefore),
                string.Empty);
        }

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
        // The comment must cover exactly the single-space run. The children after
        // CommentRangeStart have to be one Run whose text is " ", then CommentRangeEnd. Any wider
        // range, such as one that also covers 工 or 期, makes this false.
        var exactRange = rangeStart >= 0
            && rangeStart + 2 < children.Count
            && children[rangeStart + 1] is Run space
            && string.Concat(space.Descendants<Text>().Select(text => text.Text)) == " "
            && children[rangeStart + 2] is CommentRangeEnd;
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
        // The three rows cover a Restart cell, an explicit Continue and a vMerge without Val,
        // which means continue. Each holds one empty paragraph, and the fourth row is an ordinary
        // cell with a blank between text.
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
        // Only the first two paragraphs hold ordinary spaces and set xml:space preserve. The
        // no-break, ideographic, tab and zero-width cases are there to show which whitespace the
        // continuous-space rule does or does not report.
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
        // Cells cover leading, middle, trailing, two and three consecutive blanks, a lone empty
        // cell, and blanks after a nested table. Each cell's reported count is checked against its
        // classification.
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

    private static Table Table(string text) => new(new TableRow(new TableCell(
        new Paragraph(CorrectRun(text)))));

    private static Paragraph TextParagraph(string text) => new(CorrectRun(text));
    private static Run CorrectRun(string text) => Run(text, Fonts("宋体"), "24");

    /// <summary>
    /// The size is in half-points, so "24" is 12 pt and "22" is 11 pt. The complex-script size is
    /// kept equal so either size lookup agrees.
    /// </summary>
    private static Run Run(string text, RunFonts fonts, string halfPoints) =>
        new(new RunProperties(fonts, new FontSize { Val = halfPoints }, new FontSizeComplexScript { Val = halfPoints }), new Text(text));

    /// <summary>
    /// When includeHighAnsi is false, HighAnsi and ComplexScript stay unset, so non-East-Asian
    /// characters fall back to the inherited font.
    /// </summary>
    private static RunFonts Fonts(string name, bool includeHighAnsi = true) => new()
    {
        Ascii = name,
        HighAnsi = includeHighAnsi ? name : null,
        EastAsia = name,
        ComplexScript = includeHighAnsi ? name : null
    };
}
