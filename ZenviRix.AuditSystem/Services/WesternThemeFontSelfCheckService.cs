/*
 * Builds a small Word document whose Latin-text runs take their font from theme font slots, audits
 * it with rules that require the Song font for body, table and level-1 heading text, and checks
 * that table characters resolved through the theme are not flagged. Run creates a fresh folder,
 * writes and hashes the sample, audits it once, and resolves per-character fonts for chosen runs.
 * It then records exactly one pass or fail line per AssertTrue call, re-audits four more times to
 * compare results, and exports comments when issues exist. Finally it re-hashes the sample to
 * prove it is unchanged and writes a UTF-8 report.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ZenviRix.AuditSystem.Models;
using ZenviRix.AuditSystem.Word;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZenviRix.AuditSystem.Services;

public static class WesternThemeFontSelfCheckService
{
    /// <summary>
    /// Number of AssertTrue calls one Run makes: four font checks, eleven character and paragraph
    /// checks, one repeat check, one comment check (only one branch of the issue-count test runs),
    /// and one hash check, giving 18.
    /// </summary>
    private const int ExpectedCount = 18;
    private const string Song = "宋体";
    /// <summary>
    /// Matches the latin typeface of the theme's majorFont written by AddTheme, so a run pointing
    /// at the major theme slots should resolve its Latin characters to this name.
    /// </summary>
    private const string DengXianLight = "等线 Light";

    public static WesternThemeFontSelfCheckResult Run(string diagnosticsDirectory)
    {
        // The timestamp carries milliseconds, so each run writes into its own folder and the
        // comment output checked later starts out absent.
        string testRoot = Path.Combine(
            diagnosticsDirectory,
            $"WesternThemeFont_{DateTime.Now:yyyyMMdd_HHmmssfff}");
        Directory.CreateDirectory(testRoot);
        string sample = Path.Combine(testRoot, "WesternThemeFontSample.docx");
        string reportPath = Path.Combine(testRoot, "SelfCheckReport.txt");
        CreateSample(sample);
        // Taken before any audit or export, so the final assertion can compare against the
        // untouched bytes.
        string originalHash = Hash(sample);
        List<string> details = [];
        List<string> diagnostics = [];
        int passed = 0;
        // Each call appends one numbered line, so details.Count always equals the number of calls
        // made. An exception from the assertion is caught, recorded with its type and message, and
        // counted as a failure without incrementing passed.
        void AssertTrue(string name, Func<bool> assertion)
        {
            bool ok;
            try { ok = assertion(); }
            catch (Exception exception)
            {
                ok = false;
                details.Add($"{details.Count + 1}. {name}: 失败（{exception.GetType().Name}: {exception.Message}）");
                return;
            }
            details.Add($"{details.Count + 1}. {name}: {(ok ? "通过" : "失败")}");
            if (ok) passed++;
        }

        var rules = CreateRules();
        var first = Audit(sample, rules);
        var tableIssues = first.Issues.Where(issue => issue.RuleId == "TABLE_FONT_NAME").ToList();
        // The target run is "1.5m", so "1" is its first character and is expected to take the
        // asciiTheme slot.
        var run = CharacterFont(sample, "TABLE_THEME:", "1");
        // The target run here is "².4cm" and sets hAnsiTheme but no asciiTheme, so its first
        // character is expected to resolve through hAnsiTheme.
        var hansiRun = CharacterFont(sample, "TABLE_HANSI_THEME:", "²");
        diagnostics.Add("asciiTheme诊断：" + Describe(run));
        diagnostics.Add("hAnsiTheme诊断：" + Describe(hansiRun));
        diagnostics.Add("标题识别诊断：" + DescribeHeading(sample, rules));
        diagnostics.AddRange(first.Issues.Select(issue => $"问题诊断：Rule={issue.RuleId};Source={issue.SourceText};Highlight={issue.HighlightText};Length={issue.CharacterLength};Actual={issue.Actual}"));
        AssertTrue("表格主题字体1.5m完整检出", () => first.IsCompleted && !tableIssues.Any(issue => issue.SourceText.Contains("TABLE_THEME:", StringComparison.Ordinal)));
        // Unlike the hAnsi check below, this one also requires the font source to report that the
        // theme was resolved.
        AssertTrue("asciiTheme映射为等线Light", () => run is not null && string.Equals(run.FontName, DengXianLight, StringComparison.Ordinal) && run.SelectedFontSlot.Contains("asciiTheme", StringComparison.OrdinalIgnoreCase) && run.FontSource.IsThemeResolved);
        AssertTrue("hAnsiTheme映射为等线Light", () => hansiRun is not null && string.Equals(hansiRun.FontName, DengXianLight, StringComparison.Ordinal) && hansiRun.SelectedFontSlot.Contains("hAnsiTheme", StringComparison.OrdinalIgnoreCase));
        // CharacterFonts returns only characters of the target run and reopens the sample on each
        // call, so it is called once per filter.
        AssertTrue("中文宋体不覆盖西文主题字体", () => CharacterFonts(sample, "TABLE_THEME:").Where(character => character.Character is "1" or "." or "5" or "m").All(character => character.FontName == DengXianLight) && CharacterFonts(sample, "TABLE_THEME:").Where(character => character.CharacterCategory == CharacterCategory.Chinese).All(character => character.FontName == Song));

        // HasCharacterIssue matches by substring, so an issue whose original text is "1.5m" counts
        // against each of "1", ".", "5" and "m".
        AssertTrue("Digit 1 ignores Chinese-only font rule", () => !HasCharacterIssue(tableIssues, "TABLE_THEME:", "1"));
        AssertTrue("Decimal point ignores Chinese-only font rule", () => !HasCharacterIssue(tableIssues, "TABLE_THEME:", "."));
        AssertTrue("Digit 5 ignores Chinese-only font rule", () => !HasCharacterIssue(tableIssues, "TABLE_THEME:", "5"));
        AssertTrue("Latin m ignores Chinese-only font rule", () => !HasCharacterIssue(tableIssues, "TABLE_THEME:", "m"));
        AssertTrue("Mixed Latin run has no table issue", () => tableIssues.All(issue => !issue.SourceText.Contains("TABLE_THEME:", StringComparison.Ordinal)));
        AssertTrue("Latin punctuation has no table issue", () => tableIssues.All(issue => !issue.SourceText.Contains("TABLE_DOT:", StringComparison.Ordinal)));
        AssertTrue("Direct ascii has no table issue", () => tableIssues.All(issue => !issue.SourceText.Contains("TABLE_ASCII_OK:", StringComparison.Ordinal)));
        // This run sets only hAnsi to Calibri and leaves ascii unset, so its ASCII digit takes the
        // ascii font inherited from the Normal style and document defaults, which is Song.
        AssertTrue("Direct hAnsi has no table issue", () => tableIssues.All(issue => !issue.SourceText.Contains("TABLE_HANSI_BAD:", StringComparison.Ordinal)));
        // The body rule is expected to flag the same theme-font run that the table rule leaves
        // alone; the issue must cover the whole "1.5m" text.
        AssertTrue("Body Latin run participates in the configured font audit", () => first.Issues.Any(issue => issue.RuleId == "BODY_FONT_NAME" && issue.SourceText.Contains("BODY_THEME:", StringComparison.Ordinal) && issue.OriginalCharacter.Contains("1.5m", StringComparison.Ordinal)));
        AssertTrue("Heading Latin run has no Chinese-font issue", () => !first.Issues.Any(issue => issue.SourceText.Contains("HEADING_THEME:", StringComparison.Ordinal)));
        AssertTrue("Nested table Latin run has no Chinese-font issue", () => !tableIssues.Any(issue => issue.SourceText.Contains("NESTED_THEME:", StringComparison.Ordinal)));

        // The first audit is element zero; the loop adds four more, giving the five results the
        // assertion compares.
        var repeatedCounts = new List<int> { first.Issues.Count };
        var signatures = new List<string> { Signature(first) };
        for (int index = 1; index < 5; index++)
        {
            var repeated = Audit(sample, rules);
            repeatedCounts.Add(repeated.Issues.Count);
            signatures.Add(Signature(repeated));
        }
        // Both the issue counts and the order-independent signatures must collapse to a single
        // distinct value.
        AssertTrue("同一文件连续审核5次结果一致", () => repeatedCounts.Distinct().Count() == 1 && signatures.Distinct(StringComparer.Ordinal).Count() == 1);
        string commentOutput = Path.Combine(testRoot, "WesternThemeFontComments.docx");
        // With no issues no export is attempted, so the check only confirms nothing was written at
        // the output path.
        if (first.Issues.Count == 0)
        {
            AssertTrue("零问题样本不生成无意义批注", () => !File.Exists(commentOutput));
        }
        else
        {
            var export = WordCommentExportService.Generate(sample, first.Issues, commentOutput);
            // Requires agreement between the export result's own count, the issue list, and the
            // comments actually read back from the written file.
            AssertTrue("Word批注数量与问题汇总一致", () => export.IsComplete && export.AddedCommentCount == first.Issues.Count && CountComments(commentOutput) == first.Issues.Count);
        }
        AssertTrue("原始Word Hash不变", () => string.Equals(originalHash, Hash(sample), StringComparison.Ordinal));

        // complete guards against an assertion being skipped; ok needs both the full count and all
        // 18 passed.
        bool complete = details.Count == ExpectedCount;
        bool ok = complete && passed == ExpectedCount;
        // Report order is header, overall result, pass count, call chain, the five issue counts,
        // sample path, a blank line, diagnostics, another blank line, then the numbered details,
        // written as UTF-8 without a byte order mark.
        File.WriteAllLines(reportPath, new[]
        {
            "v13 西文主题字体专项回归自检",
            "总体结果：" + (ok ? "通过" : "失败"), $"通过：{passed}/{ExpectedCount}",
            "调用链：WordAuditEngine -> TableFormatAuditService -> EffectiveFormattingResolver.ResolveVisibleCharacterFormatting -> AuditIssue -> WordCommentExportService",
            "连续5次问题数：" + string.Join(",", repeatedCounts), "样本路径：" + sample, string.Empty
        }.Concat(diagnostics).Concat([string.Empty]).Concat(details), new UTF8Encoding(false));
        return new WesternThemeFontSelfCheckResult(
            ExpectedCount,
            complete ? passed : Math.Min(passed, ExpectedCount - 1),
            details,
            sample,
            reportPath,
            repeatedCounts);
    }

    /// <summary>
    /// Blocks on the engine's asynchronous run, so callers get a finished result synchronously.
    /// </summary>
    private static AuditRunResult Audit(string sample, AuditRuleSet rules) =>
        new WordAuditEngine(null).RunAsync(sample, rules, null, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Body, table and level-1 heading rules all demand Song, so any Latin character resolving to
    /// the theme font would break a rule unless the rule ignores it. Heading1 is mapped both by the
    /// appended style text line and by a style mapping whose id and name match the style AddStyles
    /// defines.
    /// </summary>
    private static AuditRuleSet CreateRules()
    {
        var rules = new AuditRuleSet();
        rules.Body.CheckFontName = true; rules.Body.FontName = Song;
        rules.Table.CheckFontName = true; rules.Table.FontName = Song;
        rules.Heading.Level1.IsEnabled = true; rules.Heading.Level1.CheckFontName = true; rules.Heading.Level1.FontName = Song; rules.Heading.Level1.UseNumberingPattern = true;
        rules.Heading.Level1.MappedStylesText += Environment.NewLine + "Heading1";
        rules.Heading.StyleMappings.Add(new HeadingStyleMapping { HeadingLevel = 1, StyleId = "Heading1", StyleName = "heading 1" });
        rules.Entity.EnableLocalModel = false;
        rules.Entity.UseLocalDictionary = false;
        return rules;
    }

    /// <summary>
    /// Theme and styles parts are added before the body so the fonts its runs refer to exist. The
    /// body holds a body paragraph, a heading paragraph, a six-row table whose last row nests
    /// another table, and section properties last.
    /// </summary>
    private static void CreateSample(string path)
    {
        using var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var main = document.AddMainDocumentPart();
        AddTheme(main);
        AddStyles(main);
        var body = new Body(
            TargetParagraph("BODY_THEME:", "1.5m"),
            TargetParagraph("1. HEADING_THEME:", "1.5m", "Heading1"),
            new Table(
                Row(TargetParagraph("TABLE_THEME:", "1.5m")),
                Row(TargetParagraph("TABLE_HANSI_THEME:", "².4cm", useHAnsiTheme: true)),
                Row(DotOnlyParagraph()),
                Row(TargetParagraph("TABLE_ASCII_OK:", "1", directAscii: Song)),
                Row(TargetParagraph("TABLE_HANSI_BAD:", "1", directHAnsi: "Calibri")),
                new TableRow(new TableCell(new Paragraph(), new Table(Row(TargetParagraph("NESTED_THEME:", "1.5m"))), new Paragraph()))),
            new SectionProperties());
        main.Document = new Document(body);
        main.Document.Save();
    }

    /// <summary>
    /// Produces three runs: a leading run with the marker and Chinese text, the target run, and a
    /// trailing Chinese run. The outer runs carry no run properties and inherit Song from the
    /// style. Passing either direct font replaces the theme attributes entirely; useHAnsiTheme
    /// drops asciiTheme but keeps hAnsiTheme.
    /// </summary>
    private static Paragraph TargetParagraph(string marker, string target, string paragraphStyle = "Normal", bool useHAnsiTheme = false, string? directAscii = null, string? directHAnsi = null)
    {
        var paragraphProperties = new ParagraphProperties(new ParagraphStyleId { Val = paragraphStyle });
        // Heading paragraphs get a direct outline level 0 in addition to the one the Heading1
        // style defines.
        if (paragraphStyle.Equals("Heading1", StringComparison.OrdinalIgnoreCase))
        {
            paragraphProperties.Append(new OutlineLevel { Val = 0 });
        }

        var runProperties = new RunProperties();
        if (directAscii is not null || directHAnsi is not null)
        {
            runProperties.Append(new RunFonts { Ascii = directAscii, HighAnsi = directHAnsi });
        }
        else
        {
            runProperties.Append(new RunFonts
            {
                AsciiTheme = !useHAnsiTheme ? ThemeFontValues.MajorAscii : null,
                HighAnsiTheme = ThemeFontValues.MajorHighAnsi
            });
        }

        var paragraph = new Paragraph(
            paragraphProperties,
            TextRun(marker + "弱电综合布线箱采用壁挂 "),
            new Run(
                runProperties,
                new Text(target) { Space = SpaceProcessingModeValues.Preserve }),
            TextRun(" 的方式安装。"));
        return paragraph;
    }

    /// <summary>
    /// Splits "1.5m" into three runs so only the decimal point uses theme fonts while the digits
    /// and "m" carry direct Song. No run here has the text "1.5m", so this paragraph serves only
    /// the audit checks and cannot be passed to CharacterFonts.
    /// </summary>
    private static Paragraph DotOnlyParagraph()
    {
        var paragraph = new Paragraph(
            new ParagraphProperties(new ParagraphStyleId { Val = "Normal" }),
            TextRun("TABLE_DOT:弱电 "),
            DirectRun("1", Song),
            ThemeRun(".", asciiTheme: true),
            DirectRun("5m", Song),
            TextRun(" 方式"));
        return paragraph;
    }

    /// <summary>
    /// Every call in this class passes asciiTheme true, so the produced run sets both the major
    /// ascii and major hAnsi theme slots.
    /// </summary>
    private static Run ThemeRun(string text, bool asciiTheme) => new(new RunProperties(new RunFonts
    {
        AsciiTheme = asciiTheme ? ThemeFontValues.MajorAscii : null,
        HighAnsiTheme = ThemeFontValues.MajorHighAnsi
    }), new Text(text));
    /// <summary>
    /// With hAnsi left at its default of null, only the ascii font is set directly.
    /// </summary>
    private static Run DirectRun(string text, string ascii, string? hAnsi = null) => new(new RunProperties(new RunFonts { Ascii = ascii, HighAnsi = hAnsi }), new Text(text));
    private static Run TextRun(string text) => new(new Text(text));

    private static TableRow Row(Paragraph paragraph) => new(new TableCell(paragraph));

    /// <summary>
    /// Sets all four font slots to the same font, so a run that overrides nothing resolves to it
    /// for any character class.
    /// </summary>
    private static RunFonts Fonts(string font) => new()
    { Ascii = font, HighAnsi = font, EastAsia = font, ComplexScript = font };

    private static void AddStyles(MainDocumentPart mainPart)
    {
        var stylesPart = mainPart.AddNewPart<StyleDefinitionsPart>();
        // Document defaults, the default Normal style and heading 1 all use Song; heading 1
        // inherits from Normal and adds outline level 0.
        stylesPart.Styles = new Styles(
            new DocDefaults(new RunPropertiesDefault(new RunPropertiesBaseStyle(Fonts(Song)))),
            new Style(new StyleName { Val = "Normal" }, new StyleRunProperties(Fonts(Song))) { Type = StyleValues.Paragraph, StyleId = "Normal", Default = true },
            new Style(
                new StyleName { Val = "heading 1" },
                new BasedOn { Val = "Normal" },
                new StyleParagraphProperties(new OutlineLevel { Val = 0 }),
                new StyleRunProperties(Fonts(Song))) { Type = StyleValues.Paragraph, StyleId = "Heading1" });
        stylesPart.Styles.Save();
    }

    /// <summary>
    /// Writes the theme XML by hand. The major scheme gives the Latin slot the DengXianLight value
    /// and a separate Hans script font, while the minor scheme is Calibri plus Song. Target runs
    /// use only the major slots.
    /// </summary>
    private static void AddTheme(MainDocumentPart mainPart)
    {
        using var stream = mainPart.AddNewPart<ThemePart>().GetStream(FileMode.Create, FileAccess.Write);
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        writer.Write("""
<a:theme xmlns:a="http://schemas.openxmlformats.org/drawingml/2006/main" name="WesternFontSelfCheck">
  <a:themeElements>
    <a:clrScheme name="Colors"><a:dk1><a:srgbClr val="000000"/></a:dk1><a:lt1><a:srgbClr val="FFFFFF"/></a:lt1></a:clrScheme>
    <a:fontScheme name="Fonts">
      <a:majorFont><a:latin typeface="等线 Light"/><a:font script="Hans" typeface="等线"/></a:majorFont>
      <a:minorFont><a:latin typeface="Calibri"/><a:font script="Hans" typeface="宋体"/></a:minorFont>
    </a:fontScheme>
    <a:fmtScheme name="Format"><a:fillStyleLst/><a:lnStyleLst/><a:effectStyleLst/><a:bgFillStyleLst/></a:fmtScheme>
  </a:themeElements>
</a:theme>
""");
    }

    /// <summary>
    /// Returns the first character of the target run whose text equals value, or null if none
    /// matches.
    /// </summary>
    private static ResolvedVisibleCharacterFormatting? CharacterFont(string sample, string marker, string value) =>
        CharacterFonts(sample, marker).FirstOrDefault(character => character.Character == value);

    /// <summary>
    /// Opens the sample read-only and takes the first paragraph containing the marker; each marker
    /// used is unique in the sample. The target run must have visible text "1.5m" or "².4cm",
    /// otherwise First throws. Characters are matched to the run by reference, which works because
    /// both come from the same opened document.
    /// </summary>
    private static IReadOnlyList<ResolvedVisibleCharacterFormatting> CharacterFonts(string sample, string marker)
    {
        using var document = WordprocessingDocument.Open(sample, false);
        var paragraph = document.MainDocumentPart!.Document!.Body!
            .Descendants<Paragraph>()
            .First(item => item.InnerText.Contains(marker, StringComparison.Ordinal));
        var targetRun = paragraph.Descendants<Run>().First(run =>
        {
            string text = EffectiveFormattingResolver.GetVisibleText(run);
            return text == "1.5m" || text == "².4cm";
        });
        var index = DocumentAuditIndexBuilder.Build(document);
        return EffectiveFormattingResolver.GetOrCreate(document.MainDocumentPart)
            .ResolveVisibleCharacterFormatting(paragraph, default, index)
            .Where(character => ReferenceEquals(character.SourceRun, targetRun))
            .ToList();
    }

    private static bool HasCharacterIssue(IEnumerable<AuditIssue> issues, string marker, string character) =>
        issues.Any(issue => issue.SourceText.Contains(marker, StringComparison.Ordinal) && issue.OriginalCharacter.Contains(character, StringComparison.Ordinal));

    /// <summary>
    /// Each issue is flattened to rule, text, character, offset, length and actual value, then
    /// sorted ordinally, so issue order does not affect comparison but duplicate issues still
    /// change the result.
    /// </summary>
    private static string Signature(AuditRunResult result) => string.Join("|",
        result.Issues.Select(issue => $"{issue.RuleId}:{issue.SourceText}:{issue.OriginalCharacter}:{issue.CharacterStart}:{issue.CharacterLength}:{issue.Actual}")
            .OrderBy(value => value, StringComparer.Ordinal));

    /// <summary>
    /// Returns 0 when the comments part or its comments element is absent.
    /// </summary>
    private static int CountComments(string path)
    {
        using var document = WordprocessingDocument.Open(path, false);
        return document.MainDocumentPart?.WordprocessingCommentsPart?.Comments?.Elements<Comment>().Count() ?? 0;
    }
    /// <summary>
    /// Hashes the whole file with SHA-256 and returns uppercase hex, so any byte change alters the
    /// string.
    /// </summary>
    private static string Hash(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    /// <summary>
    /// Shows the run's direct font attributes and its paragraph and table styles next to the
    /// resolved slot, font and source, so a wrong mapping can be traced back to where it came from.
    /// </summary>
    private static string Describe(ResolvedVisibleCharacterFormatting? character)
    {
        if (character is null) return "<none>";
        var fonts = character.SourceRun?.RunProperties?.RunFonts;
        var paragraph = character.SourceRun?.Ancestors<Paragraph>().FirstOrDefault();
        var table = paragraph?.Ancestors<Table>().FirstOrDefault();
        return $"Character={character.Character};" +
               $"UnicodeCodePoint={character.UnicodeCodePoint};" +
               $"RunIndex={character.RunIndex};" +
               $"ascii={Value(fonts?.Ascii?.Value)};" +
               $"hAnsi={Value(fonts?.HighAnsi?.Value)};" +
               $"eastAsia={Value(fonts?.EastAsia?.Value)};" +
               $"cs={Value(fonts?.ComplexScript?.Value)};" +
                $"asciiTheme={Attribute(fonts, "asciiTheme")};" +
                $"hAnsiTheme={Attribute(fonts, "hAnsiTheme")};" +
                $"eastAsiaTheme={Attribute(fonts, "eastAsiaTheme")};" +
                $"csTheme={Attribute(fonts, "cstheme")};" +
                $"hint={Attribute(fonts, "hint")};" +
                $"CharacterStyle={Value(character.SourceRun?.RunProperties?.RunStyle?.Val?.Value)};" +
                $"ParagraphStyle={Value(paragraph?.ParagraphProperties?.ParagraphStyleId?.Val?.Value)};" +
                $"TableStyle={Value(table?.TableProperties?.TableStyle?.Val?.Value)};" +
                $"SelectedFontSlot={character.SelectedFontSlot};" +
                $"EffectiveFontName={character.FontName};" +
                $"EffectiveFontSource={Source(character.FontSource)};" +
                $"Theme={character.FontSource.IsThemeResolved};" +
                $"ThemeReference={character.FontSource.ThemeReference}";
    }

    private static string Source(FormattingSourceInfo source) =>
        $"{source.SourceType}/{source.Description}/Style={source.StyleId}/" +
        $"Depth={source.InheritanceDepth}/Diagnostic={source.Diagnostic}";

    private static string Value(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "<none>" : value.Trim();

    private static string Attribute(OpenXmlElement? element, string localName) =>
        element is null
            ? "<none>"
            : Value(element.GetAttributes().FirstOrDefault(item => item.LocalName.Equals(localName, StringComparison.OrdinalIgnoreCase)).Value);

    /// <summary>
    /// Classifies the heading paragraph with the same heading rules the audit uses and reports how
    /// it was recognized, so a missing heading issue can be told apart from a misclassified
    /// paragraph.
    /// </summary>
    private static string DescribeHeading(string sample, AuditRuleSet rules)
    {
        using var document = WordprocessingDocument.Open(sample, false);
        var paragraph = document.MainDocumentPart!.Document!.Body!
            .Descendants<Paragraph>()
            .First(item => item.InnerText.Contains("HEADING_THEME:", StringComparison.Ordinal));
        var result = new HeadingClassificationService(document.MainDocumentPart, rules.Heading)
            .Classify(paragraph);
        return $"Classification={result.Classification};Level={result.HeadingLevel};Source={result.RecognitionSource};" +
               $"StyleId={result.StyleId};StyleName={result.StyleName};Outline={result.OutlineLevel};Detail={result.RecognitionDetail}";
    }
}
