/*
 * Builds thirteen small Word documents in a timestamped folder under the diagnostics directory,
 * audits each with WordAuditEngine under a narrowly configured rule set, and records one numbered
 * pass/fail line per case. For each case, CreateDocument writes the file, RunAudit builds a fresh
 * AuditRuleSet, lets a Configure helper enable only the rule under test, and runs the engine
 * synchronously. HasIssue, Issues and HasBlankIssue then filter the resulting issues by rule id,
 * highlighted text or target type. The lines are written to a report file, and the result carries
 * the totals, the lines, the folder and the report path.
 */
using System.IO;
using System.Text;
using System.Threading;
using W = DocumentFormat.OpenXml.Wordprocessing;
using ZenviRix.AuditSystem.Audit;
using ZenviRix.AuditSystem.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;

namespace ZenviRix.AuditSystem.Services;

public static class FormatAuditSixIssueRegressionSelfCheckService
{
    public static FormatAuditSixIssueRegressionSelfCheckResult Run(string diagnosticsDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(diagnosticsDirectory);
        // The timestamp goes down to milliseconds, so repeated runs write to separate folders
        // instead of overwriting earlier documents.
        var root = Path.Combine(diagnosticsDirectory, "FormatAuditSixIssue_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfff"));
        Directory.CreateDirectory(root);
        var details = new List<string>();
        var passed = 0;
        // The entry number is details.Count + 1, taken before Add, so the first line reads "01.".
        // An exception thrown by the assertion counts as a failure, and its type and message are
        // appended to that line.
        void Check(string name, Func<bool> assertion)
        {
            bool ok;
            var suffix = string.Empty;
            try { ok = assertion(); }
            catch (Exception ex) { ok = false; suffix = $"（{ex.GetType().Name}: {ex.Message}）"; }
            details.Add($"{details.Count + 1:00}. {name}：{(ok ? "通过" : "失败")}{suffix}");
            if (ok) passed++;
        }

        // "32" half-points is 16 pt (三号), while the rule expects 四号 (14 pt), so a size issue must
        // be reported.
        var titleThree = CreateDocument(root, "01_Title_Three.docx", (mainPart, body) =>
        {
            body.Append(Heading("四、标题字号三号", "32"));
        });
        Check("测试01：标题要求四号、实际三号，生成字号问题", () => HasIssue(RunAudit(titleThree, rules =>
        {
            ConfigureHeadingSize(rules, "四号");
        }), RuleIds.HeadingFontSize(4)));

        var titleFour = CreateDocument(root, "02_Title_Four.docx", (mainPart, body) =>
        {
            // The 28 half-point size lives only in the style. OutlineLevel is zero-based, so Val 3
            // marks a level-4 heading. The case passes only if the engine resolves the inherited
            // size instead of treating the missing direct size as wrong.
            var styles = mainPart.AddNewPart<StyleDefinitionsPart>();
            styles.Styles = new W.Styles(
                new W.Style(
                    new W.StyleName { Val = "四级标题样式" },
                    new W.StyleParagraphProperties(new W.OutlineLevel { Val = 3 }),
                    new W.StyleRunProperties(new W.FontSize { Val = "28" }, new W.FontSizeComplexScript { Val = "28" })
                )
                { Type = W.StyleValues.Paragraph, StyleId = "Heading4Inherited" });
            styles.Styles.Save();
            body.Append(new W.Paragraph(
                new W.ParagraphProperties(new W.ParagraphStyleId { Val = "Heading4Inherited" }),
                new W.Run(new W.Text("四、标题字号四号"))));
        });
        Check("测试02：标题样式继承四号、Run 无直接字号，不生成字号问题", () => !HasIssue(RunAudit(titleFour, rules =>
        {
            ConfigureHeadingSize(rules, "四号");
        }), RuleIds.HeadingFontSize(4)));

        var red = CreateDocument(root, "03_Real_Red.docx", (mainPart, body) =>
        {
            // The case checks the highlight "红色", so the issue must point at the coloured run
            // rather than just exist somewhere in the document.
            body.Append(Paragraph("正常", "宋体"), Paragraph("红色", "宋体", "FF0000"));
        });
        Check("测试03：真实红色字体，生成颜色问题", () => HasIssue(RunAudit(red, ConfigureBodyColor), "BODY_FONT_COLOR", "红色"));

        var underline = CreateDocument(root, "04_Real_Underline.docx", (mainPart, body) =>
        {
            body.Append(Paragraph("正常", "宋体"), Paragraph("单下划线", "宋体", underline: W.UnderlineValues.Single));
        });
        Check("测试04：真实单下划线，生成下划线问题", () => HasIssue(RunAudit(underline, rules =>
        {
            rules.Body.DisallowUnderline = true;
        }), "BODY_UNDERLINE", "单下划线"));

        var commentVisual = CreateDocument(root, "05_Comment_Visual.docx", (mainPart, body) =>
        {
            var run = Run("正文正常", "宋体");
            // Range start, range end and reference share Id "0" to anchor the comment around a
            // plain body run. Only the comment's own content is red and underlined.
            body.Append(new W.Paragraph(new W.CommentRangeStart { Id = "0" }, run, new W.CommentRangeEnd { Id = "0" }, new W.Run(new W.CommentReference { Id = "0" })));
            var comments = mainPart.AddNewPart<WordprocessingCommentsPart>();
            comments.Comments = new W.Comments(new W.Comment(Paragraph("批注视觉红色下划线", "宋体", "FF0000", W.UnderlineValues.Single))
            { Id = "0", Author = "Reviewer", Initials = "R" });
            comments.Comments.Save();
        });
        Check("测试05：批注视觉红色/下划线不误报正文格式", () =>
        {
            var result = RunAudit(commentVisual, rules =>
            {
                ConfigureBodyColor(rules);
                rules.Body.DisallowUnderline = true;
            });
            // Both rules are enabled together, and the case passes only when neither produces an
            // issue.
            return !HasIssue(result, "BODY_FONT_COLOR") && !HasIssue(result, "BODY_UNDERLINE");
        });

        var unitM = CreateDocument(root, "06_Unit_M_FangSong.docx", (mainPart, body) =>
        {
            // The value is split into two runs so that only "m" uses the wrong font. The check
            // expects exactly one issue, with the highlight "m" and not "10m".
            body.Append(new W.Paragraph(
                Run("10", "宋体"),
                Run("m", "仿宋")));
        });
        Check("测试06：10m 中仿宋 m 仅报告 m 的字体问题", () =>
        {
            var issues = Issues(RunAudit(unitM, ConfigureBodyFont), "BODY_FONT_NAME");
            return issues.Count == 1 && issues[0].HighlightText == "m";
        });

        var mathSymbol = CreateDocument(root, "07_EmptySet_CambriaMath.docx", (mainPart, body) =>
        {
            body.Append(new W.Paragraph(Run("∅", "Cambria Math", underline: null), Run("40", "宋体")));
        });
        Check("测试07：严格字体审核下，∅ 使用 Cambria Math，生成字体问题", () => HasIssue(RunAudit(mathSymbol, ConfigureBodyFont), "BODY_FONT_NAME", "∅"));

        var ordinaryM = CreateDocument(root, "08_Ordinary_M_CambriaMath.docx", (mainPart, body) =>
            body.Append(Paragraph("m", "Cambria Math")));
        Check("测试08：普通英文 m 使用 Cambria Math，仍生成字体问题", () => HasIssue(RunAudit(ordinaryM, ConfigureBodyFont), "BODY_FONT_NAME", "m"));

        var bodyBlank = CreateDocument(root, "09_Real_Body_Blank.docx", (mainPart, body) =>
        {
            // A paragraph with no runs between two text paragraphs counts as a real blank line.
            body.Append(Paragraph("前文", "宋体"), new W.Paragraph(), Paragraph("后文", "宋体"));
        });
        Check("测试09：正文真实空白段落，生成空行问题", () => HasBlankIssue(RunAudit(bodyBlank, ConfigureBlankLine), "BlankParagraph"));

        var pageBreak = CreateDocument(root, "10_PageBreak.docx", (mainPart, body) =>
        {
            // The middle paragraph holds only a page break. Passing null to HasBlankIssue makes
            // any blank-line target type count as a failure.
            body.Append(Paragraph("前文", "宋体"), new W.Paragraph(new W.Run(new W.Break { Type = W.BreakValues.Page })), Paragraph("后文", "宋体"));
        });
        Check("测试10：分页符结构段落，不生成空行问题", () => !HasBlankIssue(RunAudit(pageBreak, ConfigureBlankLine), null));

        var sectionBreak = CreateDocument(root, "11_SectionBreak.docx", (mainPart, body) =>
        {
            // This paragraph exists only to carry section properties, so it is structural rather
            // than blank.
            body.Append(Paragraph("前文", "宋体"), new W.Paragraph(new W.ParagraphProperties(new W.SectionProperties())), Paragraph("后文", "宋体"));
        });
        Check("测试11：分节符结构段落，不生成空行问题", () => !HasBlankIssue(RunAudit(sectionBreak, ConfigureBlankLine), null));

        var verticalMerge = CreateDocument(root, "12_VMerge_Continue.docx", (mainPart, body) =>
        {
            // A VerticalMerge without Val continues the merge started in the row above.
            // WordprocessingML requires every cell to hold a paragraph, so its empty paragraph is
            // structural.
            var table = new W.Table(new W.TableRow(
                new W.TableCell(new W.TableCellProperties(new W.VerticalMerge { Val = W.MergedCellValues.Restart }), Paragraph("合并起始", "宋体"))),
                new W.TableRow(new W.TableCell(new W.TableCellProperties(new W.VerticalMerge()), new W.Paragraph())));
            body.Append(table);
        });
        Check("测试12：vMerge 续接单元格结构段落，不生成空行问题", () => !HasBlankIssue(RunAudit(verticalMerge, ConfigureBlankLine), null));

        var normalTableBlank = CreateDocument(root, "13_Real_Table_Blank.docx", (mainPart, body) =>
        {
            // A single ordinary cell holds text, then an empty paragraph, then more text. The
            // middle paragraph must be reported with the target type TableCellParagraph.
            var table = new W.Table(new W.TableRow(new W.TableCell(
                Paragraph("单元格前文", "宋体"),
                new W.Paragraph(),
                Paragraph("单元格后文", "宋体"))));
            body.Append(table);
        });
        Check("测试13：普通表格单元格人工空段落，生成空行问题", () => HasBlankIssue(RunAudit(normalTableBlank, ConfigureBlankLine), "TableCellParagraph"));

        var reportPath = Path.Combine(root, "FormatAuditSixIssueRegressionReport.txt");
        // UTF8Encoding(true) writes a byte-order mark, so the Chinese text is recognised as UTF-8
        // when the report is opened.
        File.WriteAllLines(reportPath, details, new UTF8Encoding(true));
        return new FormatAuditSixIssueRegressionSelfCheckResult(details.Count, passed, details, root, reportPath);
    }

    /// <summary>
    /// The build callback may add parts such as styles or comments to mainPart and content to body.
    /// The trailing SectionProperties is appended after build, so it stays the last body child.
    /// Disposing the document at the end of the method saves and closes the package before the path
    /// is returned for auditing.
    /// </summary>
    private static string CreateDocument(string root, string fileName, Action<MainDocumentPart, W.Body> build)
    {
        var path = Path.Combine(root, fileName);
        using var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var main = document.AddMainDocumentPart();
        var body = new W.Body();
        build(main, body);
        body.Append(new W.SectionProperties());
        main.Document = new W.Document(body);
        main.Document.Save();
        return path;
    }

    private static AuditRunResult RunAudit(string path, Action<AuditRuleSet> configure)
    {
        var rules = new AuditRuleSet();
        configure(rules);
        // The async audit is blocked on synchronously. The engine's constructor argument and the
        // third RunAsync argument are passed as null.
        return new WordAuditEngine(null).RunAsync(path, rules, null, CancellationToken.None).GetAwaiter().GetResult();
    }

    private static void ConfigureHeadingSize(AuditRuleSet rules, string expectedSize)
    {
        // Level-4 headings are recognised by outline level only, with Word style mappings switched
        // off, which matches how the test documents mark their headings.
        rules.Heading.Level4.IsEnabled = true;
        rules.Heading.Level4.UseWordStyleMappings = false;
        rules.Heading.Level4.UseOutlineLevel = true;
        rules.Heading.Level4.CheckFontSize = true;
        rules.Heading.Level4.FontSize = expectedSize;
    }

    private static void ConfigureBodyColor(AuditRuleSet rules)
    {
        rules.Body.CheckFontColor = true;
        // The expected colour is 黑色, so the FF0000 run is a deviation.
        rules.Body.FontColor = "黑色";
    }

    private static void ConfigureBodyFont(AuditRuleSet rules)
    {
        rules.Body.CheckFontName = true;
        // Strict body-font auditing expects 宋体 in every run, so runs in 仿宋 or Cambria Math are
        // reported.
        rules.Body.FontName = "宋体";
    }

    private static void ConfigureBlankLine(AuditRuleSet rules)
    {
        // Only the continuous-blank-line check is switched on, so blank-paragraph issues are the
        // only ones these cases look for.
        rules.Basic.CheckContinuousBlankLines = true;
    }

    private static bool HasIssue(AuditRunResult result, string ruleId, string highlight = null)
    {
        // With a null highlight, any issue under the rule id matches. Otherwise the highlight text
        // must match exactly, using ordinal comparison.
        return Issues(result, ruleId).Any(issue => highlight == null || string.Equals(issue.HighlightText, highlight, StringComparison.Ordinal));
    }

    private static List<AuditIssue> Issues(AuditRunResult result, string ruleId)
    {
        return result.Issues.Where(issue => string.Equals(issue.RuleId, ruleId, StringComparison.Ordinal)).ToList();
    }

    private static bool HasBlankIssue(AuditRunResult result, string targetType = null)
    {
        // Only issues targeting BlankParagraph or TableCellParagraph count. A non-null targetType
        // narrows the match to that one type.
        return result.Issues.Any(issue =>
            (issue.TargetType is "BlankParagraph" or "TableCellParagraph")
            && (targetType == null || string.Equals(issue.TargetType, targetType, StringComparison.Ordinal)));
    }

    private static W.Paragraph Heading(string text, string halfPoints)
    {
        // Outline level 3 (zero-based) makes the paragraph a level-4 heading under the
        // outline-level mapping. halfPoints sets its direct run size.
        return new W.Paragraph(new W.ParagraphProperties(new W.OutlineLevel { Val = 3 }), Run(text, "宋体", halfPoints));
    }

    private static W.Paragraph Paragraph(string text, string fontName, string color = null, W.UnderlineValues? underline = null)
    {
        return new W.Paragraph(Run(text, fontName, color: color, underline: underline));
    }

    /// <summary>
    /// The default of "24" half-points is 12 pt. All four font slots get the same name, so the
    /// run's font is fixed whatever script its text is classified as. Color and Underline are
    /// appended only when supplied, so other runs carry no colour or underline at all.
    /// </summary>
    private static W.Run Run(string text, string fontName, string halfPoints = "24", string color = null, W.UnderlineValues? underline = null)
    {
        var properties = new W.RunProperties(
            new W.RunFonts { Ascii = fontName, HighAnsi = fontName, EastAsia = fontName, ComplexScript = fontName },
            new W.FontSize { Val = halfPoints },
            new W.FontSizeComplexScript { Val = halfPoints });
        if (!string.IsNullOrWhiteSpace(color))
        {
            properties.Append(new W.Color { Val = color });
        }
        if (underline is not null)
        {
            properties.Append(new W.Underline { Val = underline.Value });
        }
        return new W.Run(properties, new W.Text(text));
    }
}
