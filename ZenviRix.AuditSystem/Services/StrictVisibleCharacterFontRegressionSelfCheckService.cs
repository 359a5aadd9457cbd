/*
 * Runs a fixed regression suite for the per-character font audit. Each case builds a small .docx
 * whose runs set the four RunFonts slots separately, audits it with only the body font-name rule
 * switched on, and checks the body font issues that come back. All files go into a fresh
 * timestamped folder under the given diagnostics directory, and a UTF-8 report lists one pass or
 * fail line per case. Cases run in source order, and TEST14 reuses the document built for TEST11,
 * so that document must exist first.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using ZenviRix.AuditSystem.Models;
using ZenviRix.AuditSystem.Word;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZenviRix.AuditSystem.Services;

public static class StrictVisibleCharacterFontRegressionSelfCheckService
{
    /// <summary>
    /// Returns the case total, the passed count, the detail lines, the folder and the report path.
    /// The total is details.Count, which equals the number of Assert calls because Assert adds one
    /// line per call.
    /// </summary>
    public static StrictVisibleCharacterFontRegressionSelfCheckResult Run(string diagnosticsDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(diagnosticsDirectory);

        // The millisecond timestamp gives each run its own folder, so repeated runs neither share
        // nor overwrite their test documents.
        string root = Path.Combine(
            diagnosticsDirectory,
            "StrictVisibleCharacterFont_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfff"));

        Directory.CreateDirectory(root);

        List<string> details = [];
        int passed = 0;

        // "10" is 宋体 in every slot, while "m" has 仿宋 in its ascii and hAnsi slots. The case
        // expects one issue covering only "m", so the correct digits in the same paragraph must
        // not be flagged.
        string unitM = CreateDocument(root, "TEST01_10m.docx", body =>
        {
            body.Append(Paragraph(
                Run("10", "宋体", "宋体", "宋体", "宋体"),
                Run("m", "仿宋", "仿宋", "宋体", "宋体")));
        });

        Assert(
            ref passed,
            details,
            "TEST01",
            "10m 中仅仿宋 m 报错",
            () => HasOnlyFontIssues(RunAudit(unitM), "m"));

        // The three characters of "MPa" sit in one wrong run and must produce one merged issue
        // highlighting "MPa", not three single-character issues.
        string mpa = CreateDocument(root, "TEST02_1.0MPa.docx", body =>
        {
            body.Append(Paragraph(
                Run("压力等级 1.0", "宋体", "宋体", "宋体", "宋体"),
                Run("MPa", "仿宋", "仿宋", "宋体", "宋体")));
        });

        Assert(
            ref passed,
            details,
            "TEST02",
            "1.0MPa 中连续仿宋 MPa 合并为一个问题",
            () => HasOnlyFontIssues(RunAudit(mpa), "MPa"));

        // φ differs only in its hAnsi slot, while its ascii slot is 宋体. An issue on φ alone shows
        // the engine reads hAnsi for this character, and "1-" and "0.80m" must stay clean.
        string phi = CreateDocument(root, "TEST03_Phi.docx", body =>
        {
            body.Append(Paragraph(
                Run("1-", "宋体", "宋体", "宋体", "宋体"),
                Run("φ", "宋体", "HGMinchoE", "宋体", "宋体"),
                Run("0.80m", "宋体", "宋体", "宋体", "宋体")));
        });

        Assert(
            ref passed,
            details,
            "TEST03",
            "希腊字母 φ 按 hAnsi 有效字体审核",
            () => HasOnlyFontIssues(RunAudit(phi), "φ"));

        // ∅ differs only in its ascii slot (Cambria Math). The case expects an issue, so a math
        // font gets no blanket exemption.
        string emptySet = CreateDocument(root, "TEST04_EmptySet.docx", body =>
        {
            body.Append(Paragraph(
                Run("∅", "Cambria Math", "宋体", "宋体", "宋体"),
                Run("40", "宋体", "宋体", "宋体", "宋体")));
        });

        Assert(
            ref passed,
            details,
            "TEST04",
            "数学符号 ∅ 不再因 Cambria Math 自动豁免",
            () => HasOnlyFontIssues(RunAudit(emptySet), "∅"));

        // TEST05 to TEST07 are controls. The same characters with every slot set to 宋体 must yield
        // no body font issue, which rules out false positives behind TEST02 to TEST04.
        string songMpa = CreateDocument(root, "TEST05_MPa_Song.docx", body =>
        {
            body.Append(Paragraph(
                Run("MPa", "宋体", "宋体", "宋体", "宋体")));
        });

        Assert(
            ref passed,
            details,
            "TEST05",
            "宋体 MPa 不报错",
            () => HasNoFontIssue(RunAudit(songMpa)));

        string songPhi = CreateDocument(root, "TEST06_Phi_Song.docx", body =>
        {
            body.Append(Paragraph(
                Run("φ", "宋体", "宋体", "宋体", "宋体")));
        });

        Assert(
            ref passed,
            details,
            "TEST06",
            "宋体 φ 不报错",
            () => HasNoFontIssue(RunAudit(songPhi)));

        string songEmptySet = CreateDocument(root, "TEST07_EmptySet_Song.docx", body =>
        {
            body.Append(Paragraph(
                Run("∅", "宋体", "宋体", "宋体", "宋体")));
        });

        Assert(
            ref passed,
            details,
            "TEST07",
            "宋体 ∅ 不报错",
            () => HasNoFontIssue(RunAudit(songEmptySet)));

        // Only the eastAsia slot is 仿宋. One issue over the whole Chinese string means CJK text is
        // judged by the eastAsia slot, not by ascii or hAnsi.
        string chinese = CreateDocument(root, "TEST08_Chinese_FangSong.docx", body =>
        {
            body.Append(Paragraph(
                Run("普通中文仿宋", "宋体", "宋体", "仿宋", "宋体")));
        });

        Assert(
            ref passed,
            details,
            "TEST08",
            "中文按 eastAsia 有效字体审核",
            () => HasOnlyFontIssues(RunAudit(chinese), "普通中文仿宋"));

        string upvc = CreateDocument(root, "TEST09_UPVC.docx", body =>
        {
            body.Append(Paragraph(
                Run("UPVC", "仿宋", "仿宋", "宋体", "宋体")));
        });

        Assert(
            ref passed,
            details,
            "TEST09",
            "连续 Latin 字符 UPVC 合并为一个问题",
            () => HasOnlyFontIssues(RunAudit(upvc), "UPVC"));

        string millimeter = CreateDocument(root, "TEST10_150mm.docx", body =>
        {
            body.Append(Paragraph(
                Run("150", "宋体", "宋体", "宋体", "宋体"),
                Run("mm", "仿宋", "仿宋", "宋体", "宋体")));
        });

        Assert(
            ref passed,
            details,
            "TEST10",
            "150mm 中仅仿宋 mm 报错",
            () => HasOnlyFontIssues(RunAudit(millimeter), "mm"));

        // TEST11 to TEST15 pass an explicit expected font to RunAudit instead of the default 宋体.
        string fangsongGb2312 = CreateDocument(root, "TEST11_FangSongGb2312.docx", body =>
        {
            body.Append(Paragraph(
                Run(
                    "仿宋GB2312",
                    "仿宋_GB2312",
                    "仿宋_GB2312",
                    "仿宋_GB2312",
                    "仿宋_GB2312")));
        });

        Assert(
            ref passed,
            details,
            "TEST11",
            "规则仿宋_GB2312、实际仿宋_GB2312，不生成字体问题",
            () => HasNoFontIssue(RunAudit(fangsongGb2312, "仿宋_GB2312")));

        // The English family name FangSong_GB2312 is expected to satisfy the rule 仿宋_GB2312
        // without raising an issue.
        string englishFamily = CreateDocument(root, "TEST12_FangSongGb2312_EnglishFamily.docx", body =>
        {
            body.Append(Paragraph(
                Run(
                    "英文Family名称",
                    "FangSong_GB2312",
                    "FangSong_GB2312",
                    "FangSong_GB2312",
                    "FangSong_GB2312")));
        });

        Assert(
            ref passed,
            details,
            "TEST12",
            "规则仿宋_GB2312、实际FangSong_GB2312，不生成字体问题",
            () => HasNoFontIssue(RunAudit(englishFamily, "仿宋_GB2312")));

        string normalFangSong = CreateDocument(root, "TEST13_NormalFangSong.docx", body =>
        {
            body.Append(Paragraph(
                Run(
                    "普通仿宋",
                    "仿宋",
                    "仿宋",
                    "仿宋",
                    "仿宋")));
        });

        // Plain 仿宋 must not satisfy the rule 仿宋_GB2312. The check also pins the reported Expected
        // and Actual names and requires a precise location.
        Assert(
            ref passed,
            details,
            "TEST13",
            "规则仿宋_GB2312、实际仿宋，生成字体问题",
            () => HasOnlyFontIssue(
                RunAudit(normalFangSong, "仿宋_GB2312"),
                "普通仿宋",
                "仿宋_GB2312",
                "仿宋"));

        // This case reuses the TEST11 document with the rule reversed: 仿宋 expected, 仿宋_GB2312
        // actual. It must report one issue, so the two names are not treated as interchangeable in
        // either direction.
        Assert(
            ref passed,
            details,
            "TEST14",
            "规则仿宋、实际仿宋_GB2312，生成字体问题",
            () => HasOnlyFontIssue(
                RunAudit(fangsongGb2312, "仿宋"),
                "仿宋GB2312",
                "仿宋",
                "仿宋_GB2312"));

        // A single 宋体 character sits between two 仿宋_GB2312 runs to test one-character precision
        // inside a correctly formatted body.
        string localMismatch = CreateDocument(root, "TEST15_FangSongGb2312_LocalMismatch.docx", body =>
        {
            body.Append(Paragraph(
                Run("主", "仿宋_GB2312", "仿宋_GB2312", "仿宋_GB2312", "仿宋_GB2312"),
                Run("错", "宋体", "宋体", "宋体", "宋体"),
                Run("体", "仿宋_GB2312", "仿宋_GB2312", "仿宋_GB2312", "仿宋_GB2312")));
        });

        Assert(
            ref passed,
            details,
            "TEST15",
            "仿宋_GB2312主体中的单个宋体字符精准审核、批注和HTML输出",
            () =>
            {
                // The same audit result feeds three outputs: the issue list, an annotated Word
                // copy with comments, and the HTML summary. The comment text is read back from the
                // saved copy, and every output must mention both the expected and the actual font
                // name.
                AuditRunResult result = RunAudit(localMismatch, "仿宋_GB2312");
                List<AuditIssue> fontIssues = FontIssues(result);
                string outputPath = Path.Combine(root, "TEST15_审核批注版.docx");
                WordCommentExportResult export = WordCommentExportService.Generate(localMismatch, fontIssues, outputPath);
                string commentText = ReadCommentText(outputPath);
                string html = HtmlSummaryExportService.BuildHtml(result);

                return fontIssues.Count == 1
                    && fontIssues[0].HighlightText == "错"
                    && fontIssues[0].OriginalCharacter == "错"
                    && fontIssues[0].CharacterLength == 1
                    && fontIssues[0].Expected == "仿宋_GB2312"
                    && fontIssues[0].Actual == "宋体"
                    && fontIssues[0].IsPreciselyLocated
                    && export.IsComplete
                    && export.AddedCommentCount == 1
                    && commentText.Contains("仿宋_GB2312", StringComparison.Ordinal)
                    && commentText.Contains("宋体", StringComparison.Ordinal)
                    && html.Contains("仿宋_GB2312", StringComparison.Ordinal)
                    && html.Contains("宋体", StringComparison.Ordinal);
            });

        // TEST16 builds no Word document. It round-trips a rule profile through RuleProfileService
        // to a JSON file, with the font check enabled for the body, table and level-1 heading
        // sections.
        Assert(
            ref passed,
            details,
            "TEST16",
            "字体规则方案JSON导出、导入和重新读取后保持仿宋_GB2312",
            () =>
            {
                string profilePath = Path.Combine(root, "TEST16_仿宋_GB2312规则方案.json");
                AuditRuleSet rules = new();
                rules.Body.CheckFontName = true;
                rules.Body.FontName = "仿宋_GB2312";
                rules.Table.CheckFontName = true;
                rules.Table.FontName = "仿宋_GB2312";
                rules.Heading.Level1.CheckFontName = true;
                rules.Heading.Level1.FontName = "仿宋_GB2312";

                RuleProfileService.Export(new RuleProfileDocument
                {
                    ProfileId = Guid.NewGuid(),
                    ProfileName = "仿宋_GB2312导入导出与重启恢复验证",
                    Rules = rules
                }, profilePath);

                RuleProfileDocument imported = RuleProfileService.ReadDocument(profilePath);
                return File.Exists(profilePath)
                    && imported.Rules.Body.CheckFontName
                    && imported.Rules.Body.FontName == "仿宋_GB2312"
                    && imported.Rules.Table.CheckFontName
                    && imported.Rules.Table.FontName == "仿宋_GB2312"
                    && imported.Rules.Heading.Level1.CheckFontName
                    && imported.Rules.Heading.Level1.FontName == "仿宋_GB2312";
            });

        // UTF8Encoding(true) writes a byte-order mark, so editors detect the encoding of the
        // Chinese detail lines.
        string reportPath = Path.Combine(root, "StrictVisibleCharacterFontRegressionReport.txt");
        File.WriteAllLines(reportPath, details, new UTF8Encoding(true));
        return new StrictVisibleCharacterFontRegressionSelfCheckResult(
            details.Count,
            passed,
            details,
            root,
            reportPath);
    }

    /// <summary>
    /// passed is taken by ref so the caller's count grows with each success. A throwing assertion
    /// counts as a failure, and the exception type and message are appended in full-width
    /// parentheses, so one bad case does not stop the later ones.
    /// </summary>
    private static void Assert(
        ref int passed,
        List<string> details,
        string testId,
        string description,
        Func<bool> assertion)
    {
        bool success;
        string error = string.Empty;
        try
        {
            success = assertion();
        }
        catch (Exception ex)
        {
            success = false;
            error = $"（{ex.GetType().Name}: {ex.Message}）";
        }

        details.Add($"{testId}：{description}：{(success ? "通过" : "失败")}{error}");
        if (success)
        {
            passed++;
        }
    }

    /// <summary>
    /// The build callback adds the paragraphs. SectionProperties is appended afterwards so it stays
    /// the last child of the body, as WordprocessingML expects. Disposing the document at the end
    /// of the method saves the package before the path is returned and audited.
    /// </summary>
    private static string CreateDocument(
        string root,
        string fileName,
        Action<Body> build)
    {
        string path = Path.Combine(root, fileName);
        using WordprocessingDocument document = WordprocessingDocument.Create(
            path,
            WordprocessingDocumentType.Document);
        MainDocumentPart mainPart = document.AddMainDocumentPart();
        Body body = new();
        build(body);
        body.Append(new SectionProperties());
        mainPart.Document = new Document(body);
        mainPart.Document.Save();
        return path;
    }

    /// <summary>
    /// Each call uses a fresh rule set with only the body font-name check turned on. It blocks on
    /// the async engine because the suite runs synchronously.
    /// </summary>
    private static AuditRunResult RunAudit(
        string path,
        string expectedFontName = "宋体")
    {
        AuditRuleSet rules = new();
        rules.Body.CheckFontName = true;
        rules.Body.FontName = expectedFontName;
        return new WordAuditEngine().RunAsync(
            path,
            rules).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Passes only when there is exactly one body font issue whose HighlightText and
    /// OriginalCharacter both equal the expected text under ordinal comparison. A case therefore
    /// fails if the bad characters are split across issues or if correct neighbours are included.
    /// </summary>
    private static bool HasOnlyFontIssues(
        AuditRunResult result,
        string expectedHighlight)
    {
        List<AuditIssue> issues = FontIssues(result);

        return issues.Count == 1
            && string.Equals(
                issues[0].HighlightText,
                expectedHighlight,
                StringComparison.Ordinal)
            && string.Equals(
                issues[0].OriginalCharacter,
                expectedHighlight,
                StringComparison.Ordinal);
    }

    private static bool HasNoFontIssue(AuditRunResult result) =>
        FontIssues(result).Count == 0;

    /// <summary>
    /// Adds ordinal checks on the reported Expected and Actual font names and requires
    /// IsPreciselyLocated, on top of the single-issue and highlight checks.
    /// </summary>
    private static bool HasOnlyFontIssue(
        AuditRunResult result,
        string expectedHighlight,
        string expectedFont,
        string actualFont)
    {
        List<AuditIssue> issues = FontIssues(result);

        return issues.Count == 1
            && string.Equals(
                issues[0].HighlightText,
                expectedHighlight,
                StringComparison.Ordinal)
            && string.Equals(
                issues[0].OriginalCharacter,
                expectedHighlight,
                StringComparison.Ordinal)
            && string.Equals(issues[0].Expected, expectedFont, StringComparison.Ordinal)
            && string.Equals(issues[0].Actual, actualFont, StringComparison.Ordinal)
            && issues[0].IsPreciselyLocated;
    }

    /// <summary>
    /// Filtering on RuleId "BODY_FONT_NAME" keeps issues from any other rule in the result out of
    /// every count.
    /// </summary>
    private static List<AuditIssue> FontIssues(AuditRunResult result)
    {
        return result.Issues
            .Where(issue => string.Equals(
                issue.RuleId,
                "BODY_FONT_NAME",
                StringComparison.Ordinal))
            .ToList();
    }

    /// <summary>
    /// Concatenates the inner text of every comment. The null-conditional chain and the empty
    /// fallback return an empty string when the document has no comments part.
    /// </summary>
    private static string ReadCommentText(string path)
    {
        using WordprocessingDocument document = WordprocessingDocument.Open(path, false);
        return string.Concat(
            document.MainDocumentPart?.WordprocessingCommentsPart?.Comments?.Elements<Comment>()
                .Select(comment => comment.InnerText) ?? []);
    }

    private static Paragraph Paragraph(params Run[] runs) => new(runs);

    /// <summary>
    /// Each parameter fills one RunFonts slot, so a test can make a single slot differ. FontSize
    /// Val "24" is in half-points, which gives every run 12 pt.
    /// </summary>
    private static Run Run(
        string text,
        string ascii,
        string highAnsi,
        string eastAsia,
        string complexScript)
    {
        RunFonts fonts = new()
        {
            Ascii = ascii,
            HighAnsi = highAnsi,
            EastAsia = eastAsia,
            ComplexScript = complexScript
        };

        return new Run(
            new RunProperties(fonts, new FontSize { Val = "24" }),
            new Text(text));
    }
}
