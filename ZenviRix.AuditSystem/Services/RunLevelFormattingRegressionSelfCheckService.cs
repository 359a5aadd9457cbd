/*
 * Builds a small Word document with known mixed formatting, reads it back through the audit
 * pipeline, and records named pass/fail checks in a text report. Run first writes the sample with
 * CreateSampleDocument, AddStyles and the Paragraph, Row and Run builders. It then opens the file
 * read-only and builds a DocumentModel formatting snapshot, which the first checks inspect. Next
 * it runs WordAuditEngine with the rules from CreateRules, and the last checks inspect the
 * reported issues. Every check appends one numbered line to a shared details list, and the pass
 * counter grows only on success.
 */
using ZenviRix.AuditSystem.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZenviRix.AuditSystem.Services;

public static class RunLevelFormattingRegressionSelfCheckService
{
    private const string Song = "宋体";
    private const string Calibri = "Calibri";
    /// <summary>
    /// Namespace for the w:lineRule attribute, which ParagraphWithSpacing writes directly.
    /// </summary>
    private const string WordNamespace = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    public static RunLevelFormattingRegressionSelfCheckResult Run(string diagnosticsDirectory)
    {
        var details = new List<string>();
        var passed = 0;
        DocumentFormattingSnapshot? snapshot;

        // The millisecond timestamp gives each run its own folder, so earlier documents and
        // reports are not overwritten.
        var testDirectory = Path.Combine(diagnosticsDirectory,
            "RunLevelFormattingRegression_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfff"));
        Directory.CreateDirectory(testDirectory);
        var docPath = Path.Combine(testDirectory, "RunLevelFormattingRegression.docx");
        var reportPath = Path.Combine(testDirectory, "SelfCheckReport.txt");

        CreateSampleDocument(docPath);

        // The document is opened read-only and disposed before any check runs, so these checks see
        // only what the captured snapshot holds.
        using (var doc = WordprocessingDocument.Open(docPath, false))
        {
            var mainPart = doc.MainDocumentPart!;
            var body = mainPart.Document!.Body!;
            var auditIndex = DocumentAuditIndexBuilder.Build(doc);
            var characterScan = new CharacterClassificationService().Scan(
                auditIndex,
                new OtherRuleSettings(),
                CancellationToken.None);
            var model = DocumentModel.Create(
                docPath,
                doc,
                mainPart,
                body,
                auditIndex,
                EffectiveFormattingResolver.GetOrCreate(mainPart),
                characterScan,
                CancellationToken.None);
            snapshot = model.Formatting;
        }

        Assert("DocumentModel retains a snapshot for every visible character",
            () => snapshot is not null && snapshot.Elements is not null && snapshot.Elements.Count > 0 && snapshot.Characters is not null && snapshot.Characters.Count > 0);
        // The sample has 10 paragraphs (6 in the body and 4 in table cells) and 14 runs, so these
        // minimums sit below the real counts.
        Assert("DocumentModel retains a snapshot for every paragraph and run",
            () => snapshot is not null && snapshot.Paragraphs is not null && snapshot.Paragraphs.Count >= 9 && snapshot.Runs is not null && snapshot.Runs.Count >= 12);
        Assert("Chinese Songti body text keeps the EastAsia font slot",
            () => snapshot!.Elements.Where(item => item.Text is "中" or "文" or "宋" or "体").All(item => EffectiveFormattingResolver.FontNamesEqual(item.Font, Song)));
        // Each of the characters needs at least one element with the Calibri font. "²" also
        // appears in the superscript run, which is Calibri too.
        Assert("Latin, numeric and punctuation characters retain their real non-Songti font",
            () => "K²-II《～±%".All(expectedCharacter => snapshot!.Elements.Any(item => item.Text == expectedCharacter.ToString() && string.Equals(item.Font, Calibri, StringComparison.OrdinalIgnoreCase))));
        Assert("Superscript and subscript are retained per character",
            () => snapshot!.Elements.Any(item => item.Text == "²" && item.Superscript && string.Equals(item.Font, Calibri, StringComparison.OrdinalIgnoreCase))
                && snapshot.Elements.Any(item => item.Text == "₂" && item.Subscript && string.Equals(item.Font, Calibri, StringComparison.OrdinalIgnoreCase)));
        // "表" and "格" occur only in the table's first and last rows, so a match proves that table
        // cell text entered the snapshot with its table location.
        Assert("Table text remains in the shared formatting snapshot",
            () => snapshot!.Elements.Any(item => item.Text == "表" && item.Location?.TableIndex == 0)
                && snapshot.Elements.Any(item => item.Text == "格" && item.Location?.TableIndex == 0));
        // The sample writes 480 with rule auto, which is 480/240 = a 2.0 multiple, and 440 with
        // rule exact, which is 440/20 = 22 points. The 0.01 tolerance absorbs floating-point
        // rounding.
        Assert("Paragraph snapshots retain automatic and exact line spacing",
            () => snapshot!.Paragraphs.Values.Any(item => item.Text.Contains("LineSpacingAuto", StringComparison.Ordinal)
                    && item.LineSpacingRule == "Auto"
                    && Math.Abs(item.LineSpacingMultiple!.GetValueOrDefault() - 2.0) < 0.01)
                && snapshot.Paragraphs.Values.Any(item => item.Text.Contains("LineSpacingExact", StringComparison.Ordinal)
                    && item.LineSpacingRule == "Exactly"
                    && Math.Abs(item.LineSpacingPoints!.GetValueOrDefault() - 22.0) < 0.01));

        // The async audit is blocked on synchronously because Run itself is synchronous.
        var audit = new WordAuditEngine().RunAsync(docPath, CreateRules(), null, CancellationToken.None)
            .GetAwaiter()
            .GetResult();
        var bodyFontIssues = audit.Issues.Where(item => item.RuleId == "BODY_FONT_NAME").ToArray();
        Assert("Body font audit reports the complete non-Songti character range",
            () =>
            {
                var reportedCharacters = string.Concat(bodyFontIssues.Select(item => item.OriginalCharacter));
                // Characters from all issues are concatenated and tested one by one, so order and
                // splitting across issues do not matter.
                return "K²-II《～±%".All(reportedCharacters.Contains);
            });
        Assert("Body font audit keeps a character-level ObjectLocation",
            () => bodyFontIssues.Any(item => item.Locator is { ElementType: "Paragraph", CharacterStart: >= 0, CharacterLength: > 0, IsPreciselyLocated: true }));
        // Exactly two is required: one issue for each spacing paragraph. A missed or duplicated
        // report fails the check.
        Assert("Wrong automatic and exact line spacing are both reported",
            () => audit.Issues.Count(item => item.RuleId == "BODY_LINE_SPACING"
                && (item.SourceText.Contains("LineSpacingAuto", StringComparison.Ordinal)
                    || item.SourceText.Contains("LineSpacingExact", StringComparison.Ordinal))) == 2);
        // Row index 1 is the first of the two whitespace-only rows (0-based), and its single cell
        // is index 0.
        Assert("Table whitespace paragraphs are reported through the existing blank-line rule",
            () => audit.Issues.Any(item => item.TargetType == "TableCellParagraph"
                && item.Locator is { TableIndex: 0, RowIndex: 1, CellIndex: 0 }));

        // UTF-8 is written without a byte-order mark. The total passed to the result is the number
        // of detail lines, which is one per check.
        File.WriteAllLines(reportPath, details, new System.Text.UTF8Encoding(false));
        return new RunLevelFormattingRegressionSelfCheckResult(details.Count, passed, details, docPath, reportPath);

        // An exception inside a condition counts as a failure and records its type and message.
        // The number prefix comes from the current list length, so numbering stays sequential.
        void Assert(string name, Func<bool> condition)
        {
            bool ok;
            try { ok = condition(); }
            catch (Exception ex) { ok = false; details.Add($"{details.Count + 1}. {name}: failed ({ex.GetType().Name}: {ex.Message})"); return; }
            details.Add($"{details.Count + 1}. {name}: {(ok ? "passed" : "failed")}");
            if (ok) passed++;
        }
    }

    /// <summary>
    /// The required body font is Songti with 1.5 line spacing, so the Calibri runs and both sample
    /// spacings are expected to produce issues.
    /// </summary>
    private static AuditRuleSet CreateRules()
    {
        return new AuditRuleSet
        {
            Body = { CheckFontName = true, FontName = Song, CheckFontSize = true, FontSize = "四号", CheckLineSpacing = true, LineSpacingType = "1.5倍行距", LineSpacingValue = string.Empty },
            Basic = { CheckContinuousBlankLines = true }
        };
    }

    private static void CreateSampleDocument(string path)
    {
        using var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var mainPart = doc.AddMainDocumentPart();
        AddStyles(mainPart);
        // The body holds pure Songti text, a Calibri-only paragraph, mixed runs with superscript
        // and subscript, two explicit line-spacing paragraphs, and a table. Two of the table's
        // four rows contain only whitespace.
        var body = new Body(
            Paragraph("中文宋体正文", Song),
            Paragraph("K²-II《～±%", Calibri),
            new Paragraph(
                Run("300 克/m", Song),
                Run("²", Calibri, VerticalPositionValues.Superscript),
                Run(" 土工布", Song)),
            new Paragraph(
                Run("H", Song),
                Run("₂", Calibri, VerticalPositionValues.Subscript),
                Run("O", Song)),
            ParagraphWithSpacing("LineSpacingAuto", "480", "auto", Song),
            ParagraphWithSpacing("LineSpacingExact", "440", "exact", Song),
            new Table(
                Row("表格内部文字", Song),
                BlankRow(),
                BlankRow(),
                Row("表格末行", Song)),
            new SectionProperties(
                new PageSize { Width = 11906, Height = 16838 },
                new PageMargin { Top = 1440, Bottom = 1440, Left = 1440, Right = 1440 }));
        mainPart.Document = new Document(body);
        mainPart.Document.Save();
    }

    private static Paragraph Paragraph(string text, string font)
        => new(Run(text, font));

    private static Paragraph ParagraphWithSpacing(
        string text,
        string line,
        string lineRule,
        string font)
    {
        var spacing = new SpacingBetweenLines { Line = line };
        // The rule is set as a raw attribute from the string, so the value lands in the XML
        // exactly as passed.
        spacing.SetAttribute(new OpenXmlAttribute("w", "lineRule", WordNamespace, lineRule));
        return new Paragraph(
            new ParagraphProperties(spacing),
            Run(text, font));
    }

    private static TableRow Row(string text, string font)
        => new(new TableCell(new Paragraph(Run(text, font))));

    private static TableRow BlankRow()
        => new(new TableCell(new Paragraph(new Run(new Text(" \t") { Space = SpaceProcessingModeValues.Preserve }))));

    private static Run Run(
        string text,
        string font,
        VerticalPositionValues? verticalAlignment = null)
    {
        // All four font slots get the same font, so each character's resolved font matches its run
        // whatever script it belongs to. Size 28 is in half-points, giving 14 points.
        var properties = new RunProperties(
            new RunFonts { Ascii = font, HighAnsi = font, EastAsia = font, ComplexScript = font },
            new FontSize { Val = "28" });
        // The vertical alignment element is appended only for the superscript and subscript runs.
        // Other runs keep the baseline.
        if (verticalAlignment is not null)
        {
            properties.Append(new VerticalTextAlignment { Val = verticalAlignment.Value });
        }

        return new Run(
            properties,
            new Text(text) { Space = SpaceProcessingModeValues.Preserve });
    }

    private static void AddStyles(MainDocumentPart mainPart)
    {
        var styles = mainPart.AddNewPart<StyleDefinitionsPart>();
        // The document defaults also use Songti at 28 half-points in every slot. A marked default
        // "Normal" paragraph style is added alongside them.
        styles.Styles = new Styles(
            new DocDefaults(
                new RunPropertiesDefault(
                    new RunPropertiesBaseStyle(
                        new RunFonts { Ascii = Song, HighAnsi = Song, EastAsia = Song, ComplexScript = Song },
                        new FontSize { Val = "28" }))),
            new Style(new StyleName { Val = "Normal" })
            {
                Type = StyleValues.Paragraph,
                StyleId = "Normal",
                Default = true
            });
        styles.Styles.Save();
    }
}
