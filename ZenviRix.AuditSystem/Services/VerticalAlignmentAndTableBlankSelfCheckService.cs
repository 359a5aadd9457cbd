/*
 * Builds a small Word document with superscript, subscript and baseline runs plus a one-column
 * table holding blank rows, then checks how the formatting resolver and the audit engine treat it.
 * Run writes the sample into a fresh timestamped folder and reads the raw run properties and the
 * resolved per-character formatting from it. It then audits the same file several times under
 * different rule sets. Each check goes through the local Assert, which appends one numbered line
 * to details and counts passes. The lines are written to a report, and the result carries the
 * totals and both paths.
 */
using ZenviRix.AuditSystem.Models;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZenviRix.AuditSystem.Services;

public static class VerticalAlignmentAndTableBlankSelfCheckService
{
    public static VerticalAlignmentAndTableBlankSelfCheckResult Run(string diagnosticsDirectory)
    {
        var details = new List<string>();
        int passed = 0;
        // The millisecond timestamp gives each run its own folder, so earlier documents and
        // reports are not overwritten.
        string runDirectory = Path.Combine(diagnosticsDirectory, $"VerticalAlignmentAndTableBlank_{DateTime.Now:yyyyMMdd_HHmmssfff}");
        Directory.CreateDirectory(runDirectory);
        string documentPath = Path.Combine(runDirectory, "VerticalAlignmentAndTableBlank.docx");
        string reportPath = Path.Combine(runDirectory, "SelfCheckReport.txt");

        CreateSampleDocument(documentPath);
        IReadOnlyList<ResolvedVisibleCharacterFormatting> ooxmlResolved;
        IReadOnlyList<ResolvedVisibleCharacterFormatting> h2oResolved;
        IReadOnlyList<ResolvedVisibleCharacterFormatting> baselineResolved;
        bool hasSuperscriptOoxml;
        bool hasBaselineOoxml;
        // Everything needed later is copied into locals inside this block, so the document is
        // closed before Audit reopens the file by its path.
        using (var document = WordprocessingDocument.Open(documentPath, false))
        {
            var mainPart = document.MainDocumentPart!;
            var body = mainPart.Document!.Body!;
            var index = DocumentAuditIndexBuilder.Build(document);
            var resolver = EffectiveFormattingResolver.GetOrCreate(mainPart);
            var ooxml = FindParagraph(body, "300 克/m2 土工布");
            var h2o = FindParagraph(body, "H2O");
            var baseline = FindParagraph(body, "m3 基线");
            // ElementAt(1) picks the middle run of each paragraph, which is the one
            // CreateSampleDocument built with a vertAlign element.
            var ooxmlTwo = ooxml.Elements<Run>().ElementAt(1);
            var baselineThreeRun = baseline.Elements<Run>().ElementAt(1);
            // The null-conditional chain yields false, not an exception, when the run has no
            // properties or no vertAlign.
            hasSuperscriptOoxml = ooxmlTwo.RunProperties?.VerticalTextAlignment?.Val?.Value == VerticalPositionValues.Superscript;
            hasBaselineOoxml = baselineThreeRun.RunProperties?.VerticalTextAlignment?.Val?.Value == VerticalPositionValues.Baseline;
            ooxmlResolved = resolver.ResolveVisibleCharacterFormatting(ooxml, CancellationToken.None, index);
            h2oResolved = resolver.ResolveVisibleCharacterFormatting(h2o, CancellationToken.None, index);
            baselineResolved = resolver.ResolveVisibleCharacterFormatting(baseline, CancellationToken.None, index);
        }

        // Single throws unless exactly one resolved character matches, and these calls sit outside
        // Assert, so such a failure ends Run instead of being reported.
        var superscriptTwo = ooxmlResolved.Single(item => item.Character == "2");
        var subscriptTwo = h2oResolved.Single(item => item.Character == "2");
        var baselineThree = baselineResolved.Single(item => item.Character == "3");
        Assert("w:rPr/w:vertAlign=superScript is retained in the OOXML sample", () => hasSuperscriptOoxml);
        Assert("300 克/m²: digit 2 resolves as superscript", () => superscriptTwo.VerticalAlignment == EffectiveVerticalAlignment.Superscript && superscriptTwo.IsSuperscriptOrSubscript);
        Assert("H₂O: digit 2 resolves as subscript", () => subscriptTwo.VerticalAlignment == EffectiveVerticalAlignment.Subscript && subscriptTwo.IsSuperscriptOrSubscript);
        Assert("w:rPr/w:vertAlign=baseline clears script formatting", () => hasBaselineOoxml && baselineThree.VerticalAlignment == EffectiveVerticalAlignment.Baseline && !baselineThree.IsSuperscriptOrSubscript);

        var superscriptRules = new AuditRuleSet();
        superscriptRules.Basic.GlobalFormattingProhibitions.DisallowSuperscript = true;
        var superscriptIssue = Audit(documentPath, superscriptRules).Issues
            .SingleOrDefault(issue => issue.OriginalCharacter == "2" && issue.Actual.Contains("上标", StringComparison.Ordinal));
        // CharacterStart 7 is the zero-based offset of the "2": "300 克/m" has seven characters (3,
        // 0, 0, space, 克, /, m).
        Assert("disallow-superscript produces a character-level issue", () => superscriptIssue is { CharacterStart: 7, CharacterLength: 1, HighlightText: "2" });
        Assert("superscript issue retains ObjectLocation", () => superscriptIssue?.Locator is { ElementType: "Paragraph", CharacterStart: 7, CharacterLength: 1, IsPreciselyLocated: true });

        // A default rule set serves as the control case: the same document must produce no
        // superscript issue when the prohibition is off.
        var allowedResult = Audit(documentPath, new AuditRuleSet());
        Assert("superscript remains allowed when its prohibition is disabled", () => !allowedResult.Issues.Any(issue => issue.Actual.Contains("上标", StringComparison.Ordinal)));
        var subscriptRules = new AuditRuleSet();
        subscriptRules.Basic.GlobalFormattingProhibitions.DisallowSubscript = true;
        var subscriptResult = Audit(documentPath, subscriptRules);
        Assert("disallow-subscript produces a character-level issue", () => subscriptResult.Issues.Any(issue => issue.OriginalCharacter == "2" && issue.Actual.Contains("下标", StringComparison.Ordinal)));

        var tableRules = new AuditRuleSet();
        tableRules.Basic.CheckContinuousBlankLines = true;
        // Issues without a locator sort last through int.MaxValue, so the located rows come first
        // in row order.
        var tableBlankIssues = Audit(documentPath, tableRules).Issues
            .Where(issue => issue.TargetType == "TableCellParagraph")
            .OrderBy(issue => issue.Locator?.RowIndex ?? int.MaxValue)
            .ToList();
        var firstTableBlank = tableBlankIssues.FirstOrDefault();
        // The locator is zero-based (table 0, row 1, cell 0), while the location text names the
        // same cell one-based, as table 1, row 2, column 1.
        Assert("table cell containing only whitespace is reported", () =>
            firstTableBlank is { Message: var message, Location: var location, Locator: { TableIndex: 0, RowIndex: 1, CellIndex: 0, CellParagraphIndex: 0, ElementType: "Paragraph", IsPreciselyLocated: true } }
            && message.Contains("表格内存在空白行", StringComparison.Ordinal)
            && location.Contains("表格1 第2行第1列", StringComparison.Ordinal));
        Assert($"table blank issue has a resolved page number (actual: {firstTableBlank?.PageNumber?.ToString() ?? "null"})", () => firstTableBlank?.PageNumber == 1);
        // Rows 1 and 2 are expected: one holds only a preserved space and tab, the other an empty
        // paragraph. The content rows 0 and 3 must not be reported.
        Assert("consecutive table blank rows are each reported", () => tableBlankIssues.Select(issue => issue.Locator?.RowIndex).SequenceEqual([1, 2]));

        // UTF8Encoding(false) writes the report without a byte order mark.
        File.WriteAllLines(reportPath, details, new System.Text.UTF8Encoding(false));
        // The total is details.Count because every Assert call, passed, failed or thrown, adds
        // exactly one line.
        return new VerticalAlignmentAndTableBlankSelfCheckResult(details.Count, passed, details, documentPath, reportPath);

        // The condition is a delegate so an exception thrown while evaluating it is recorded as a
        // failed line with its type and message. The early return skips the pass counter.
        void Assert(string name, Func<bool> condition)
        {
            bool result;
            try { result = condition(); }
            catch (Exception exception) { result = false; details.Add($"{details.Count + 1}. {name}: failed ({exception.GetType().Name}: {exception.Message})"); return; }
            details.Add($"{details.Count + 1}. {name}: {(result ? "passed" : "failed")}");
            if (result) passed++;
        }
    }

    /// <summary>
    /// Blocks on the asynchronous engine so the self-check can run synchronously, and builds a new
    /// engine for each audit.
    /// </summary>
    private static AuditRunResult Audit(string path, AuditRuleSet rules) => new WordAuditEngine(null).RunAsync(path, rules, null, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Joins the text of all runs, so "H", "2" and "O" match "H2O". Single throws if no paragraph,
    /// or more than one, has that text.
    /// </summary>
    private static Paragraph FindParagraph(Body body, string text)
        => body.Descendants<Paragraph>().Single(paragraph => string.Concat(paragraph.Descendants<Text>().Select(item => item.Text)) == text);

    /// <summary>
    /// Each run with a vertAlign value is the second run of its paragraph, which Run relies on when
    /// it uses ElementAt(1).
    /// </summary>
    private static void CreateSampleDocument(string path)
    {
        using var document = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var mainPart = document.AddMainDocumentPart();
        var body = new Body(
            new Paragraph(
                new Run(new Text("300 克/m")),
                new Run(new RunProperties(new VerticalTextAlignment { Val = VerticalPositionValues.Superscript }), new Text("2")),
                new Run(new Text(" 土工布"))),
            new Paragraph(
                new Run(new Text("H")),
                new Run(new RunProperties(new VerticalTextAlignment { Val = VerticalPositionValues.Subscript }), new Text("2")),
                new Run(new Text("O"))),
            new Paragraph(
                new Run(new Text("m")),
                new Run(new RunProperties(new VerticalTextAlignment { Val = VerticalPositionValues.Baseline }), new Text("3")),
                new Run(new Text(" 基线"))),
            new Table(
                Row("内容"),
                new TableRow(new TableCell(new Paragraph(new Run(new Text(" \t") { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve })))),
                new TableRow(new TableCell(new Paragraph())),
                Row("内容")),
            new SectionProperties(new PageSize { Width = 11906U, Height = 16838U }, new PageMargin { Top = 1440, Bottom = 1440, Left = 1440U, Right = 1440U }));
        mainPart.Document = new Document(body);
        mainPart.Document.Save();
    }

    /// <summary>
    /// Builds a table row with a single cell that holds one paragraph of plain text.
    /// </summary>
    private static TableRow Row(string text) => new(new TableCell(new Paragraph(new Run(new Text(text)))));
}
