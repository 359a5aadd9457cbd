/*
 * Runs a self-check of how superscript characters in table cells get their effective font. It
 * writes a small .docx sample into a new timestamped folder, audits it with the table font rule
 * set to 宋体, and records 28 named assertions about per-character resolved fonts and reported
 * issues. Run drives the flow: CreateSample builds the document, AuditSample opens it read-only
 * and returns an AuditBundle that owns the open package, and the Character, Characters, FindIssue
 * and HasIssue helpers query that bundle by exact paragraph text. The sample is then audited four
 * more times to compare results, the issues from the deliberately wrong rows are exported, and the
 * sample's SHA-256 is checked against its value before auditing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

/// <summary>v13上标字符有效字体专项回归。</summary>
public static class SuperscriptEffectiveFontSelfCheckService
{
    /// <summary>
    /// Must equal the number of Assert calls in Run. A mismatch is reported as a failed run even if
    /// every executed assertion passed.
    /// </summary>
    private const int ExpectedCount = 28;

    /// <summary>
    /// Returns a result whose passed count can reach ExpectedCount only when exactly ExpectedCount
    /// assertions ran and all passed. The sample, report and export outputs stay in the created
    /// folder.
    /// </summary>
    public static SuperscriptEffectiveFontSelfCheckResult Run(string diagnosticsDirectory)
    {
        var details = new List<string>();
        var passed = 0;
        // The millisecond timestamp in invariant format gives each run its own folder, so earlier
        // samples and reports are not overwritten.
        var folder = Path.Combine(diagnosticsDirectory, "SuperscriptEffectiveFont_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfff", CultureInfo.InvariantCulture));
        Directory.CreateDirectory(folder);
        var sample = Path.Combine(folder, "SuperscriptEffectiveFont.docx");
        var reportPath = Path.Combine(folder, "SelfCheckReport.txt");
        CreateSample(sample);
        // Hashed before any audit or export so the last assertion can prove the source document
        // was only read.
        var originalHash = Hash(sample);
        AuditBundle? bundle = null;

        try
        {
            // Records one numbered detail line per call, numbered from the current detail count.
            // An exception thrown by the check counts as a failure and is recorded with its type
            // and message. It does not stop the remaining checks, so a missing paragraph or a
            // non-unique character still yields exactly one entry.
            void Assert(string name, Func<bool> assertion)
            {
                bool condition;
                try { condition = assertion(); }
                catch (Exception ex) { condition = false; details.Add($"{details.Count + 1}. {name}：失败（{ex.GetType().Name}: {ex.Message}）"); return; }
                details.Add($"{details.Count + 1}. {name}：{(condition ? "通过" : "失败")}");
                if (condition) passed++;
            }

            // One audited bundle serves all per-document assertions. It is disposed explicitly
            // before export, and also in the finally block if an exception escapes.
            bundle = AuditSample(sample);
            Assert("m²全部显式宋体不误报", () => !HasIssue(bundle, "m²全部显式宋体"));
            Assert("m³全部显式宋体不误报", () => !HasIssue(bundle, "m³全部显式宋体"));
            // Besides the audit, this checks that the unit finder treats "株/m²" as one range, and
            // finds six ranges in a string with six unit tokens, including the subscript m₂.
            Assert("株/m²全部宋体不误报", () => !HasIssue(bundle, "株/m²全部宋体")
                && EngineeringUnitFormattingService.FindRanges("株/m²").Single().Text == "株/m²"
                && EngineeringUnitFormattingService.FindRanges("株/m³ 个/m² t/m³ km² km³ m₂").Count == 6);
            Assert("表格中的m²不误报", () => !HasIssue(bundle, "表格m²不误报"));
            Assert("表格中的m³不误报", () => !HasIssue(bundle, "表格m³不误报"));
            Assert("²只有eastAsia=宋体时识别宋体", () => Character(bundle, "²eastAsia宋体", "²").FontName == "宋体");
            Assert("³只有ascii=宋体时识别宋体", () => Character(bundle, "³ascii宋体", "³").FontName == "宋体");
            // The run carries eastAsia=宋体 plus ascii/hAnsi theme references that resolve to
            // Calibri through the sample theme. Explicit 宋体 must win and the result must not be
            // marked theme-resolved.
            Assert("³没有hAnsi但有eastAsia宋体时不回退Calibri", () =>
            {
                var item = Character(bundle, "³eastAsia加主题", "³");
                return item.FontName == "宋体" && !item.IsThemeResolved;
            });
            Assert("显式宋体优先于minorHAnsi主题Calibri", () => Character(bundle, "³eastAsia加主题", "³").FontName == "宋体");
            // This is the paragraph outside the table. Its run has theme fonts and the 宋体
            // character style CharSong, so Calibri from the theme's minor latin font is expected,
            // selected through the asciiTheme slot.
            Assert("Run主题字体优先于字符样式字体", () =>
            {
                var item = Character(bundle, "³主题字符样式", "³");
                return item.FontName == "Calibri" && item.SelectedFontSlot.Contains("asciiTheme", StringComparison.OrdinalIgnoreCase);
            });
            // The ³ run has no fonts of its own; only document defaults apply. The resolver is
            // expected to tie it to the preceding "m" and report 宋体 via adjacent-unit inheritance.
            Assert("³没有直接字体且m为宋体时继承宋体", () =>
            {
                var item = Character(bundle, "m³相邻继承", "³");
                return item.FontName == "宋体" && item.IsAdjacentUnitInheritance && item.AdjacentUnitBaseCharacter == "m";
            });
            Assert("²没有直接字体且m为宋体时继承宋体", () =>
            {
                var item = Character(bundle, "m²相邻继承", "²");
                return item.FontName == "宋体" && item.IsAdjacentUnitInheritance;
            });
            Assert("株/m²中的²正确继承", () => Character(bundle, "株/m²全部宋体", "²").IsAdjacentUnitInheritance);
            // ScriptDigit produces the same markup as ScriptLiteral, so plain digits with
            // vertAlign=superscript must resolve like ² and ³.
            Assert("普通数字3加vertAlign=superscript正确解析", () =>
            {
                var item = Character(bundle, "m3普通上标", "3");
                return item.FontName == "宋体" && item.IsAdjacentUnitInheritance;
            });
            Assert("普通数字2加vertAlign=superscript正确解析", () =>
            {
                var item = Character(bundle, "m2普通上标", "2");
                return item.FontName == "宋体" && item.IsAdjacentUnitInheritance;
            });
            Assert("³明确设置Calibri能够报告", () => FindIssue(bundle, "m³明确错误", "³") is not null);
            Assert("²明确设置等线能够报告", () => FindIssue(bundle, "m²明确错误", "²") is not null);
            // The whole-run Calibri "m" must produce exactly one issue that highlights only "m".
            // The substring "m明确错误" does not occur in the ³ or ² rows, whose text has a
            // superscript between m and 明.
            Assert("m明确设置Calibri时只报告m", () =>
            {
                var issue = FindIssue(bundle, "m明确错误", "m");
                return issue is not null && issue.HighlightText == "m" && issue.CharacterLength == 1
                    && bundle.TableIssues.Count(item => item.SourceText.Contains("m明确错误", StringComparison.Ordinal)) == 1;
            });
            Assert("仅Word默认回退Calibri时不生成正式问题", DefaultFallbackDoesNotCreateIssue);
            // Ascii=Calibri with eastAsia=宋体 on the same run is a slot conflict. It must give low
            // confidence and produce no definite issue.
            Assert("字体槽位冲突进入低可信度且不生成确定性问题", () =>
            {
                var item = Character(bundle, "³槽位冲突", "³");
                return item.HasSlotConflict && !item.IsConfirmedFont && item.Confidence == EffectiveFontConfidence.Low && !HasIssue(bundle, "³槽位冲突");
            });
            Assert("上标错误只高亮异常字符而非整个单元格", () =>
            {
                var issue = FindIssue(bundle, "m³明确错误", "³");
                return issue is not null && issue.HighlightText == "³" && issue.CharacterStart >= 0 && issue.CharacterLength == 1;
            });
            // Both characters share one cell, so each must keep its own font rather than a
            // cell-wide one.
            Assert("不使用单元格主要字体覆盖上标字符", () =>
            {
                var chars = Characters(bundle, "m³明确错误");
                return chars.Single(item => item.Character == "m").FontName == "宋体" && chars.Single(item => item.Character == "³").FontName == "Calibri";
            });
            // The paragraph mark is set to Calibri while every visible run is 宋体. All visible
            // characters must stay 宋体 and no issue may be raised.
            Assert("段落标记字体不参与可见字符字体统计", () => Characters(bundle, "段落标记m²宋体").All(item => item.FontName == "宋体") && !HasIssue(bundle, "段落标记m²宋体"));
            // "单元格结束m³宋体" has 9 characters, so exactly 9 resolved entries are expected, with none
            // for the cell end mark.
            Assert("单元格结束标记不参与可见字符字体统计", () => Characters(bundle, "单元格结束m³宋体").Count == "单元格结束m³宋体".Length && !HasIssue(bundle, "单元格结束m³宋体"));

            // A signature sorts issue fields, so only content, not enumeration order, has to match
            // across runs.
            var signatures = new List<string> { Signature(bundle) };
            var repeatedCounts = new List<int> { bundle.TableIssues.Count };
            // Indexes 1 to 4 add four audits to the first one, giving the five compared results.
            // Each repeated bundle is disposed at the end of its iteration.
            for (var index = 1; index < 5; index++)
            {
                using var repeated = AuditSample(sample);
                signatures.Add(Signature(repeated));
                repeatedCounts.Add(repeated.TableIssues.Count);
            }
            Assert("同一文档连续审核5次结果一致", () => signatures.Distinct(StringComparer.Ordinal).Count() == 1 && repeatedCounts.Distinct().Count() == 1);

            // Only the three rows whose text contains 明确错误 should have produced issues: the ³
            // Calibri row, the ² 等线 row and the m Calibri row.
            var explicitIssues = bundle.TableIssues.Where(issue => issue.SourceText.Contains("明确错误", StringComparison.Ordinal)).ToList();
            var exportAudit = new AuditRunResult { SourceFilePath = sample, SourceFileHash = originalHash, StartedAt = DateTimeOffset.Now, CompletedAt = DateTimeOffset.Now, IsCompleted = true, ExecutionStatus = "完成", Issues = explicitIssues };
            // Closes the read-only package on the sample before the export, which is given the
            // same file as its source. Nulling it keeps the finally block from disposing it again.
            bundle.Dispose(); bundle = null;
            var output = Path.Combine(folder, "output");
            // Blocks until the asynchronous export finishes. All four outputs are requested with
            // overwrite enabled into a fresh output subfolder.
            var export = new ResultExportCoordinator().ExportAsync(new ExportRequest { AuditResult = exportAudit, OutputDirectory = output, UseSourceDirectory = false, CreateCommentDocument = true, CreateWordSummary = true, CreateExcelSummary = true, CreateHtmlSummary = true, CommentFileName = "上标专项审核批注版.docx", WordSummaryFileName = "上标专项问题汇总.docx", ExcelSummaryFileName = "上标专项问题汇总.xlsx", HtmlSummaryFileName = "上标专项问题汇总.html", CommentAuthor = "示例审核", MergeSameLocationIssues = false, OverwriteExistingFiles = true }).GetAwaiter().GetResult();
            // Relies on the export filling LastCommentExportStatistics on exportAudit. All three
            // issues must be accounted for in the comment document.
            Assert("Word批注数量完整", () => explicitIssues.Count == 3 && export.Find(ExportFileKind.CommentWord)?.Succeeded == true && exportAudit.LastCommentExportStatistics is { IsComplete: true, AccountedIssueCount: 3 });
            Assert("Word、Excel、HTML问题数量一致", () => export.Find(ExportFileKind.WordSummary) is { Succeeded: true, ExportedIssueCount: 3 } && export.Find(ExportFileKind.ExcelSummary) is { Succeeded: true, ExportedIssueCount: 3 } && export.Find(ExportFileKind.HtmlSummary) is { Succeeded: true, ExportedIssueCount: 3 });
            // Rehashing after audits and export detects any write to the sample.
            Assert("原Word Hash不变", () => Hash(sample) == originalHash);

            // Guards against an Assert being added or removed without updating ExpectedCount.
            var completed = details.Count == ExpectedCount;
            if (!completed)
            {
                details.Add($"断言数量错误：期望{ExpectedCount}，实际{details.Count}。");
            }
            // The report is UTF-8 without a BOM. It has a summary header, the five issue counts,
            // the sample hash, a blank line, then the numbered detail lines.
            File.WriteAllLines(reportPath, new[] { "v13 上标字符有效字体专项回归", "结果：" + ((completed && passed == ExpectedCount) ? "通过" : "失败"), $"通过：{passed}/{ExpectedCount}", "连续5次问题数：" + string.Join(",", repeatedCounts), "样例SHA-256：" + originalHash, string.Empty }.Concat(details), new UTF8Encoding(false));
            // When the assertion count is wrong, the passed value is capped at ExpectedCount - 1
            // so the result cannot read as a full pass.
            return new SuperscriptEffectiveFontSelfCheckResult(ExpectedCount, completed ? passed : Math.Min(passed, ExpectedCount - 1), details, sample, reportPath, repeatedCounts);
        }
        finally { bundle?.Dispose(); }
    }

    /// <summary>
    /// The returned bundle owns the open document, so the caller must dispose it. The resolver and
    /// index stay usable only while that document is open.
    /// </summary>
    private static AuditBundle AuditSample(string path)
    {
        var document = WordprocessingDocument.Open(path, false);
        var main = document.MainDocumentPart!;
        var body = main.Document!.Body!;
        var index = DocumentAuditIndexBuilder.Build(document);
        var resolver = EffectiveFormattingResolver.GetOrCreate(main);
        var result = new AuditRunResult();
        // Only table content is audited, with font-name checking against 宋体. The paragraph outside
        // the table is queried through the resolver but produces no issues.
        TableFormatAuditService.Audit(main, body, new TableRuleSettings { CheckFontName = true, FontName = "宋体" }, result, default, index);
        return new AuditBundle(document, body, index, resolver, result.Issues);
    }

    /// <summary>
    /// Builds an in-memory document with no styles part and no theme, holding one unformatted ³ in
    /// a one-cell table, so nothing but Word's built-in default can supply a font.
    /// </summary>
    private static bool DefaultFallbackDoesNotCreateIssue()
    {
        using var stream = new MemoryStream();
        using var document = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document, true);
        var main = document.AddMainDocumentPart();
        var paragraph = new Paragraph(new Run(new Text("³")));
        var body = new Body(new Table(new TableRow(new TableCell(paragraph))));
        main.Document = new Document(body);
        var index = DocumentAuditIndexBuilder.Build(document);
        var resolved = EffectiveFormattingResolver.GetOrCreate(main).ResolveVisibleCharacterFormatting(paragraph, documentIndex: index).Single();
        var result = new AuditRunResult();
        TableFormatAuditService.Audit(main, body, new TableRuleSettings { CheckFontName = true, FontName = "宋体" }, result, default, index);
        // The fallback must be flagged as unconfirmed and low-confidence, and the audit must raise
        // no issue for it.
        return resolved.IsWordDefaultFallback && !resolved.IsConfirmedFont && resolved.Confidence == EffectiveFontConfidence.Low && result.Issues.Count == 0;
    }

    private static ResolvedVisibleCharacterFormatting Character(AuditBundle bundle, string paragraphText, string character) => Characters(bundle, paragraphText).Single(item => item.Character == character);
    /// <summary>
    /// Matches the first paragraph whose concatenated Text nodes equal paragraphText exactly. If
    /// none matches, First throws, and Character's Single also throws when the character occurs
    /// zero or several times. Assert records either case as a failure.
    /// </summary>
    private static IReadOnlyList<ResolvedVisibleCharacterFormatting> Characters(AuditBundle bundle, string paragraphText) => bundle.Resolver.ResolveVisibleCharacterFormatting(bundle.Body.Descendants<Paragraph>().First(item => string.Concat(item.Descendants<Text>().Select(text => text.Text)) == paragraphText), documentIndex: bundle.Index);
    /// <summary>
    /// Source matching is an ordinal substring test, while the highlight must match exactly.
    /// </summary>
    private static AuditIssue? FindIssue(AuditBundle bundle, string source, string highlight) => bundle.TableIssues.FirstOrDefault(issue => issue.SourceText.Contains(source, StringComparison.Ordinal) && issue.HighlightText == highlight);
    private static bool HasIssue(AuditBundle bundle, string source) => bundle.TableIssues.Any(issue => issue.SourceText.Contains(source, StringComparison.Ordinal));
    /// <summary>
    /// Includes position, length and actual value, so any change in what is reported or where makes
    /// repeated runs differ.
    /// </summary>
    private static string Signature(AuditBundle bundle) => string.Join("|", bundle.TableIssues.Select(issue => $"{issue.SourceText}:{issue.HighlightText}:{issue.CharacterStart}:{issue.CharacterLength}:{issue.Actual}").OrderBy(value => value, StringComparer.Ordinal));

    /// <summary>
    /// Groups what the helpers need from one audit. Only the document is disposed, and the flag
    /// makes repeated Dispose calls harmless.
    /// </summary>
    private sealed class AuditBundle(WordprocessingDocument document, Body body, DocumentAuditIndex index, EffectiveFormattingResolver resolver, IReadOnlyList<AuditIssue> tableIssues) : IDisposable
    {
        private bool _disposed;
        public WordprocessingDocument Document { get; } = document; public Body Body { get; } = body; public DocumentAuditIndex Index { get; } = index; public EffectiveFormattingResolver Resolver { get; } = resolver; public IReadOnlyList<AuditIssue> TableIssues { get; } = tableIssues;
        public void Dispose() { if (!_disposed) { _disposed = true; Document.Dispose(); } }
    }

    private static void CreateSample(string path)
    {
        using var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var main = document.AddMainDocumentPart(); AddTheme(main);
        var stylesPart = main.AddNewPart<StyleDefinitionsPart>();
        // Document defaults set all four font slots to 宋体 at size 24 half-points. So a run without
        // fonts, like those built by ScriptLiteral, inherits 宋体 from here.
        stylesPart.Styles = new Styles(
            new DocDefaults(new RunPropertiesDefault(new RunPropertiesBaseStyle(new RunFonts { Ascii = "宋体", HighAnsi = "宋体", EastAsia = "宋体", ComplexScript = "宋体" }, new FontSize { Val = "24" }))),
            new Style(new StyleName { Val = "字符宋体" }, new StyleRunProperties(new RunFonts { Ascii = "宋体", HighAnsi = "宋体", EastAsia = "宋体", ComplexScript = "宋体" })) { Type = StyleValues.Character, StyleId = "CharSong" });
        stylesPart.Styles.Save();
        var body = new Body();
        // This paragraph sits outside the table, before it in the body, so table audits never see
        // it.
        body.Append(new Paragraph(Run("³", ThemeFonts(), "CharSong"), Correct("主题字符样式")));
        // Each row holds one cell with one paragraph. Every paragraph's concatenated text is
        // distinct, so the lookup helpers find it by text alone.
        var rows = new[]
        {
            Row(Paragraph(Run("m²全部显式宋体", Fonts("宋体")))), Row(Paragraph(Run("m³全部显式宋体", Fonts("宋体")))),
            Row(Paragraph(Correct("株/m"), ScriptLiteral("²"), Correct("全部宋体"))), Row(Paragraph(Correct("表格m"), ScriptLiteral("²"), Correct("不误报"))), Row(Paragraph(Correct("表格m"), ScriptLiteral("³"), Correct("不误报"))),
            Row(Paragraph(Run("²", new RunFonts { EastAsia = "宋体" }), Correct("eastAsia宋体"))), Row(Paragraph(Run("³", new RunFonts { Ascii = "宋体" }), Correct("ascii宋体"))), Row(Paragraph(Run("³", MergeFonts(new RunFonts { EastAsia = "宋体" }, ThemeFonts())), Correct("eastAsia加主题"))),
            Row(Paragraph(Correct("m"), ScriptLiteral("³"), Correct("相邻继承"))), Row(Paragraph(Correct("m"), ScriptLiteral("²"), Correct("相邻继承"))),
            Row(Paragraph(Correct("m"), ScriptDigit("3"), Correct("普通上标"))), Row(Paragraph(Correct("m"), ScriptDigit("2"), Correct("普通上标"))),
            Row(Paragraph(Correct("m"), ExplicitScript("³", "Calibri"), Correct("明确错误"))), Row(Paragraph(Correct("m"), ExplicitScript("²", "等线"), Correct("明确错误"))), Row(Paragraph(Run("m", Fonts("Calibri")), Correct("明确错误"))),
            Row(Paragraph(Run("³", new RunFonts { Ascii = "Calibri", EastAsia = "宋体" }), Correct("槽位冲突"))), Row(Paragraph(new ParagraphProperties(new ParagraphMarkRunProperties(Fonts("Calibri"))), Correct("段落标记m²宋体"))),
            Row(Paragraph(Correct("单元格结束m³宋体")))
        };
        var table = new Table(rows); body.Append(table); main.Document = new Document(body); main.Document.Save();
    }

    private static Paragraph Paragraph(params OpenXmlElement[] children) => new(children);
    private static TableRow Row(Paragraph paragraph) => new(new TableCell(paragraph));
    private static Run Correct(string text) => Run(text, Fonts("宋体"));
    private static Run Run(string text, RunFonts fonts, string? styleId = null)
    {
        // The style reference is prepended because rStyle must be the first child of run
        // properties in the WordprocessingML schema.
        var props = new RunProperties(fonts); if (!string.IsNullOrWhiteSpace(styleId)) props.PrependChild(new RunStyle { Val = styleId });
        return new Run(props, new Text(text) { Space = SpaceProcessingModeValues.Preserve });
    }
    /// <summary>
    /// No fonts are set, so the character relies on style and default inheritance, which is what
    /// the adjacency checks exercise.
    /// </summary>
    private static Run ScriptLiteral(string text) => new(new RunProperties(new VerticalTextAlignment { Val = VerticalPositionValues.Superscript }), new Text(text));
    private static Run ScriptDigit(string text) => ScriptLiteral(text);
    /// <summary>
    /// Sets all four slots to the given font together with superscript alignment, producing a
    /// definite wrong font.
    /// </summary>
    private static Run ExplicitScript(string text, string font) => new(new RunProperties(Fonts(font), new VerticalTextAlignment { Val = VerticalPositionValues.Superscript }), new Text(text));
    private static RunFonts Fonts(string font) => new() { Ascii = font, HighAnsi = font, EastAsia = font, ComplexScript = font };
    /// <summary>
    /// Only the ascii and hAnsi slots point at minor theme fonts. The sample theme's minor latin
    /// typeface is Calibri.
    /// </summary>
    private static RunFonts ThemeFonts() => new() { AsciiTheme = ThemeFontValues.MinorAscii, HighAnsiTheme = ThemeFontValues.MinorHighAnsi };
    /// <summary>
    /// Mutates and returns explicitFonts, so one RunFonts element carries both the explicit
    /// eastAsia font and the theme references.
    /// </summary>
    private static RunFonts MergeFonts(RunFonts explicitFonts, RunFonts themeFonts)
    {
        explicitFonts.AsciiTheme = themeFonts.AsciiTheme;
        explicitFonts.HighAnsiTheme = themeFonts.HighAnsiTheme;
        return explicitFonts;
    }
    private static void AddTheme(MainDocumentPart mainPart)
    {
        // The writer is disposed before the part stream, flushing the theme XML without a BOM.
        using var stream = mainPart.AddNewPart<ThemePart>().GetStream(FileMode.Create, FileAccess.Write); using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        writer.Write("<a:theme xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" name=\"上标专项主题\">\n  <a:themeElements>\n    <a:clrScheme name=\"颜色\"><a:dk1><a:srgbClr val=\"000000\"/></a:dk1><a:lt1><a:srgbClr val=\"FFFFFF\"/></a:lt1></a:clrScheme>\n    <a:fontScheme name=\"字体\"><a:majorFont><a:latin typeface=\"Calibri Light\"/></a:majorFont><a:minorFont><a:latin typeface=\"Calibri\"/></a:minorFont></a:fontScheme>\n    <a:fmtScheme name=\"格式\"><a:fillStyleLst/><a:lnStyleLst/><a:effectStyleLst/><a:bgFillStyleLst/></a:fmtScheme>\n  </a:themeElements>\n</a:theme>");
    }
    /// <summary>
    /// Hashes the whole file with SHA-256 and returns uppercase hexadecimal, the form compared in
    /// Run and printed in the report.
    /// </summary>
    private static string Hash(string path) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path)));
}
