/*
 * Builds a small Word document of superscript unit runs whose only explicit font is a
 * complex-script Calibri slot, audits it through the full WordAuditEngine path with every
 * font-name rule set to 宋体, and checks which superscripts get reported. Run makes a timestamped
 * folder, writes the sample, audits once for nine assertions, then audits four more times and
 * compares counts and sorted signatures for a tenth. Assert is a local function sharing details
 * and passed with Run, so outcomes are numbered in call order. The result lines go to a UTF-8
 * report without BOM and into the returned result.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ZenviRix.AuditSystem.Audit;
using ZenviRix.AuditSystem.Models;
using WordBody = DocumentFormat.OpenXml.Wordprocessing.Body;
using WordStyle = DocumentFormat.OpenXml.Wordprocessing.Style;

namespace ZenviRix.AuditSystem.Services;

public static class SuperscriptRuntimePathSelfCheckService
{
    /// <summary>
    /// Must equal the number of Assert calls in Run; succeeded compares details.Count against it,
    /// so adding or removing an assertion without updating this marks the run failed.
    /// </summary>
    private const int ExpectedCount = 10;
    public static SuperscriptRuntimePathSelfCheckResult Run(string diagnosticsDirectory)
    {
        // The millisecond timestamp gives each run its own folder, so repeated runs do not
        // overwrite an earlier sample or report.
        string directory = Path.Combine(diagnosticsDirectory, "SuperscriptRuntimePath_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfff"));
        Directory.CreateDirectory(directory);
        string sample = Path.Combine(directory, "SuperscriptRuntimePath.docx");
        string output = Path.Combine(directory, "SelfCheckReport.txt");
        CreateSample(sample);
        List<string> details = [];
        int passed = 0;
        AuditRuleSet rules = CreateRules();
        AuditRunResult first = Audit(sample, rules);
        List<AuditIssue> fontIssues = first.Issues.Where(IsFontIssue).ToList();
        Assert("表格m²仅cs=Calibri且Normal hAnsi=宋体不报告", () => !HasIssue(fontIssues, "TABLE_M2", "²"));
        Assert("表格m³仅cs=Calibri且Normal hAnsi=宋体不报告", () => !HasIssue(fontIssues, "TABLE_M3", "³"));
        Assert("表格株/m²仅cs=Calibri且Normal hAnsi=宋体不报告", () => !HasIssue(fontIssues, "TABLE_STOCK_M2", "²"));
        Assert("表格²明确hAnsi=Calibri时必须报告", () => HasPreciseIssue(fontIssues, "TABLE_BAD_CALIBRI", "²", "Calibri"));
        Assert("表格³明确hAnsi=等线时必须报告", () => HasPreciseIssue(fontIssues, "TABLE_BAD_DENGXIAN", "³", "等线"));
        Assert("正文相同cs结构与表格结果一致", () => !HasIssue(fontIssues, "BODY_M2", "²") && !first.Issues.Any(item => item.RuleId == "BODY_FONT_NAME" && item.SourceText.Contains("BODY_M2", StringComparison.Ordinal)));
        Assert("标题相同cs结构与表格结果一致", () => !first.Issues.Any(item => item.RuleId == RuleIds.HeadingFontName(1) && item.SourceText.Contains("HEADING_M3", StringComparison.Ordinal)));
        Assert("嵌套表格相同cs结构不报告", () => !HasIssue(fontIssues, "NESTED_M2", "²"));
        // IssueCount must be exactly 2, matching only the TABLE_BAD_CALIBRI and TABLE_BAD_DENGXIAN
        // rows; any report from the other table rows or the nested row changes the count and fails
        // this check.
        Assert("完整入口实际执行TableFormatAuditService处理器", () => first.RuleExecutions.Any(item => item.RuleId == "TABLE_FONT_NAME" && item.HandlerId == "TABLE_FORMAT" && item.WasExecuted && item.Succeeded && item.IssueCount == 2));
        // The first audit is entry zero; the loop adds four more, giving five counts and five
        // signatures.
        List<int> repeatedCounts = [fontIssues.Count];
        List<string> signatures = [Signature(first)];
        for (int i = 1; i < 5; i++)
        {
            AuditRunResult result = Audit(sample, rules);
            repeatedCounts.Add(result.Issues.Count(IsFontIssue));
            signatures.Add(Signature(result));
        }
        // Signatures are compared ordinally, so any change between runs in an issue's start,
        // length or actual font fails this even if counts stay equal.
        Assert("同一完整审核入口连续5次结果一致", () => repeatedCounts.Distinct().Count() == 1 && signatures.Distinct(StringComparer.Ordinal).Count() == 1);
        bool succeeded = details.Count == ExpectedCount;
        File.WriteAllLines(output, ["v13 上标字体真实调用链专项回归", "结果：" + (succeeded && passed == ExpectedCount ? "通过" : "失败"), $"通过：{passed}/{ExpectedCount}", "调用链：WordAuditEngine -> TableFormatAuditService -> EffectiveFormattingResolver.ResolveVisibleCharacterFormatting -> AuditIssue", "连续5次字体问题数：" + string.Join(",", repeatedCounts), string.Empty, .. details], new System.Text.UTF8Encoding(false));
        // If details.Count differs from ExpectedCount, the reported pass count is capped one below
        // it, so such a run can never appear fully passed.
        return new SuperscriptRuntimePathSelfCheckResult(ExpectedCount, succeeded ? passed : Math.Min(passed, ExpectedCount - 1), details, sample, output, repeatedCounts);
        void Assert(string name, Func<bool> assertion)
        {
            bool ok;
            try { ok = assertion(); }
            catch (Exception exception) { ok = false; details.Add($"{details.Count + 1}. {name}：失败（{exception.GetType().Name}: {exception.Message}）"); return; }
            details.Add($"{details.Count + 1}. {name}：{(ok ? "通过" : "失败")}");
            if (ok) passed++;
        }
    }

    /// <summary>
    /// Blocks synchronously on RunAsync and builds a new engine per call, so each of the five
    /// audits starts without state from earlier ones.
    /// </summary>
    private static AuditRunResult Audit(string sample, AuditRuleSet rules) => new WordAuditEngine(null).RunAsync(sample, rules, null, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Only the body, table and level-1 heading font-name rules count as font issues for the counts
    /// and signatures.
    /// </summary>
    private static bool IsFontIssue(AuditIssue issue) => issue.RuleId == "TABLE_FONT_NAME" || issue.RuleId == "BODY_FONT_NAME" || issue.RuleId == RuleIds.HeadingFontName(1);
    private static bool HasIssue(IEnumerable<AuditIssue> issues, string marker, string character) => issues.Any(issue => issue.SourceText.Contains(marker, StringComparison.Ordinal) && issue.OriginalCharacter == character);
    /// <summary>
    /// Besides marker and character, the highlight must be exactly that one character and the
    /// actual font must match via FontNamesEqual.
    /// </summary>
    private static bool HasPreciseIssue(IEnumerable<AuditIssue> issues, string marker, string character, string actual) => issues.Any(issue => issue.SourceText.Contains(marker, StringComparison.Ordinal) && issue.OriginalCharacter == character && issue.HighlightText == character && issue.CharacterLength == 1 && EffectiveFormattingResolver.FontNamesEqual(issue.Actual, actual));
    /// <summary>
    /// Sorting the entries makes the signature independent of the order the engine emits issues.
    /// </summary>
    private static string Signature(AuditRunResult result) => string.Join("|", result.Issues.Where(IsFontIssue).Select(issue => $"{issue.RuleId}:{issue.SourceText}:{issue.OriginalCharacter}:{issue.CharacterStart}:{issue.CharacterLength}:{issue.Actual}").OrderBy(value => value, StringComparer.Ordinal));

    /// <summary>
    /// Enables font-name checks for body, table and level-1 heading, all expecting 宋体, and turns
    /// off both entity sources.
    /// </summary>
    private static AuditRuleSet CreateRules()
    {
        AuditRuleSet rules = new();
        rules.Body.CheckFontName = true; rules.Body.FontName = "宋体";
        rules.Table.CheckFontName = true; rules.Table.FontName = "宋体";
        rules.Heading.Level1.IsEnabled = true; rules.Heading.Level1.CheckFontName = true; rules.Heading.Level1.FontName = "宋体";
        // Appending Heading1 maps the sample's heading style id to level 1, which the heading
        // assertion depends on.
        rules.Heading.Level1.MappedStylesText += Environment.NewLine + "Heading1";
        rules.Entity.EnableLocalModel = false; rules.Entity.UseLocalDictionary = false;
        return rules;
    }

    private static void CreateSample(string path)
    {
        using WordprocessingDocument document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        MainDocumentPart main = document.AddMainDocumentPart();
        StyleDefinitionsPart stylesPart = main.AddNewPart<StyleDefinitionsPart>();
        // Doc defaults use Times New Roman in all four slots at 24 half-points; Normal overrides
        // every slot with 宋体 and Heading1 inherits it, so a superscript run that sets only cs
        // resolves its hAnsi to 宋体 and should not be reported.
        stylesPart.Styles = new Styles(
            new DocDefaults(new RunPropertiesDefault(new RunPropertiesBaseStyle(Fonts("Times New Roman"), new FontSize { Val = "24" }))),
            new WordStyle(new StyleName { Val = "Normal" }, new StyleRunProperties(Fonts("宋体"))) { Type = StyleValues.Paragraph, StyleId = "Normal", Default = true },
            new WordStyle(new StyleName { Val = "heading 1" }, new BasedOn { Val = "Normal" }, new StyleParagraphProperties(new OutlineLevel { Val = 0 }), new StyleRunProperties(Fonts("宋体"))) { Type = StyleValues.Paragraph, StyleId = "Heading1" });
        stylesPart.Styles.Save();
        WordBody body = new();
        body.Append(UnitParagraph("BODY_M2:", "m", "²", false, "Normal"));
        body.Append(UnitParagraph("HEADING_M3:", "m", "³", false, "Heading1"));
        Table table = new(
            Row(UnitParagraph("TABLE_M2:", "m", "²")),
            Row(UnitParagraph("TABLE_M3:", "m", "³")),
            Row(UnitParagraph("TABLE_STOCK_M2:", "株/m", "²")),
            Row(UnitParagraph("TABLE_BAD_CALIBRI:", "m", "²", true, "Normal", "Calibri")),
            Row(UnitParagraph("TABLE_BAD_DENGXIAN:", "m", "³", true, "Normal", "等线")));
        Table nested = new(Row(UnitParagraph("NESTED_M2:", "m", "²")));
        // The nested table sits between two empty paragraphs, so the cell still ends in a
        // paragraph as WordprocessingML requires.
        TableCell cell = new(new Paragraph(), nested, new Paragraph());
        table.Append(new TableRow(cell));
        body.Append(table);
        body.Append(new SectionProperties());
        main.Document = new Document(body);
        main.Document.Save();
    }
    private static TableRow Row(Paragraph paragraph) => new(new TableCell(paragraph));
    private static Paragraph UnitParagraph(string marker, string unitBase, string superscript, bool explicitSlot = false, string paragraphStyle = "Normal", string? explicitHAnsi = null)
    {
        Paragraph paragraph = new();
        paragraph.ParagraphProperties = new ParagraphProperties(new ParagraphStyleId { Val = paragraphStyle });
        paragraph.Append(TextRun(marker), TextRun(unitBase));
        // Without explicitSlot only cs is Calibri and ascii and hAnsi inherit from the style; with
        // it, for example TABLE_BAD_CALIBRI, ascii and hAnsi become Calibri, giving the reported
        // actual font.
        RunFonts fonts = explicitSlot ? new RunFonts { HighAnsi = explicitHAnsi, Ascii = explicitHAnsi, ComplexScript = "Calibri" } : new RunFonts { ComplexScript = "Calibri" };
        paragraph.Append(new Run(new RunProperties(fonts, new VerticalTextAlignment { Val = VerticalPositionValues.Superscript }), new Text(superscript)));
        return paragraph;
    }
    private static Run TextRun(string text) => new(new Text(text));
    /// <summary>
    /// Sets ascii, hAnsi, eastAsia and cs to the same font so style defaults leave no slot
    /// unresolved.
    /// </summary>
    private static RunFonts Fonts(string font) => new() { Ascii = font, HighAnsi = font, EastAsia = font, ComplexScript = font };
}
