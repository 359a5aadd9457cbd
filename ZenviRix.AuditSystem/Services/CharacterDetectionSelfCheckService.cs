/*
 * Runs a fixed regression of 94 named checks on character detection. It covers character
 * classification, full-width to half-width normalization with index mapping, character scanning of
 * a generated Word file, effective color and run formatting, body format auditing, repeat
 * determinism, comment export, and rule settings persistence. Run creates a timestamped folder,
 * builds a sample .docx, records its SHA-256, and then reopens that file read-only for each index
 * build, scan or engine run. Every Check appends a pass or fail line and counts passes; an
 * exception skips the remaining checks, so the total falls short of 94. The report and the result
 * carry the count, the detail lines and both file paths.
 */
using System.IO;
using System.Text;
using ZenviRix.AuditSystem.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Drawing = DocumentFormat.OpenXml.Drawing;
using Vml = DocumentFormat.OpenXml.Vml;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// 字符检测专项自检。示例、字符串和临时文件均在执行时生成，且不改动原始Word正文。
/// </summary>
public static class CharacterDetectionSelfCheckService
{
    /// <summary>
    /// The 32 printable ASCII punctuation characters. They drive classification check 1, and
    /// together with ExtendedPunctuation they set the minimum hit count for check 23 (32 + 8 = 40).
    /// The sample document's first paragraph carries exactly this set.
    /// </summary>
    private const string AsciiPunctuation = "!\"#$%&'()*+,-./:;<=>?@[\\]^_`{|}~";
    /// <summary>
    /// Eight typographic quotes, dashes, the ellipsis and the middle dot, which are also expected
    /// to classify as English punctuation.
    /// </summary>
    private const string ExtendedPunctuation = "‘’“”–—…·";

    /// <summary>
    /// diagnosticsDirectory must be writable, because a new subfolder is created under it on every
    /// call.
    /// </summary>
    public static CharacterDetectionSelfCheckResult Run(string diagnosticsDirectory)
    {
        // Millisecond precision in the folder name keeps successive runs from overwriting each
        // other's sample, export and report files.
        var runDirectory = Path.Combine(diagnosticsDirectory, "CharacterDetection_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfff"));
        Directory.CreateDirectory(runDirectory);
        var samplePath = Path.Combine(runDirectory, "字符检测合成样例.docx");
        var reportPath = Path.Combine(runDirectory, "字符检测专项回归.txt");
        // Number of passed checks; only the value 94 at the end counts as an overall pass.
        var count = 0;
        var details = new List<string>();
        // Records every check in call order, passed or not, but increments count only on a pass.
        // If evaluating the condition throws, Check is never reached and the catch block takes
        // over.
        void Check(string name, bool condition)
        {
            details.Add(name + "：" + (condition ? "通过" : "失败"));
            if (condition) count++;
        }

        try
        {
            // The sample must exist before hashBefore is taken; that hash is the baseline for
            // checks 62 and 88, which prove the audit never writes to the source file.
            CreateSampleDocument(samplePath);
            var hashBefore = Hash(samplePath);
            // One classifier and one normalizer instance serve all the checks below, including the
            // repeated scans.
            var classifier = new CharacterClassificationService();
            var normalizer = new TextNormalizationService();

            // 1-12：英文标点、数字和符号分类。
            Check("1. ASCII英文标点全部分类", AsciiPunctuation.EnumerateRunes().All(rune => classifier.Classify(rune) == CharacterCategory.EnglishPunctuation));
            Check("2. 扩展英文标点全部分类", ExtendedPunctuation.EnumerateRunes().All(rune => classifier.Classify(rune) == CharacterCategory.EnglishPunctuation));
            Check("3. 半角数字分类", "0123456789".EnumerateRunes().All(rune => classifier.Classify(rune) == CharacterCategory.Digit));
            Check("4. 全角数字分类", "０１２３４５６７８９".EnumerateRunes().All(rune => classifier.Classify(rune) == CharacterCategory.FullWidthDigit));
            Check("5. 全角英文字母分类", "ＰＥＳＤＲｍ".EnumerateRunes().All(rune => classifier.Classify(rune) == CharacterCategory.FullWidthLatinLetter));
            Check("6. 箭头分类", "←→↑↓↔⇒⇐⇔".EnumerateRunes().All(rune => classifier.Classify(rune) == CharacterCategory.ArrowSymbol));
            // Code points U+2460 to U+2473 are the circled numbers one through twenty, built from
            // integers instead of a literal string.
            Check("7. 带圈1至20分类", Enumerable.Range(0x2460, 20).All(value => classifier.Classify(new Rune(value)) == CharacterCategory.CircledNumber));
            Check("8. 罗马数字分类", "ⅠⅡⅢⅣⅤⅥⅦⅧⅨⅩⅪⅫ".EnumerateRunes().All(rune => classifier.Classify(rune) == CharacterCategory.RomanNumeral));
            Check("9. 项目符号分类", "•■□▪▫○●✓✗".EnumerateRunes().All(rune => classifier.Classify(rune) == CharacterCategory.BulletSymbol));
            Check("10. 数学符号分类", "±×÷≈≠≤≥∞∑√∫∆".EnumerateRunes().All(rune => classifier.Classify(rune) == CharacterCategory.MathematicalSymbol));
            // Either category is accepted because '$' is also in AsciiPunctuation, and check 1
            // already requires it to be EnglishPunctuation.
            Check("11. 货币符号分类", "¥€£$".EnumerateRunes().All(rune => classifier.Classify(rune) is CharacterCategory.EnglishPunctuation or CharacterCategory.CurrencySymbol));
            Check("12. 工程单位符号分类", "℃℉°‰㎡㎥㎏".EnumerateRunes().All(rune => classifier.Classify(rune) == CharacterCategory.UnitSymbol));
            // U+200B is the zero width space; it must be classified and also reported as not
            // visible by the static IsVisible.
            Check("13. 零宽字符不可见", classifier.Classify(new Rune(0x200B)) == CharacterCategory.ZeroWidthCharacter && !CharacterClassificationService.IsVisible(CharacterCategory.ZeroWidthCharacter, new Rune(0x200B)));
            // U+0007 is the BEL control character, expected to be classified as a control
            // character and not visible.
            Check("14. 控制字符不可见", classifier.Classify(new Rune(0x07)) == CharacterCategory.ControlCharacter && !CharacterClassificationService.IsVisible(CharacterCategory.ControlCharacter, new Rune(0x07)));

            // 15-22：全角到半角归一化和原文位置映射。
            var pe = normalizer.NormalizeWithMapping("ＰＥ１００");
            // Each full-width input has one character per normalized character, so the expected
            // original lengths below equal the normalized lengths (5, 5 and 4).
            var sdr = normalizer.NormalizeWithMapping("ＳＤＲ１７");
            var meter = normalizer.NormalizeWithMapping("１．５ｍ");
            Check("15. 全角PE100归一化", pe.NormalizedText == "PE100");
            Check("16. 全角SDR17归一化", sdr.NormalizedText == "SDR17");
            Check("17. 全角1.5m归一化", meter.NormalizedText == "1.5m");
            // For "ＰＥ１００" the whole normalized range 0..5 must map back to original start 0,
            // length 5, with five per-rune mappings.
            Check("18. PE100原始位置映射", IsWholeRangeMapping(pe, 5));
            Check("19. SDR17原始位置映射", IsWholeRangeMapping(sdr, 5));
            Check("20. 1.5m原始位置映射", IsWholeRangeMapping(meter, 4));
            // U+3000 ideographic space must become an ASCII space at the same index, so normalized
            // position 1 maps back to original position 1.
            Check("21. 全角空格一对一映射", normalizer.NormalizeWithMapping("A　B").NormalizedText == "A B" && normalizer.NormalizeWithMapping("A　B").MapNormalizedRange(1, 1).OriginalStart == 1);
            // In "A😀B" the emoji occupies UTF-16 indexes 1 and 2. A mapping starting at 1 with
            // length 2 shows that the surrogate pair is mapped as one unit.
            Check("22. 补充平面字符不拆代理对", normalizer.NormalizeWithMapping("A😀B").IndexMappings.Any(mapping => mapping.OriginalStart == 1 && mapping.OriginalLength == 2));

            // Every category flag is enabled. Check 43 temporarily switches on the
            // table-of-contents flag and restores it, because later scans reuse this rule set.
            var enabledRules = CreateCharacterRules(true);
            DocumentAuditIndex index;
            CharacterScanResult scan;
            EffectiveColorComparisonResult auto, red, theme, tint;
            EffectiveRunFormatting digitRun, superscriptRun, mixedRun, normalTitle, tocTitle;
            // The sample is opened read-only. Results are stored in locals declared outside the
            // using block so the later checks can read them after the package is closed.
            using (var document = WordprocessingDocument.Open(samplePath, false))
            {
                var mainPart = document.MainDocumentPart!;
                index = DocumentAuditIndexBuilder.Build(document);
                scan = classifier.Scan(index, enabledRules.Other);
                // All color and run-formatting lookups in this block share the resolver obtained
                // for this main part.
                var resolver = EffectiveFormattingResolver.GetOrCreate(mainPart);
                var body = mainPart.Document!.Body!;
                // FindRun matches the first run whose whole text equals the marker, so each marker
                // text appears in exactly one run of the sample.
                auto = EffectiveColorComparer.Resolve(FindRun(body, "COLOR_AUTO"), null, resolver);
                red = EffectiveColorComparer.Resolve(FindRun(body, "COLOR_RED"), null, resolver);
                theme = EffectiveColorComparer.Resolve(FindRun(body, "COLOR_THEME"), null, resolver);
                tint = EffectiveColorComparer.Resolve(FindRun(body, "COLOR_TINT"), null, resolver);
                digitRun = resolver.ResolveRunFormatting(FindRun(body, "123"), null);
                superscriptRun = resolver.ResolveRunFormatting(FindRun(body, "m³"), null);
                mixedRun = resolver.ResolveRunFormatting(FindRun(body, "中文2026ABC"), null);
                // Two runs start with "同名标题": a plain paragraph and a hyperlink run "同名标题→" in a
                // TOC1-styled paragraph. The nearest ancestor paragraph's style id separates them,
                // so each side's color can be checked independently in check 82.
                var normalTitleRun = body.Descendants<Run>().First(run => run.InnerText == "同名标题" && run.Ancestors<Paragraph>().First().ParagraphProperties?.ParagraphStyleId?.Val?.Value != "TOC1");
                var tocTitleRun = body.Descendants<Run>().First(run => run.InnerText.StartsWith("同名标题", StringComparison.Ordinal) && run.Ancestors<Paragraph>().First().ParagraphProperties?.ParagraphStyleId?.Val?.Value == "TOC1");
                normalTitle = resolver.ResolveRunFormatting(normalTitleRun, null);
                tocTitle = resolver.ResolveRunFormatting(tocTitleRun, null);
            }

            // 23-47：英文标点、数字、限定字符、归一化命中、精确高亮以及排除区域。
            Check("23. 英文标点启用后进入禁止字符流", scan.Characters.Count(item => item.MatchedRuleId == "OTHER_ENGLISH_PUNCTUATION") >= AsciiPunctuation.EnumerateRunes().Count() + ExtendedPunctuation.EnumerateRunes().Count());
            Check("24. 半角数字启用后使用稳定RuleId", scan.Characters.Any(item => item.OriginalCharacter == "7" && item.MatchedRuleId == "OTHER_ARABIC_DIGIT"));
            Check("25. 全角数字启用后使用稳定RuleId", scan.Characters.Any(item => item.OriginalCharacter == "１" && item.MatchedRuleId == "OTHER_FULLWIDTH_DIGIT"));
            Check("26. 全角字母启用后使用稳定RuleId", scan.Characters.Any(item => item.OriginalCharacter == "Ｐ" && item.MatchedRuleId == "OTHER_FULLWIDTH_LATIN_LETTER"));
            Check("27. 箭头启用后使用稳定RuleId", scan.Characters.Any(item => item.OriginalCharacter == "→" && item.MatchedRuleId == "OTHER_ARROW_SYMBOL"));
            Check("28. 带圈序号启用后使用稳定RuleId", scan.Characters.Any(item => item.OriginalCharacter == "⑳" && item.MatchedRuleId == "OTHER_CIRCLED_NUMBER"));
            Check("29. 罗马数字启用后使用稳定RuleId", scan.Characters.Any(item => item.OriginalCharacter == "Ⅻ" && item.MatchedRuleId == "OTHER_ROMAN_NUMERAL"));
            Check("30. 项目符号启用后使用稳定RuleId", scan.Characters.Any(item => item.OriginalCharacter == "•" && item.MatchedRuleId == "OTHER_BULLET_SYMBOL"));
            Check("31. 数学符号启用后使用稳定RuleId", scan.Characters.Any(item => item.OriginalCharacter == "∞" && item.MatchedRuleId == "OTHER_MATHEMATICAL_SYMBOL"));
            // The custom character is outside the BMP, so its UTF-16 length and character length
            // must both be 2, not 1.
            Check("32. 自定义补充平面字符保留UTF16长度", scan.Characters.Any(item => item.OriginalCharacter == "😀" && item.MatchedRuleId == "OTHER_CUSTOM_SPECIAL_CHARACTER" && item.Utf16Length == 2 && item.CharacterLength == 2));
            // The field instruction " SECRET999 " is the only place "999" occurs. No scanned
            // paragraph may contain it, while the field result "字段结果7" must be scanned (check 34).
            Check("33. 字段指令文字不进入字符流", !scan.Characters.Any(item => item.ParagraphNode?.OriginalText.Contains("999", StringComparison.Ordinal) == true));
            Check("34. 字段结果可见文字进入字符流", scan.Characters.Any(item => item.ParagraphNode?.OriginalText.Contains("字段结果7", StringComparison.Ordinal) == true && item.OriginalCharacter == "7"));
            Check("35. 嵌套表格字符被扫描", scan.Characters.Any(item => item.ParagraphNode is { NestedTableLevel: 1 } node && node.OriginalText.Contains("嵌套表格2→①", StringComparison.Ordinal)));
            Check("36. 页眉字符被扫描", scan.Characters.Any(item => item.SourcePart == "Header" && item.OriginalCharacter == "→"));
            Check("37. 页脚字符被扫描", scan.Characters.Any(item => item.SourcePart == "Footer" && item.OriginalCharacter == "①"));
            Check("38. 文本框字符被扫描", scan.Characters.Any(item => item.ParagraphNode?.IsInTextBox == true && item.OriginalCharacter == "Ⅳ"));
            Check("39. 脚注字符被扫描", scan.Characters.Any(item => item.SourcePart == "Footnotes" && item.OriginalCharacter == "→"));
            Check("40. 超链接显示文字被扫描", scan.Characters.Any(item => item.ParagraphNode?.OriginalText.Contains("链接→", StringComparison.Ordinal) == true));
            Check("41. 内容控件文字被扫描", scan.Characters.Any(item => item.ParagraphNode?.OriginalText.Contains("控件①", StringComparison.Ordinal) == true));
            // With the default setting, no scanned character may come from a table-of-contents
            // paragraph.
            Check("42. 目录字符默认排除", !scan.Characters.Any(item => item.ParagraphNode?.IsInToc == true));
            // A fresh package and index are built for the TOC scan. The flag is reset right after,
            // so the repeat scans in checks 60 and 61 keep the default exclusion.
            using (var tocDocument = WordprocessingDocument.Open(samplePath, false))
            {
                var tocIndex = DocumentAuditIndexBuilder.Build(tocDocument);
                enabledRules.Other.IncludeTableOfContentsInCharacterChecks = true;
                var tocScan = classifier.Scan(tocIndex, enabledRules.Other);
                enabledRules.Other.IncludeTableOfContentsInCharacterChecks = false;
                Check("43. 目录字符可配置纳入", tocScan.Characters.Any(item => item.ParagraphNode?.IsInToc == true && item.OriginalCharacter == "→"));
            }

            // Collects the issues the character audit derives from the enabled scan; checks 44 to
            // 47 and 84 to 86 read them.
            var engineResult = new AuditRunResult();
            CharacterContentAuditService.Audit(scan, enabledRules.Other, engineResult);
            // The configured term is half-width "PE100", but Actual must hold the full-width
            // original. The "全角:" paragraph precedes the longer sentence, so FirstOrDefault finds
            // its occurrence first.
            var sensitiveIssue = engineResult.Issues.FirstOrDefault(issue => issue.RuleId == "OTHER_SENSITIVE_TERMS" && issue.Actual == "ＰＥ１００");
            Check("44. 全角敏感词命中半角规则", sensitiveIssue is not null);
            // Length 5 is the UTF-16 length of the original full-width term, which shows the hit
            // was mapped back from the normalized text.
            Check("45. 归一化命中回映原字符范围", sensitiveIssue is not null && sensitiveIssue.CharacterStart >= 0 && sensitiveIssue.CharacterLength == 5 && sensitiveIssue.HighlightText == "ＰＥ１００");
            // All on an empty sequence is true, so this check relies on checks 44 and 84 to prove
            // that OTHER_ issues exist at all.
            Check("46. 字符问题元数据完整", engineResult.Issues.Where(issue => issue.RuleId.StartsWith("OTHER_", StringComparison.Ordinal)).All(issue => issue.RuleId.Length > 0 && issue.IssueCode.StartsWith(issue.RuleId, StringComparison.Ordinal) && issue.OriginalCharacter.Length > 0 && issue.UnicodeCodePoint.Length > 0 && issue.CharacterCategory.Length > 0 && issue.SourcePart.Length > 0 && issue.NodeId.Length > 0 && issue.CharacterStart >= 0 && issue.CharacterLength > 0 && issue.AnchorText.Length > 0 && issue.Locator is not null && issue.Confidence == LocationConfidence.Exact));
            // Normalized sensitive-term issues are left out here because they highlight a whole
            // term instead of a single character.
            Check("47. 字符问题精确高亮原文", engineResult.Issues.Where(issue => issue.CharacterCategory != "NormalizedSensitiveTerm").All(issue => issue.HighlightText == issue.OriginalCharacter && issue.HighlightLength == issue.CharacterLength));

            // All category flags are off, but the custom character text and the sensitive terms
            // are still filled in. Check 48 therefore shows that the text lists alone produce no
            // issues.
            var disabledRules = CreateCharacterRules(false);
            CharacterScanResult disabledScan;
            using (var disabledDocument = WordprocessingDocument.Open(samplePath, false))
                disabledScan = classifier.Scan(DocumentAuditIndexBuilder.Build(disabledDocument), disabledRules.Other);
            var disabledResult = new AuditRunResult();
            CharacterContentAuditService.Audit(disabledScan, disabledRules.Other, disabledResult);
            Check("48. 规则未启用时不产生字符问题", disabledResult.Issues.Count == 0 && disabledScan.Characters.All(item => !item.IsForbidden));
            // Unit symbols must actually be present in the scan, so that the empty-rule-id
            // condition is not satisfied vacuously.
            Check("49. 工程单位默认不误报", disabledScan.Characters.Any(item => item.Category == CharacterCategory.UnitSymbol) && disabledScan.Characters.Where(item => item.Category == CharacterCategory.UnitSymbol).All(item => item.MatchedRuleId.Length == 0));
            // Automatic color on the default white page must resolve to 000000 and count as strict
            // black; check 87 covers the dark-page case.
            Check("50. 自动色在白底按严格黑色处理", auto.IsAutomatic && auto.EffectiveRgb == "000000" && auto.IsStrictBlack);
            Check("51. 直接红色不是黑色", red.EffectiveRgb == "FF0000" && !red.IsStrictBlack && !red.IsNearBlack);
            Check("52. 主题Text1解析为严格黑色", theme.IsThemeColor && theme.ThemeReference.Equals("text1", StringComparison.OrdinalIgnoreCase) && theme.EffectiveRgb == "000000" && theme.IsStrictBlack);
            // The themeTint value "10" must be preserved as written, and the resolved color must
            // be 101010, which is near black but not strict black.
            Check("53. 主题tint/shade保留并计算", tint.ThemeTint == "10" && tint.EffectiveRgb == "101010" && !tint.IsStrictBlack && tint.IsNearBlack);
            Check("54. 严格黑色只接受纯黑", EffectiveColorComparer.IsStrictBlack("#000000") && !EffectiveColorComparer.IsStrictBlack("#111111"));
            // 111111 counts as near black but 102020 does not. With the third argument true, the
            // expected value "黑色" accepts 111111.
            Check("55. 近黑判定符合阈值", EffectiveColorComparer.IsNearBlack("#111111") && !EffectiveColorComparer.IsNearBlack("#102020") && EffectiveColorComparer.MatchesExpected("黑色", "#111111", true));
            Check("56. 颜色格式来源被保留", !string.IsNullOrWhiteSpace(red.Source.SourceType));
            // FontSize Val "21" is in half-points, so 10.5 pt; the run's direct red color must
            // survive resolution.
            Check("57. 数字参与字体字号颜色解析", digitRun.HasVisibleText && digitRun.VisibleText == "123" && digitRun.FontSizePoints == 10.5 && digitRun.Color.FinalRgb == "FF0000");
            Check("58. 上标单位仍参与可见格式", superscriptRun.HasVisibleText && superscriptRun.VisibleText == "m³" && superscriptRun.IsSuperscriptOrSubscript);
            var bodyResult = new AuditRunResult();
            using (var bodyDocument = WordprocessingDocument.Open(samplePath, false))
            {
                var bodyMainPart = bodyDocument.MainDocumentPart!;
                var bodyElement = bodyMainPart.Document!.Body!;
                // The "123" run uses Courier New, 10.5 pt and red against expectations of Arial,
                // 四号 and black. It should therefore raise the font name, size and color issues
                // read by checks 59 and 70 to 72.
                BodyFormatAuditService.Audit(bodyMainPart, bodyElement, new BodyRuleSettings { CheckFontName = true, FontName = "Arial", CheckFontSize = true, FontSize = "四号", CheckFontColor = true, FontColor = "黑色" }, bodyResult, CancellationToken.None, DocumentAuditIndexBuilder.Build(bodyDocument, CancellationToken.None), false, null);
            }
            Check("59. 数字字号异常进入正文审核", bodyResult.Issues.Any(issue => issue.RuleId == "BODY_FONT_SIZE" && issue.HighlightText.Contains("123", StringComparison.Ordinal)));
            var signatures = new List<string>();
            // 60：同一Word、同一字符流的5次独立扫描必须完全一致。
            for (var repeat = 0; repeat < 5; repeat++)
            {
                using var repeatedDocument = WordprocessingDocument.Open(samplePath, false);
                var repeatedIndex = DocumentAuditIndexBuilder.Build(repeatedDocument);
                var repeatedScan = classifier.Scan(repeatedIndex, enabledRules.Other);
                signatures.Add(BuildScanFingerprint(repeatedScan));
            }
            Check("60. 同文档字符流连续5次一致", signatures.Distinct(StringComparer.Ordinal).Count() == 1);
            // Five complete engine runs executed synchronously by blocking on each task; each must
            // complete with the same issue-set hash and issue count.
            var repeatedRuns = Enumerable.Range(0, 5).Select(_ => new WordAuditEngine().RunAsync(samplePath, enabledRules, null, CancellationToken.None).GetAwaiter().GetResult()).ToList();
            Check("61. 同文档完整审核连续5次一致", repeatedRuns.All(item => item.IsCompleted) && repeatedRuns.Select(item => item.IssueSetHash).Distinct(StringComparer.Ordinal).Count() == 1 && repeatedRuns.Select(item => item.Issues.Count).Distinct().Count() == 1);
            // The comparison is ordinal, so the engine's SourceFileHash must use the same
            // uppercase-hex SHA-256 form that Hash produces.
            Check("62. 审核前后原Word Hash不变", hashBefore == Hash(samplePath) && repeatedRuns.All(item => item.SourceFileHash == hashBefore));
            // Node ids must be unique even when compared case-insensitively, and the index must
            // not be empty.
            Check("63. 字符扫描不修改DocumentAuditIndex结构", index.Nodes.Count > 0 && index.Nodes.Select(node => node.NodeId).Distinct(StringComparer.OrdinalIgnoreCase).Count() == index.Nodes.Count);
            // 64-73：英文标点细项、数字可见格式及字符流边界动作。
            Check("64. 英文逗号检测", scan.Characters.Any(item => item.OriginalCharacter == "," && item.RuleId == "OTHER_ENGLISH_PUNCTUATION"));
            Check("65. 英文句号检测", scan.Characters.Any(item => item.OriginalCharacter == "." && item.RuleId == "OTHER_ENGLISH_PUNCTUATION"));
            Check("66. 英文分号和冒号检测", new[] { ";", ":" }.All(character => scan.Characters.Any(item => item.OriginalCharacter == character && item.RuleId == "OTHER_ENGLISH_PUNCTUATION")));
            Check("67. 英文括号检测", new[] { "(", ")", "[", "]", "{", "}" }.All(character => scan.Characters.Any(item => item.OriginalCharacter == character && item.RuleId == "OTHER_ENGLISH_PUNCTUATION")));
            Check("68. 英文引号检测", new[] { "'", "\"", "“", "”", "‘", "’" }.All(character => scan.Characters.Any(item => item.OriginalCharacter == character && item.RuleId == "OTHER_ENGLISH_PUNCTUATION")));
            Check("69. 英文标点规则关闭时不报告", disabledScan.Characters.Where(item => item.Category == CharacterCategory.EnglishPunctuation).All(item => item.RuleId.Length == 0));
            Check("70. 数字参与字体审核", bodyResult.Issues.Any(issue => issue.RuleId == "BODY_FONT_NAME" && issue.HighlightText.Contains("123", StringComparison.Ordinal)));
            Check("71. 数字参与字号审核", bodyResult.Issues.Any(issue => issue.RuleId == "BODY_FONT_SIZE" && issue.HighlightText.Contains("123", StringComparison.Ordinal)));
            Check("72. 数字参与颜色审核", bodyResult.Issues.Any(issue => issue.RuleId == "BODY_FONT_COLOR" && issue.HighlightText.Contains("123", StringComparison.Ordinal)));
            // The numbered paragraph's text has no digits, so any Digit item there would come from
            // the list numbering itself. The paragraph must still appear in the scan.
            Check("73. 自动编号控制字段不误报", scan.Characters.Any(item => item.ParagraphNode?.OriginalText == "自动编号项") && !scan.Characters.Any(item => item.ParagraphNode?.OriginalText == "自动编号项" && item.Category == CharacterCategory.Digit));
            // A fresh rule set isolates the de-duplication check. Normalize must drop repeats
            // while keeping first-occurrence order, treating the surrogate-pair emoji as one
            // character.
            var dedupeRules = new AuditRuleSet();
            dedupeRules.Other.CustomSpecialCharactersText = "😀😀→→";
            RuleSettingsNormalizer.Normalize(dedupeRules);
            Check("74. 自定义特殊字符重复项自动去重", dedupeRules.Other.CustomSpecialCharactersText == "😀→");
            // Superscript two and three, as used in m² and m³, must classify as visible digits,
            // not as units.
            Check("75. m²和m³作为可见数字字符分类", "²³".EnumerateRunes().All(rune => classifier.Classify(rune) == CharacterCategory.Digit && CharacterClassificationService.IsVisible(CharacterCategory.Digit, rune)));
            // The superscript run sets no fonts, and the sample theme defines only Arial, so
            // Calibri must not appear as either the effective or the complex-script font.
            Check("76. 上标3不读取Calibri复杂文字字体", superscriptRun.Font.EffectiveFontName != "Calibri" && superscriptRun.Font.ComplexScriptFontName != "Calibri");
            // FontSize Val "28" is 14 pt in half-points, and the mixed Chinese, digit and Latin
            // text must resolve as one visible run.
            Check("77. 中文数字英文混排格式解析完整", mixedRun.HasVisibleText && mixedRun.VisibleText == "中文2026ABC" && mixedRun.FontSizePoints == 14);
            Check("78. 嵌套表格中的数字能够检测", scan.Characters.Any(item => item.ParagraphNode is { NestedTableLevel: 1 } node && node.OriginalText.Contains("嵌套表格2", StringComparison.Ordinal) && item.OriginalCharacter == "2" && item.RuleId == "OTHER_ARABIC_DIGIT"));
            Check("79. 文本框中的箭头能够检测", scan.Characters.Any(item => item.ParagraphNode?.IsInTextBox == true && item.OriginalCharacter == "→" && item.RuleId == "OTHER_ARROW_SYMBOL"));
            Check("80. 页眉中的全角字符能够检测", scan.Characters.Any(item => item.SourcePart == "Header" && item.OriginalCharacter == "Ａ" && item.RuleId == "OTHER_FULLWIDTH_LATIN_LETTER"));
            Check("81. 蓝黑色不被判断为黑色", !EffectiveColorComparer.IsStrictBlack("#001122") && !EffectiveColorComparer.IsNearBlack("#001122"));
            // Only the TOC hyperlink run carries 0000FF; the body title with the same text has no
            // color and must resolve to 000000.
            Check("82. 目录超链接颜色不影响正文同名标题", tocTitle.Color.FinalRgb == "0000FF" && normalTitle.Color.FinalRgb == "000000");
            // Single throws unless exactly one paragraph starts with this text, and that exception
            // ends the self-check.
            var historicalNode = index.ParagraphNodes.Single(node => node.OriginalText.StartsWith("主管采用ＰＥ１００级", StringComparison.Ordinal));
            var historicalNormalized = normalizer.NormalizeWithMapping(historicalNode.OriginalText);
            // pipeStart is an index into the normalized text. MapNormalizedRange converts it back
            // so that Substring on the untouched original yields the full-width term.
            var pipeStart = historicalNormalized.NormalizedText.IndexOf("PE100", StringComparison.Ordinal);
            var pipeMapping = historicalNormalized.MapNormalizedRange(pipeStart, 5);
            Check("83. 历史全角管材样例归一化与原位映射", historicalNormalized.NormalizedText.Contains("PE100", StringComparison.Ordinal) && historicalNormalized.NormalizedText.Contains("SDR17", StringComparison.Ordinal) && historicalNormalized.NormalizedText.Contains("PE80", StringComparison.Ordinal) && historicalNormalized.NormalizedText.Contains("SDR26", StringComparison.Ordinal) && historicalNormalized.NormalizedText.Contains("1.5m", StringComparison.Ordinal) && historicalNode.OriginalText.Substring(pipeMapping.OriginalStart, pipeMapping.OriginalLength) == "ＰＥ１００");
            var historicalFlowText = "测量放线→支架搭设→钢筋绑扎→混凝土浇筑。";
            // Issues are matched by exact source text. The three arrows must each get their own
            // issue with a distinct start and length 1.
            var historicalIssues = engineResult.Issues.Where(issue => issue.SourceText == historicalFlowText && issue.RuleId == "OTHER_ARROW_SYMBOL").ToList();
            Check("84. 历史流程样例每个箭头单独定位", historicalIssues.Count == 3 && historicalIssues.Select(issue => issue.CharacterStart).Distinct().Count() == 3 && historicalIssues.All(issue => issue.CharacterLength == 1 && issue.HighlightText == "→"));
            var historicalCircled = engineResult.Issues.FirstOrDefault(issue => issue.SourceText == "④预埋件安装。" && issue.RuleId == "OTHER_CIRCLED_NUMBER");
            Check("85. 历史带圈④样例精确定位", historicalCircled is not null && historicalCircled.OriginalCharacter == "④" && historicalCircled.CharacterStart == 0 && historicalCircled.CharacterLength == 1 && historicalCircled.HighlightText == "④");
            // Up to four issues (three arrows plus ④ if found) are exported as comments into a new
            // file; the sample itself is only read.
            var historicalCaptureIssues = historicalIssues.Concat(historicalCircled is null ? Array.Empty<AuditIssue>() : new[] { historicalCircled }).ToList();
            var historicalExportPath = Path.Combine(runDirectory, "历史字符样例_审核批注版.docx");
            var export = Word.WordCommentExportService.Generate(samplePath, historicalCaptureIssues, historicalExportPath, CancellationToken.None);
            Check("86. 历史字符问题批注输出映射完整", export.IsComplete && export.Mappings.Count == historicalCaptureIssues.Count && export.FailedIssueCount == 0 && File.Exists(historicalExportPath));
            var darkBackgroundPath = Path.Combine(runDirectory, "深色页面自动文字.docx");
            // A second, separate document whose page background is black, used only for the
            // automatic-color case.
            CreateDarkBackgroundDocument(darkBackgroundPath);
            using (var darkDocument = WordprocessingDocument.Open(darkBackgroundPath, false))
            {
                var darkMainPart = darkDocument.MainDocumentPart!;
                var darkResolver = EffectiveFormattingResolver.GetOrCreate(darkMainPart);
                // Automatic text on a black page must resolve to white (FFFFFF) and therefore must
                // not count as black.
                var darkAutomatic = EffectiveColorComparer.Resolve(darkMainPart.Document!.Body!.Descendants<Run>().Single(), null, darkResolver);
                Check("87. 深色页面自动文字不判为黑色", darkAutomatic.IsAutomatic && darkAutomatic.EffectiveRgb == "FFFFFF" && !darkAutomatic.IsStrictBlack);
            }
            // Repeats the hash comparison after the engine runs and the comment export, to confirm
            // that none of them wrote to the sample.
            Check("88. 原文全角字符从未被改写", hashBefore == Hash(samplePath) && historicalNode.OriginalText.Contains("ＰＥ１００", StringComparison.Ordinal));
            // The heading paragraph is marked only with OutlineLevel 0, which the index is
            // expected to report as HeadingLevel 1.
            Check("89. 标题字符使用同一字符流", scan.Characters.Any(item => item.ParagraphNode?.HeadingLevel == 1 && item.OriginalCharacter == "Ａ" && item.RuleId == "OTHER_FULLWIDTH_LATIN_LETTER"));
            Check("90. DrawingML文字使用同一字符流", scan.Characters.Any(item => item.ParagraphNode?.OriginalText.Contains("DrawingML→", StringComparison.Ordinal) == true && item.OriginalCharacter == "→"));
            Check("91. 尾注字符使用同一字符流", scan.Characters.Any(item => item.SourcePart == "Endnotes" && item.OriginalCharacter == "④"));
            Check("92. 页脚可见数字参与内容检测", scan.Characters.Any(item => item.SourcePart == "Footer" && item.OriginalCharacter == "2" && item.RuleId == "OTHER_ARABIC_DIGIT"));
            // Populate mode makes the deserializer fill the existing nested Other object instead
            // of assigning a new one. The nested initializer in CreateCharacterRules requires
            // Other to exist already.
            var serializerOptions = new System.Text.Json.JsonSerializerOptions { PreferredObjectCreationHandling = System.Text.Json.Serialization.JsonObjectCreationHandling.Populate };
            // If deserialization returns null, a default rule set is used, which fails check 93
            // instead of throwing.
            var restored = System.Text.Json.JsonSerializer.Deserialize<AuditRuleSet>(System.Text.Json.JsonSerializer.Serialize(enabledRules, serializerOptions), serializerOptions) ?? new AuditRuleSet();
            Check("93. 第2步规则设置JSON保存恢复", restored.Other.CheckEnglishPunctuation && restored.Other.CheckArabicDigits && restored.Other.CheckArrowSymbols && restored.Other.CheckCustomSpecialCharacters && restored.Other.CustomSpecialCharactersText == "😀" && restored.Other.UseStrictBlackTextColor && !restored.Other.AllowNearBlackTextColor);
            // Schema 1.0 JSON using the older property names; the check only verifies that the new
            // names appear in the migrated JSON.
            var migration = RuleProfileMigrationService.MigrateJson("{\"SchemaVersion\":\"1.0\",\"Rules\":{\"Other\":{\"CheckAsciiPunctuation\":true,\"CheckDigits\":true,\"CheckArrows\":true,\"SpecialCharactersText\":\"→\"}}}");
            Check("94. 旧规则方案字符设置迁移", migration.MigratedJson.Contains("CheckEnglishPunctuation", StringComparison.Ordinal) && migration.MigratedJson.Contains("CheckArabicDigits", StringComparison.Ordinal) && migration.MigratedJson.Contains("CheckArrowSymbols", StringComparison.Ordinal) && migration.MigratedJson.Contains("CustomSpecialCharactersText", StringComparison.Ordinal));
        }
        catch (Exception ex)
        {
            // Any exception ends the remaining checks. Its sanitized text becomes the last detail
            // line, and the run is reported as failed because count stays below 94.
            details.Add("自检异常：" + AppLogService.SanitizeForDisplay(ex.ToString()));
        }

        // The total of 94 also appears in the report line and in the result below; all three must
        // change together when a check is added.
        var passed = count == 94;
        // The report is five header lines (title, time, result, score, blank) followed by every
        // detail line, written as UTF-8 without a BOM.
        File.WriteAllLines(reportPath, new[] { "v13 通用优化第2步字符检测专项回归", "执行时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "结果：" + (passed ? "通过" : "失败"), "通过：" + count + "/94", string.Empty }.Concat(details), new System.Text.UTF8Encoding(false));
        return new CharacterDetectionSelfCheckResult { Passed = passed, PassedCount = count, TotalCount = 94, Details = details, SampleDocumentPath = samplePath, ReportFilePath = reportPath };
    }

    /// <summary>
    /// Switches every character-category rule on or off together. The custom character and the
    /// three newline-separated sensitive terms are set in both cases, so only the flags differ.
    /// </summary>
    private static AuditRuleSet CreateCharacterRules(bool enabled)
    {
        return new AuditRuleSet
        {
            Other =
            {
                CheckEnglishPunctuation = enabled,
                CheckArabicDigits = enabled,
                CheckFullWidthLatinLetters = enabled,
                CheckFullWidthDigits = enabled,
                CheckArrowSymbols = enabled,
                CheckCircledNumbers = enabled,
                CheckRomanNumerals = enabled,
                CheckBulletSymbols = enabled,
                CheckMathematicalSymbols = enabled,
                CheckCurrencySymbols = enabled,
                CheckUnitSymbols = enabled,
                CheckCustomSpecialCharacters = enabled,
                CustomSpecialCharactersText = "😀",
                CheckSensitiveTerms = enabled,
                SensitiveTermsText = "PE100\nSDR17\n1.5m"
            }
        };
    }

    /// <summary>
    /// Maps the whole normalized range back to the original. It requires start 0 with the expected
    /// original length, and exactly one index mapping per rune of the normalized text. For "１．５ｍ"
    /// that means 4 runes, 4 mappings and an original length of 4.
    /// </summary>
    private static bool IsWholeRangeMapping(NormalizedTextResult result, int expectedLength)
    {
        var mapping = result.MapNormalizedRange(0, result.NormalizedText.Length);
        return mapping.OriginalStart == 0 && mapping.OriginalLength == expectedLength && result.IndexMappings.Count == result.NormalizedText.EnumerateRunes().Count();
    }

    /// <summary>
    /// One line per scanned character, joining its position, code point, category and rule id.
    /// Order is part of the fingerprint, so scans must also emit characters in a stable order.
    /// </summary>
    private static string BuildScanFingerprint(CharacterScanResult result) => string.Join("\n", result.Characters.Select(item => string.Join("|", item.SourcePart, item.NodeId, item.CharacterStart, item.CharacterLength, item.UnicodeCodePoint, item.Category, item.MatchedRuleId)));
    /// <summary>
    /// First throws when no run has exactly this text, which Run's catch then reports as a
    /// self-check exception.
    /// </summary>
    private static Run FindRun(Body body, string text) => body.Descendants<Run>().First(run => string.Equals(run.InnerText, text, StringComparison.Ordinal));

    /// <summary>
    /// Builds one document containing a paragraph, run or part for each scenario the checks look up
    /// by text. These include fields, numbering, a hyperlink, a content control, a heading,
    /// DrawingML text, nested tables, a VML text box, a TOC entry, a header, a footer, a footnote
    /// and an endnote.
    /// </summary>
    private static void CreateSampleDocument(string filePath)
    {
        using var document = WordprocessingDocument.Create(filePath, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var mainPart = document.AddMainDocumentPart();
        mainPart.Document = new Document();
        var body = mainPart.Document.AppendChild(new Body());
        // The theme defines dk1 as 000000 and Arial fonts, which the text1 color checks and the
        // Calibri check rely on.
        AddTheme(mainPart);

        // The direct value 123456 is paired with themeColor text1. Check 52 expects 000000, so the
        // theme reference must win over the literal value.
        var themeColor = new Color { Val = "123456" };
        themeColor.SetAttribute(new DocumentFormat.OpenXml.OpenXmlAttribute("w", "themeColor", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "text1"));
        var tintColor = new Color { Val = "123456" };
        tintColor.SetAttribute(new DocumentFormat.OpenXml.OpenXmlAttribute("w", "themeColor", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "text1"));
        // themeTint is added as a raw attribute so that check 53 can confirm it is carried through
        // and applied.
        tintColor.SetAttribute(new DocumentFormat.OpenXml.OpenXmlAttribute("w", "themeTint", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "10"));

        // Paragraph order matters: FindRun and FirstOrDefault take the first match, so the short
        // "全角:" line must stay ahead of the longer pipe sentence. The field paragraph keeps its
        // instruction text in a FieldCode run between the Begin and Separate markers, with the
        // visible result after Separate.
        body.Append(
            Paragraph("ASCII:!\"#$%&'()*+,-./:;<=>?@[\\]^_`{|}~"),
            Paragraph("扩展:‘’“”–—…·"),
            Paragraph("数字:0123456789 1.5 100% 2026-07-29"),
            Paragraph("全角:ＰＥ１００ ＳＤＲ１７ １．５ｍ"),
            Paragraph("主管采用ＰＥ１００级ＳＤＲ１７耐压管材，支管采用ＰＥ８０级ＳＤＲ２６低压管材，地下管道覆土深度不小于１．５ｍ。"),
            Paragraph("测量放线→支架搭设→钢筋绑扎→混凝土浇筑。"),
            Paragraph("①测量放线；"),
            Paragraph("②支架搭设；"),
            Paragraph("③钢筋绑扎；"),
            Paragraph("④预埋件安装。"),
            Paragraph("符号:←→↑↓↔⇒⇐⇔ ①②③④⑤⑥⑦⑧⑨⑩⑪⑫⑬⑭⑮⑯⑰⑱⑲⑳ ⅠⅡⅢⅣⅤⅥⅦⅧⅨⅩⅪⅫ •■□▪▫○●✓✗ ±×÷≈≠≤≥∞∑√∫∆ ¥€£ ℃℉°‰㎡㎥㎏ 😀"),
            new Paragraph(
                new Run(new DocumentFormat.OpenXml.Wordprocessing.Text("格式正常")),
                new Run(
                    new RunProperties(new RunFonts { Ascii = "Courier New", HighAnsi = "Courier New", EastAsia = "Courier New" }, new FontSize { Val = "21" }, new Color { Val = "FF0000" }),
                    new DocumentFormat.OpenXml.Wordprocessing.Text("123"))),
            new Paragraph(new Run(
                new RunProperties(new VerticalTextAlignment { Val = VerticalPositionValues.Superscript }),
                new DocumentFormat.OpenXml.Wordprocessing.Text("m³"))),
            new Paragraph(new Run(
                new RunProperties(new RunFonts { Ascii = "Arial", HighAnsi = "Arial", EastAsia = "Arial" }, new FontSize { Val = "28" }),
                new DocumentFormat.OpenXml.Wordprocessing.Text("中文2026ABC"))),
            new Paragraph(new Run(
                new RunProperties(new Color { Val = "auto" }),
                new DocumentFormat.OpenXml.Wordprocessing.Text("COLOR_AUTO"))),
            new Paragraph(new Run(
                new RunProperties(new Color { Val = "FF0000" }),
                new DocumentFormat.OpenXml.Wordprocessing.Text("COLOR_RED"))),
            new Paragraph(new Run(
                new RunProperties(themeColor),
                new DocumentFormat.OpenXml.Wordprocessing.Text("COLOR_THEME"))),
            new Paragraph(new Run(
                new RunProperties(tintColor),
                new DocumentFormat.OpenXml.Wordprocessing.Text("COLOR_TINT"))),
            new Paragraph(
                new Run(new FieldChar { FieldCharType = FieldCharValues.Begin }),
                new Run(new FieldCode(" SECRET999 ")),
                new Run(new FieldChar { FieldCharType = FieldCharValues.Separate }),
                new Run(new DocumentFormat.OpenXml.Wordprocessing.Text("字段结果7")),
                new Run(new FieldChar { FieldCharType = FieldCharValues.End })),
            new Paragraph(new ParagraphProperties(new NumberingProperties(new NumberingLevelReference { Val = 0 }, new NumberingId { Val = 123 })), new Run(new DocumentFormat.OpenXml.Wordprocessing.Text("自动编号项"))),
            new Paragraph(new Hyperlink(new Run(new DocumentFormat.OpenXml.Wordprocessing.Text("链接→"))) { Anchor = "LocalAnchor" }),
            new SdtBlock(new SdtProperties(new Tag() { Val = "Stage2" }), new SdtContentBlock(Paragraph("控件①"))),
            new Paragraph(new ParagraphProperties(new OutlineLevel { Val = 0 }), new Run(new DocumentFormat.OpenXml.Wordprocessing.Text("一级标题Ａ1→"))),
            new Paragraph(new Run(new DocumentFormat.OpenXml.Wordprocessing.Drawing(new Drawing.Paragraph(new Drawing.Run(new Drawing.Text("DrawingML→")))))),
            CreateNestedTable(),
            new Paragraph(new Run(new Picture(new Vml.Shape(new Vml.TextBox(new TextBoxContent(Paragraph("文本框→Ⅳ")))) { Id = "Stage2TextBox", Style = "width:100pt;height:20pt" }))),
            Paragraph("同名标题"),
            new Paragraph(new ParagraphProperties(new ParagraphStyleId { Val = "TOC1" }), new Hyperlink(new Run(new RunProperties(new Color { Val = "0000FF" }), new DocumentFormat.OpenXml.Wordprocessing.Text("同名标题→")))));

        // The header and footer parts only take effect through the section properties appended
        // below, which reference them by relationship id.
        var headerPart = mainPart.AddNewPart<DocumentFormat.OpenXml.Packaging.HeaderPart>();
        headerPart.Header = new Header(Paragraph("页眉Ａ→"));
        var footerPart = mainPart.AddNewPart<DocumentFormat.OpenXml.Packaging.FooterPart>();
        footerPart.Footer = new Footer(Paragraph("页脚①2"));
        var footnotesPart = mainPart.AddNewPart<DocumentFormat.OpenXml.Packaging.FootnotesPart>();
        // Footnote and endnote id 1 are the ids referenced from the body paragraph appended next.
        footnotesPart.Footnotes = new Footnotes(new Footnote(Paragraph("脚注→")) { Id = 1 });
        var endnotesPart = mainPart.AddNewPart<DocumentFormat.OpenXml.Packaging.EndnotesPart>();
        endnotesPart.Endnotes = new Endnotes(new Endnote(Paragraph("尾注④")) { Id = 1 });

        body.Append(new Paragraph(new Run(new DocumentFormat.OpenXml.Wordprocessing.Text("脚注引用"), new FootnoteReference { Id = 1 }, new EndnoteReference { Id = 1 })));
        // Section properties are appended last so they stay the final child of the body, after all
        // content paragraphs.
        body.Append(new SectionProperties(new HeaderReference { Type = HeaderFooterValues.Default, Id = mainPart.GetIdOfPart(headerPart) }, new FooterReference { Type = HeaderFooterValues.Default, Id = mainPart.GetIdOfPart(footerPart) }));
        // Each part's root element is saved explicitly before the package is disposed.
        mainPart.Document.Save();
        headerPart.Header.Save();
        footerPart.Footer.Save();
        footnotesPart.Footnotes.Save();
        endnotesPart.Endnotes.Save();
    }

    /// <summary>
    /// The outer cell holds a paragraph, the nested table and an empty paragraph, because a
    /// WordprocessingML table cell must end with a paragraph. The inner text is expected at
    /// NestedTableLevel 1.
    /// </summary>
    private static Table CreateNestedTable()
    {
        var nested = new Table(new TableRow(new TableCell(Paragraph("嵌套表格2→①"))));
        return new Table(new TableRow(new TableCell(Paragraph("顶层表格"), nested, new Paragraph())));
    }

    /// <summary>
    /// Wraps text in one run with space preservation, so leading and trailing spaces survive in the
    /// saved XML. The method shares its name with the Paragraph type; calls with new still
    /// construct the type.
    /// </summary>
    private static Paragraph Paragraph(string text) => new(new Run(new DocumentFormat.OpenXml.Wordprocessing.Text(text) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }));

    /// <summary>
    /// A black page background plus one automatic-color run, the single run that check 87 resolves
    /// with Single.
    /// </summary>
    private static void CreateDarkBackgroundDocument(string filePath)
    {
        using var document = WordprocessingDocument.Create(filePath, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var mainPart = document.AddMainDocumentPart();
        var root = new Document();
        var background = new DocumentBackground();
        // The background color is set as a raw w:color attribute with the WordprocessingML
        // namespace.
        background.SetAttribute(new DocumentFormat.OpenXml.OpenXmlAttribute("w", "color", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "000000"));
        root.Append(background);
        root.Append(new Body(new Paragraph(new Run(new RunProperties(new Color { Val = "auto" }), new DocumentFormat.OpenXml.Wordprocessing.Text("自动文字")))));
        mainPart.Document = root;
        mainPart.Document.Save();
    }

    /// <summary>
    /// Writes the theme XML directly into a new theme part: black dk1, white lt1, and Arial for
    /// both major and minor Latin fonts.
    /// </summary>
    private static void AddTheme(MainDocumentPart mainPart)
    {
        using var stream = mainPart.AddNewPart<ThemePart>().GetStream(FileMode.Create, FileAccess.Write);
        using var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false));
        writer.Write("""
<?xml version="1.0" encoding="UTF-8" standalone="yes"?>
<a:theme xmlns:a="http://schemas.openxmlformats.org/drawingml/2006/main" name="Stage2">
  <a:themeElements>
    <a:clrScheme name="Stage2">
      <a:dk1><a:srgbClr val="000000"/></a:dk1>
      <a:lt1><a:srgbClr val="FFFFFF"/></a:lt1>
      <a:dk2><a:srgbClr val="1F1F1F"/></a:dk2>
      <a:lt2><a:srgbClr val="EEEEEE"/></a:lt2>
    </a:clrScheme>
    <a:fontScheme name="Stage2"><a:majorFont><a:latin typeface="Arial"/></a:majorFont><a:minorFont><a:latin typeface="Arial"/></a:minorFont></a:fontScheme>
    <a:fmtScheme name="Stage2"/>
  </a:themeElements>
</a:theme>
""");
    }

    /// <summary>
    /// SHA-256 of the file bytes as uppercase hex. The file is opened read-only and closed before
    /// the hash string is returned.
    /// </summary>
    private static string Hash(string path) { using var stream = File.OpenRead(path); return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)); }
}
