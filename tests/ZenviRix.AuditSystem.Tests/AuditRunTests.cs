/*
 * Builds small .docx files with the Open XML SDK and audits them with WordAuditEngine,
 * DocumentLocationSelfCheckService, and IssueLocatorService together with
 * AuditResultPostProcessor. CreateSampleDocument is internal so that other tests can reuse the
 * same sample. The tests check that font findings land on exact character offsets in body
 * paragraphs and table cells. They also check that spacing written without a line rule, and a
 * CantSplit with no value, do not make rules fail. Finally, two document-level findings on
 * different pages must stay separate, and each must get a repeatable node id.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ZenviRix.AuditSystem.Models;
using ZenviRix.AuditSystem.Services;

namespace ZenviRix.AuditSystem.Tests;

public class AuditRunTests
{
    /// <summary>
    /// A heading, a body paragraph whose middle run is 黑体, and a table cell whose "²" is Calibri;
    /// everything else is 宋体.
    /// </summary>
    internal static string CreateSampleDocument(string directory)
    {
        // The directory is created here, so callers can pass a path that does not exist yet.
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "sample.docx");
        using var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var main = document.AddMainDocumentPart();
        // Gives the Heading1 style id outline level 0, the Word convention for a top-level
        // heading; the first paragraph refers to that style by id.
        main.AddNewPart<StyleDefinitionsPart>().Styles = HeadingStyles();
        main.Document = new Document(new Body(
            new Paragraph(new ParagraphProperties(new ParagraphStyleId { Val = "Heading1" }), Run("第一章 总则", "黑体")),
            new Paragraph(Run("正文宋体", "宋体"), Run("黑体字", "黑体"), Run("结尾", "宋体")),
            new Table(new TableRow(new TableCell(new Paragraph(Run("面积100m", "宋体"), Run("²", "Calibri")))))));
        return path;
    }

    private static Styles HeadingStyles() => new(new Style(
        new StyleName { Val = "heading 1" },
        new StyleParagraphProperties(new OutlineLevel { Val = 0 }))
    { Type = StyleValues.Paragraph, StyleId = "Heading1" });

    /// <summary>
    /// The same font goes into the ASCII, high-ANSI and East Asian slots, so the run reads as that
    /// font whichever slot a check looks at; Preserve keeps the text's spaces as written.
    /// </summary>
    private static Run Run(string text, string font) => new(
        new RunProperties(new RunFonts { Ascii = font, HighAnsi = font, EastAsia = font }),
        new Text(text) { Space = SpaceProcessingModeValues.Preserve });

    [Fact]
    public async Task RunAsync_LocatesEachIssueOnItsParagraphAndCharacters()
    {
        var path = CreateSampleDocument(Path.Combine(Path.GetTempPath(), "zenvirix-audit-" + Guid.NewGuid().ToString("N")));
        var rules = new AuditRuleSet();
        // Only the body and table font-name checks are switched on, so the heading's 黑体 run must
        // not show up as an issue.
        rules.Body.CheckFontName = true;
        rules.Table.CheckFontName = true;

        var result = await new WordAuditEngine().RunAsync(path, rules);

        Assert.True(result.IsCompleted, result.ErrorMessage);
        // Worked offsets: "正文宋体" is 4 characters long, so the 黑体 run "黑体字" starts at 4 with length
        // 3. "面积100m" is 6 characters long, so the Calibri "²" sits at 6 with length 1 in table 0.
        // Exactly these two issues are expected, body first.
        Assert.Collection(
            result.Issues,
            body => Assert.Equal(
                ("BODY_FONT_NAME", "正文宋体黑体字结尾", 4, 3, LocationConfidence.Exact),
                (body.RuleId, body.Locator!.OriginalText, body.CharacterStart, body.CharacterLength, body.Confidence)),
            table => Assert.Equal(
                ("TABLE_FONT_NAME", "面积100m²", 6, 1, LocationConfidence.Exact, 0),
                (table.RuleId, table.Locator!.OriginalText, table.CharacterStart, table.CharacterLength, table.Confidence, table.Locator.TableIndex)));
    }

    [Fact]
    public async Task RunAsync_ReadsSpacingWithoutLineRuleAndABareCantSplit()
    {
        var path = Path.Combine(Path.GetTempPath(), "zenvirix-raw-" + Guid.NewGuid().ToString("N") + ".docx");
        using (var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
        {
            var main = document.AddMainDocumentPart();
            // The spacing element sets Line to 360 but leaves LineRule out, and it is used in both
            // the table cell and the closing paragraph.
            Paragraph Spaced(string text) => new(new ParagraphProperties(new SpacingBetweenLines { Line = "360" }), Run(text, "宋体"));
            main.AddNewPart<StyleDefinitionsPart>().Styles = HeadingStyles();
            main.Document = new Document(new Body(
                new Paragraph(new ParagraphProperties(new ParagraphStyleId { Val = "Heading1" }, new SpacingBetweenLines { Line = "360" }), Run("第一章 总则", "宋体")),
                new Table(new TableRow(new TableRowProperties(new CantSplit()), new TableCell(Spaced("表格")))),
                Spaced("结尾")));
        }

        var rules = new AuditRuleSet();
        rules.Heading.Level1.IsEnabled = true;
        rules.Heading.Level1.CheckLineSpacing = true;
        rules.Table.CheckLineSpacing = true;
        rules.Table.DisallowRowBreakAcrossPages = true;

        var result = await new WordAuditEngine().RunAsync(path, rules);

        // HasRuleExecutionFailures being false shows that none of the enabled rules failed while
        // reading these attributes.
        Assert.True(result.IsCompleted && !result.HasRuleExecutionFailures, result.ErrorMessage);
        // With DisallowRowBreakAcrossPages on, a bare CantSplit must count as set, so no finding
        // about a row breaking across pages (跨页断开) may appear.
        Assert.DoesNotContain(result.Issues, issue => issue.Message.Contains("跨页断开", StringComparison.Ordinal));
    }

    [Fact]
    public void DocumentLocationSelfCheck_Passes()
    {
        // The check writes into a fresh temporary folder, and both its current and historical
        // results must pass; the details become the failure message.
        var result = DocumentLocationSelfCheckService.Run(Path.Combine(Path.GetTempPath(), "zenvirix-location-" + Guid.NewGuid().ToString("N")));

        Assert.True(result.Passed && result.HistoricalPassed, string.Join(Environment.NewLine, result.Details));
    }

    [Fact]
    public void AttachDocumentLevel_KeepsSeparateFindingsApartAndStable()
    {
        using var document = WordprocessingDocument.Open(
            CreateSampleDocument(Path.Combine(Path.GetTempPath(), "zenvirix-doclevel-" + Guid.NewGuid().ToString("N"))), false);
        // The locator works from an audit index built over the opened document, which is opened
        // read-only because of the false argument.
        var locator = new IssueLocatorService(DocumentAuditIndexBuilder.Build(document));
        // Issues differ only by page, and each is given the same document-level anchor: part
        // "Document", index 0, "MainDocument".
        AuditIssue BlankPage(int page)
        {
            var issue = new AuditIssue { Category = "空白页", Location = $"第{page}页", Message = "发现真正的空白页。", Actual = "空白页" };
            locator.AttachDocumentLevel(issue, "Document", 0, "MainDocument");
            return issue;
        }

        var result = new AuditRunResult { Issues = { BlankPage(2), BlankPage(5) } };
        // The post-processor must keep both findings, because they are on different pages and must
        // not be merged as duplicates.
        AuditResultPostProcessor.Process(result);

        Assert.Equal(2, result.Issues.Count);
        // Building the page-2 issue again yields the same NodeId, so ids are stable for equal
        // input; a document-level issue locates to no node.
        Assert.Equal(BlankPage(2).NodeId, result.Issues[0].NodeId);
        Assert.Null(locator.Locate(result.Issues[0]).Node);
    }
}
