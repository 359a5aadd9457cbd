/*
 * Builds a small Word document with known font settings, audits it and resolves the font of each
 * visible character, then records eighteen named pass/fail checks in a timestamped diagnostics
 * folder. Run creates the sample, takes its SHA-256 hash, audits it once and resolves characters
 * for each marker paragraph. It then evaluates the checks through its local Assert, audits four
 * more times to compare results, exports comments and hashes the sample again. Each helper opens
 * the sample file afresh, so no document handle is shared between steps. The report file and the
 * returned result both carry the pass count and the per-audit issue counts.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ZenviRix.AuditSystem.Audit;
using ZenviRix.AuditSystem.Models;
using ZenviRix.AuditSystem.Word;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZenviRix.AuditSystem.Services
{
    /// <summary>可视字符东亚字体插槽自检：覆盖标题、局部/主题/缺失插槽、hint、增补字符和重复审核。</summary>
    public static class EastAsiaFontSlotSelfCheckService
    {
        /// <summary>
        /// Must equal the number of Assert calls in Run, which is 18. If the two differ, complete
        /// becomes false and the report says FAIL even when every check passed.
        /// </summary>
        private const int ExpectedCount = 18;
        private const string Song = "宋体";
        private const string DengXian = "等线";
        /// <summary>
        /// Doubles as the marker that finds the heading paragraph. Its digits "1.1" and its Chinese
        /// characters let the checks see the ascii slot and the eastAsia slot split inside one run.
        /// </summary>
        private const string TitleText = "1.1监控系统施工方案";

        public static EastAsiaFontSlotSelfCheckResult Run(string diagnosticsDirectory)
        {
            var details = new List<string>();
            var passed = 0;
            // The timestamp goes down to milliseconds, so runs started close together still write
            // to separate folders.
            string directory = Path.Combine(diagnosticsDirectory, "EastAsiaFontSlot_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfff"));
            Directory.CreateDirectory(directory);
            string sample = Path.Combine(directory, "EastAsiaFontSlotSample.docx");
            string reportPath = Path.Combine(directory, "SelfCheckReport.txt");
            CreateSample(sample);
            // This hash is taken before any audit or export touches the file; the last check
            // compares against it.
            string originalHash = Hash(sample);

            // Adds exactly one numbered line per call on either path. The number is computed
            // before the append, so the first check is "1." and the eighteenth is "18.". An
            // exception thrown by the assertion is recorded with its type and message and counted
            // as a failure, not a pass.
            void Assert(string name, Func<bool> assertion)
            {
                bool success;
                try { success = assertion(); }
                catch (Exception ex) { success = false; details.Add($"{details.Count + 1}. {name}: FAIL ({ex.GetType().Name}: {ex.Message})"); return; }
                details.Add($"{details.Count + 1}. {name}: {(success ? "PASS" : "FAIL")}");
                if (success) passed++;
            }

            var rules = CreateRules();
            var first = Audit(sample, rules);
            // Keeps only the font-name issues for body, table and level-1 headings; the `is ... or
            // ...` pattern binds before `||`.
            var fontIssues = first.Issues.Where(issue => issue.RuleId is "BODY_FONT_NAME" or "TABLE_FONT_NAME" || issue.RuleId == RuleIds.HeadingFontName(1)).ToList();
            // Each marker picks the first paragraph whose text contains it, so the markers must
            // not occur in an earlier paragraph.
            var titleCharacters = ResolveCharacters(sample, TitleText);
            var directCharacters = ResolveCharacters(sample, "DIRECT:");
            var themeCharacters = ResolveCharacters(sample, "THEME:");
            var hintCharacters = ResolveCharacters(sample, "HINT:");
            var runeCharacters = ResolveCharacters(sample, "RUNE:");
            // FirstOrDefault yields null when the character is absent, and the checks below test
            // for null before using it.
            var titleChinese = titleCharacters.FirstOrDefault(item => item.Character == "监");
            var titleDigit = titleCharacters.FirstOrDefault(item => item.Character == "1");
            var titleFormatting = ResolveFormatting(sample, TitleText);

            // Heading 1 sets only ascii and hAnsi, so the eastAsia and complexScript values must
            // come from Normal; that is why complexScript is expected as Inherited.
            Assert("A: four slots remain independent", () => titleFormatting.Font.AsciiFont.FontName == "Arial" && titleFormatting.Font.HighAnsiFont.FontName == "Arial" && EffectiveFormattingResolver.FontNamesEqual(titleFormatting.Font.EastAsiaFont.FontName, Song) && titleFormatting.Font.ComplexScriptFont.FontName == "Arial" && titleFormatting.Font.ComplexScriptFont.Status == FontResolutionStatus.Inherited);
            Assert("A: EastAsia inherits through Heading1 basedOn Normal", () => titleChinese != null && titleChinese.IsEastAsiaText && titleChinese.SelectedFontSlot == "eastAsia" && EffectiveFormattingResolver.FontNamesEqual(titleChinese.FontName, Song) && titleChinese.ResolutionStatus == FontResolutionStatus.Inherited);
            Assert("B: title digits use ascii without changing Chinese", () => titleDigit != null && !titleDigit.IsEastAsiaText && titleDigit.SelectedFontSlot == "ascii" && string.Equals(titleDigit.FontName, "Arial", StringComparison.Ordinal) && titleCharacters.Where(item => item.IsEastAsiaText).All(item => EffectiveFormattingResolver.FontNamesEqual(item.FontName, Song)));
            Assert("B: Chinese title has no Arial issue", () => !fontIssues.Any(issue => issue.SourceText.Contains(TitleText, StringComparison.Ordinal)));
            // "DIRECT:" has 7 characters and "局部等线" has 4, so the two issues must match those
            // exact lengths.
            Assert("C: direct override reports both Latin and local Chinese characters", () =>
            {
                AuditIssue[] directIssues = fontIssues.Where(issue => issue.SourceText.Contains("DIRECT:", StringComparison.Ordinal)).ToArray();
                return directIssues.Any(issue => issue.HighlightText == "DIRECT:" && issue.CharacterLength == 7)
                    && directIssues.Any(issue => issue.HighlightText == "局部等线" && issue.CharacterLength == 4);
            });
            // Latin characters may resolve to Arial, Calibri or Song; only the four overridden
            // characters may differ from Song.
            Assert("C: direct override does not expand to marker or Latin", () => directCharacters.Where(item => item.IsEastAsiaText && item.Character is not ("局" or "部" or "等" or "线")).All(item => EffectiveFormattingResolver.FontNamesEqual(item.FontName, Song))
                && directCharacters.Where(item => !item.IsEastAsiaText).All(item => item.FontName is "Arial" or "Calibri" or Song));
            // Passes only if the eastAsia source is reported as the Normal style and marked
            // inherited, which proves the basedOn chain was followed.
            Assert("D: basedOn chain retains EastAsia", () => titleFormatting.Font.EastAsiaFont.Source.StyleId == "Normal" && titleFormatting.Font.EastAsiaFont.Source.IsInherited);
            Assert("E: eastAsiaTheme resolves to Song", () => themeCharacters.Where(item => item.IsEastAsiaText).All(item => EffectiveFormattingResolver.FontNamesEqual(item.FontName, Song) && item.ResolutionStatus == FontResolutionStatus.ThemeResolved));
            // The run's hint is eastAsia, so the full-width brackets, comma and full stop must
            // stay in the eastAsia slot even though the run also sets Arial for Latin.
            Assert("F: hint eastAsia keeps Chinese punctuation in EastAsia", () => hintCharacters.Where(item => item.Character is "（" or "）" or "，" or "。").All(item => item.IsEastAsiaText && EffectiveFormattingResolver.FontNamesEqual(item.FontName, Song)));
            // U+20000 needs a surrogate pair in UTF-16. A length of 2 shows it was treated as one
            // character, not as two halves.
            Assert("G: supplementary CJK is one Rune and EastAsia", () =>
            {
                var rune = runeCharacters.FirstOrDefault(item => item.CodePoint == 0x20000);
                return rune is not null && rune.CharacterLength == 2 && rune.IsEastAsiaText && EffectiveFormattingResolver.FontNamesEqual(rune.FontName, Song);
            });
            // The sample writes "A" followed by U+0301, so the combining mark must report the
            // ascii slot like its base letter.
            Assert("G: combining mark follows its Latin base slot", () => runeCharacters.FirstOrDefault(item => item.CodePoint == 0x0301) is { } combining && combining.SelectedFontSlot == "ascii" && !combining.IsEastAsiaText);
            Assert("G: mixed Latin and symbols never overwrite EastAsia", () => runeCharacters.Where(item => item.IsEastAsiaText).All(item => EffectiveFormattingResolver.FontNamesEqual(item.FontName, Song)) && runeCharacters.Any(item => item.Character == "m" && item.SelectedFontSlot == "ascii"));
            // Requires 宋体 and SimSun to compare as equal and 仿宋_GB2312 not to.
            Assert("H: Song and SimSun alias comparison remains equivalent", () => EffectiveFormattingResolver.FontNamesEqual(Song, "SimSun") && !EffectiveFormattingResolver.FontNamesEqual("仿宋_GB2312", Song));
            Assert("I: missing EastAsia remains missing and is not Arial", () => MissingEastAsiaIsSafe());
            Assert("J: body, heading, and table share the same EastAsia result", () => ResolveCharacters(sample, "BODY:").Where(item => item.IsEastAsiaText).All(item => EffectiveFormattingResolver.FontNamesEqual(item.FontName, Song)) && titleCharacters.Where(item => item.IsEastAsiaText).All(item => EffectiveFormattingResolver.FontNamesEqual(item.FontName, Song)) && ResolveCharacters(sample, "TABLE:").Where(item => item.IsEastAsiaText).All(item => EffectiveFormattingResolver.FontNamesEqual(item.FontName, Song)));

            // Seeded with the first audit, so the loop's four repeats give five entries in total.
            var repeatedCounts = new List<int> { first.Issues.Count };
            var signatures = new List<string> { Signature(first) };
            for (var i = 1; i < 5; i++)
            {
                var repeat = Audit(sample, rules);
                repeatedCounts.Add(repeat.Issues.Count);
                signatures.Add(Signature(repeat));
            }
            // Stability needs both the same issue count and the same sorted issue signature across
            // all five audits.
            Assert("Five consecutive audits are stable", () => repeatedCounts.Distinct().Count() == 1 && signatures.Distinct(StringComparer.Ordinal).Count() == 1);
            var comments = Path.Combine(directory, "EastAsiaFontSlotComments.docx");
            // Comments are exported from the first audit's issues into a separate file, so the
            // sample is not the output.
            WordCommentExportResult export = WordCommentExportService.Generate(sample, first.Issues, comments);
            // The exported file is reopened and its comments are counted, rather than only
            // trusting the export result.
            Assert("Comment count equals confirmed issues", () => export.IsComplete && export.AddedCommentCount == first.Issues.Count && CountComments(comments) == first.Issues.Count);
            Assert("Original sample hash is unchanged", () => string.Equals(originalHash, Hash(sample), StringComparison.Ordinal));

            bool complete = details.Count == ExpectedCount;
            // Both conditions are needed: passed may equal 18 only when there are 18 lines.
            bool passedAll = complete && passed == ExpectedCount;
            // The report is UTF-8 without a byte order mark. A blank line separates the summary
            // header from the numbered check lines.
            File.WriteAllLines(reportPath, ["EastAsia font slot self-check", "Result=" + (passedAll ? "PASS" : "FAIL"), $"Passed={passed}/{ExpectedCount}", "RepeatedIssueCounts=" + string.Join(',', repeatedCounts), "Sample=" + sample, "Resolver=EffectiveFormattingResolver.ResolveVisibleCharacterFormatting", string.Empty, .. details], new UTF8Encoding(false));
            // When the check count is off, the reported pass count is capped at 17 so the result
            // can never look complete. For example, 18 passes out of 19 lines is reported as 17.
            return new EastAsiaFontSlotSelfCheckResult(ExpectedCount, complete ? passed : Math.Min(passed, ExpectedCount - 1), details, sample, reportPath, repeatedCounts);
        }

        /// <summary>
        /// Font-name checks are enabled for body, table and level-1 headings, all expecting 宋体, so
        /// any eastAsia slot resolved to another font shows up as an issue.
        /// </summary>
        private static AuditRuleSet CreateRules()
        {
            var rules = new AuditRuleSet
            {
                Body = { CheckFontName = true, FontName = Song },
                Table = { CheckFontName = true, FontName = Song },
                Heading = { Level1 = { IsEnabled = true, CheckFontName = true, FontName = Song } }
            };
            // Heading1 is added both to the mapped-styles text and as an explicit mapping with
            // style id and name.
            rules.Heading.Level1.MappedStylesText += Environment.NewLine + "Heading1";
            rules.Heading.StyleMappings.Add(new HeadingStyleMapping { HeadingLevel = 1, StyleId = "Heading1", StyleName = "Heading 1" });
            // The entity settings are switched off here; the checks in Run look only at font-name
            // rule ids.
            rules.Entity.EnableLocalModel = false;
            rules.Entity.UseLocalDictionary = false;
            return rules;
        }

        /// <summary>
        /// A new engine is created on every call, so each of the five audits starts from a fresh
        /// instance. Blocking on the task keeps Run synchronous.
        /// </summary>
        private static AuditRunResult Audit(string sample, AuditRuleSet rules) => new WordAuditEngine(null).RunAsync(sample, rules, null, CancellationToken.None).GetAwaiter().GetResult();

        /// <summary>
        /// The theme and styles parts are added before the body, so the style ids and theme font
        /// referenced by the paragraphs exist in the saved package.
        /// </summary>
        private static void CreateSample(string path)
        {
            using var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
            MainDocumentPart mainPart = document.AddMainDocumentPart();
            AddTheme(mainPart);
            AddStyles(mainPart);
            var body = new Body();
            body.Append(Paragraph("Heading1", CreateRun(TitleText)));
            body.Append(Paragraph("Normal", CreateRun("BODY:正文监控系统施工方案")));
            // Only the middle run overrides eastAsia, to 等线. The runs on either side inherit from
            // Normal, which the no-expansion check relies on.
            body.Append(Paragraph("Normal", CreateRun("DIRECT:"), CreateRun("局部等线", new RunFonts { Ascii = "Arial", HighAnsi = "Arial", EastAsia = DengXian }), CreateRun(" ABC")));
            // The run names no font, only the minor East Asian theme font, so its result depends
            // on the theme written in AddTheme.
            body.Append(Paragraph("Normal", CreateRun("THEME:"), CreateRun("主题中文", new RunFonts { EastAsiaTheme = ThemeFontValues.MinorEastAsia })));
            body.Append(Paragraph("Normal", CreateRun("HINT:"), CreateRun("（中文，1）。", new RunFonts { Ascii = "Arial", HighAnsi = "Arial", EastAsia = Song, Hint = FontTypeHintValues.EastAsia })));
            // This mixes a combining sequence, superscript symbols, a supplementary CJK character
            // and common CJK text in one run, with Arial for ascii and Calibri for hAnsi.
            body.Append(Paragraph("Normal", CreateRun("RUNE:"), CreateRun("A\u0301m²/m³" + char.ConvertFromUtf32(0x20000) + "测试", new RunFonts { Ascii = "Arial", HighAnsi = "Calibri", EastAsia = Song })));
            var table = new Table(new TableRow(new TableCell(Paragraph("Normal", CreateRun("TABLE:表格监控系统")))));
            // The section properties are appended after the table because Open XML expects sectPr
            // as the last child of the body.
            body.Append(table, new SectionProperties());
            mainPart.Document = new Document(body);
            mainPart.Document.Save();
        }

        private static Paragraph Paragraph(string styleId, params Run[] runs)
        {
            var paragraph = new Paragraph(new ParagraphProperties(new ParagraphStyleId { Val = styleId }));
            paragraph.Append(runs);
            return paragraph;
        }

        /// <summary>
        /// With no fonts the run has no RunProperties at all, so every slot must come from the
        /// paragraph style or the defaults.
        /// </summary>
        private static Run CreateRun(string text, RunFonts? fonts = null)
        {
            var run = new Run();
            if (fonts is not null) run.Append(new RunProperties(fonts));
            // Preserve keeps the leading space in " ABC" and similar text.
            run.Append(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
            return run;
        }

        private static RunFonts Fonts(string ascii, string highAnsi, string eastAsia, string cs) => new() { Ascii = ascii, HighAnsi = highAnsi, EastAsia = eastAsia, ComplexScript = cs };

        /// <summary>
        /// The document defaults and Normal both set all four slots (Arial, Arial, Song, Arial).
        /// Heading 1 sets only ascii and hAnsi and is basedOn Normal, which is the inheritance the
        /// A and D checks test. OutlineLevel 0 is the first outline level.
        /// </summary>
        private static void AddStyles(MainDocumentPart mainPart)
        {
            StyleDefinitionsPart stylePart = mainPart.AddNewPart<StyleDefinitionsPart>();
            stylePart.Styles = new Styles(
                new DocDefaults(new RunPropertiesDefault(new RunPropertiesBaseStyle(Fonts("Arial", "Arial", Song, "Arial")))),
                new Style(new StyleName { Val = "Normal" }, new StyleRunProperties(Fonts("Arial", "Arial", Song, "Arial"))) { Type = StyleValues.Paragraph, StyleId = "Normal", Default = true },
                new Style(new StyleName { Val = "Heading 1" }, new BasedOn { Val = "Normal" }, new StyleParagraphProperties(new OutlineLevel { Val = 0 }), new StyleRunProperties(new RunFonts { Ascii = "Arial", HighAnsi = "Arial" })) { Type = StyleValues.Paragraph, StyleId = "Heading1" });
            stylePart.Styles.Save();
        }

        private static void AddTheme(MainDocumentPart mainPart)
        {
            using Stream stream = mainPart.AddNewPart<ThemePart>().GetStream(FileMode.Create, FileAccess.Write);
            using var writer = new StreamWriter(stream, new UTF8Encoding(false));
            // The theme XML is written by hand. Its minor font has Calibri for Latin and 宋体 as the
            // Hans entry, which is the value the THEME: check expects.
            writer.Write("<a:theme xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" name=\"EastAsiaFontSlot\">\n  <a:themeElements>\n    <a:clrScheme name=\"Colors\"><a:dk1><a:srgbClr val=\"000000\"/></a:dk1><a:lt1><a:srgbClr val=\"FFFFFF\"/></a:lt1></a:clrScheme>\n    <a:fontScheme name=\"Fonts\">\n      <a:majorFont><a:latin typeface=\"Arial\"/><a:font script=\"Hans\" typeface=\"黑体\"/></a:majorFont>\n      <a:minorFont><a:latin typeface=\"Calibri\"/><a:font script=\"Hans\" typeface=\"宋体\"/></a:minorFont>\n    </a:fontScheme>\n    <a:fmtScheme name=\"Format\"><a:fillStyleLst/><a:lnStyleLst/><a:effectStyleLst/><a:bgFillStyleLst/></a:fmtScheme>\n  </a:themeElements>\n</a:theme>");
        }

        private static IReadOnlyList<ResolvedVisibleCharacterFormatting> ResolveCharacters(string sample, string marker)
        {
            // The file is opened read-only, so resolving characters cannot change the hash that
            // the last check compares.
            using var document = WordprocessingDocument.Open(sample, false);
            Paragraph paragraph = document.MainDocumentPart!.Document!.Body!.Descendants<Paragraph>().First(item => item.InnerText.Contains(marker, StringComparison.Ordinal));
            // A new audit index and resolver are built from the freshly opened document on every
            // call.
            var index = DocumentAuditIndexBuilder.Build(document);
            EffectiveFormattingResolver resolver = EffectiveFormattingResolver.GetOrCreate(document.MainDocumentPart!);
            return resolver.ResolveVisibleCharacterFormatting(paragraph, documentIndex: index);
        }

        private static EffectiveRunFormatting ResolveFormatting(string sample, string marker)
        {
            using var document = WordprocessingDocument.Open(sample, false);
            Paragraph paragraph = document.MainDocumentPart!.Document!.Body!.Descendants<Paragraph>().First(item => item.InnerText.Contains(marker, StringComparison.Ordinal));
            // Only the paragraph's first run is resolved; the title paragraph has a single run.
            Run run = paragraph.Descendants<Run>().First();
            return EffectiveFormattingResolver.GetOrCreate(document.MainDocumentPart).ResolveRunFormatting(run, paragraph);
        }

        /// <summary>
        /// Builds an in-memory document with no styles or theme part and a run that names only
        /// ascii and hAnsi. The eastAsia slot then has no source anywhere, and the resolver must
        /// report it as Missing rather than substituting a Latin font. The Latin names are compared
        /// ignoring case.
        /// </summary>
        private static bool MissingEastAsiaIsSafe()
        {
            using var stream = new MemoryStream();
            using var document = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document, true);
            MainDocumentPart mainPart = document.AddMainDocumentPart();
            Run run = CreateRun("缺失", new RunFonts { Ascii = "Arial", HighAnsi = "Calibri" });
            var paragraph = new Paragraph(run);
            mainPart.Document = new Document(new Body(paragraph));
            mainPart.Document.Save();
            ResolvedVisibleCharacterFormatting character = EffectiveFormattingResolver.GetOrCreate(mainPart).ResolveVisibleCharacterFormatting(paragraph).First();
            return character.ResolutionStatus == FontResolutionStatus.Missing && !character.HasConfirmedFont && !string.Equals(character.FontName, "Arial", StringComparison.OrdinalIgnoreCase) && !string.Equals(character.FontName, "Calibri", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The entries are sorted ordinally before joining, so issues returned in a different order
        /// still give the same signature.
        /// </summary>
        private static string Signature(AuditRunResult result) => string.Join('|', result.Issues.Select(issue => $"{issue.RuleId}:{issue.SourceText}:{issue.HighlightText}:{issue.CharacterStart}:{issue.CharacterLength}:{issue.Actual}").OrderBy(value => value, StringComparer.Ordinal));
        /// <summary>
        /// Returns 0 when the file has no comments part.
        /// </summary>
        private static int CountComments(string path) { using var document = WordprocessingDocument.Open(path, false); return document.MainDocumentPart?.WordprocessingCommentsPart?.Comments?.Elements<Comment>().Count() ?? 0; }
        /// <summary>
        /// The hash is uppercase hexadecimal from Convert.ToHexString, compared ordinally in Run.
        /// </summary>
        private static string Hash(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
    }
}
