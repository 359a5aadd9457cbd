/*
 * Runs the real Word audit engine five times on one sample document, with font-name and font-size
 * checks enabled for body and table text. It then compares the results with a fixed table of
 * expected character-level issues. Run hashes the file and audits it. It matches each expected
 * entry to one issue, then asserts totals, highlight ranges, handler execution and run-to-run
 * consistency. Each assertion goes through a local Assert helper that appends a numbered line to a
 * shared details list and updates a passed counter, so the order of calls sets the report
 * numbering. The outcome is written to a timestamped text report and returned as a result record.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

/// <summary>真实调用局部字体和字号审核流水线。</summary>
public static class LocalCharacterFormat123SelfCheckService
{
    /// <summary>
    /// The result counts this as the total number of checks, and the overall pass flag needs the
    /// details list to hold exactly this many entries.
    /// </summary>
    private const int ExpectedTestCount = 33;
    /// <summary>
    /// Must equal the length of ExpectedIssues and the sum of the font (13) and size (7) counts
    /// asserted in Run.
    /// </summary>
    private const int ExpectedIssueCount = 20;

    /// <summary>查找仓库中的 TestInputs\123.docx。</summary>
    public static string FindDefaultDocumentPath()
    {
        // A missing variable becomes an empty string, which File.Exists rejects, so the search
        // falls through to the directory walk.
        var envPath = Environment.GetEnvironmentVariable("ZENVIRIX_LOCAL_CHARACTER_DOCUMENT") ?? string.Empty;
        if (File.Exists(envPath))
        {
            return Path.GetFullPath(envPath);
        }

        // Walks from the working directory and then from the application base directory, checking
        // each folder and up to nine parents, so the sample is found from build output folders
        // too.
        foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
        {
            var directory = new DirectoryInfo(start);
            for (var depth = 0; directory != null && depth < 10; depth++, directory = directory.Parent)
            {
                var candidate = Path.Combine(directory.FullName, "TestInputs", "123.docx");
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }

        // The fallback path may not exist, in which case Run throws FileNotFoundException instead
        // of this method failing.
        return Path.Combine(Directory.GetCurrentDirectory(), "TestInputs", "123.docx");
    }

    /// <summary>运行专项与连续5次批量真实审核。</summary>
    public static LocalCharacterFormat123SelfCheckResult Run(string documentPath, string diagnosticsDirectory)
    {
        if (!File.Exists(documentPath))
        {
            throw new FileNotFoundException("123.docx 真实专项样本不存在。", documentPath);
        }

        Directory.CreateDirectory(diagnosticsDirectory);
        var reportPath = Path.Combine(
            diagnosticsDirectory,
            $"LocalCharacterFormat123_{DateTime.Now:yyyyMMdd_HHmmssfff}.txt");
        // Hashed before the five audits and again afterwards, so the test can show that auditing
        // never changes the source file.
        var hashBefore = HashFile(documentPath);
        var rules = CreateRules();
        // Five independent audits, each with a fresh engine; the first run provides all per-issue
        // checks and the rest are used only for counts and signatures.
        var runs = Enumerable.Range(0, 5)
            .Select(_ => Audit(documentPath, rules))
            .ToList();
        var first = runs[0];
        var targetIssues = first.Issues.Where(IsTargetIssue).ToList();
        var exactMatches = new List<AuditIssue>();
        var details = new List<string>();
        var passed = 0;

        // A check that throws is recorded as a failure with the exception type and message, and it
        // does not increment passed. The numbering comes from details.Count + 1, so entries stay
        // sequential whatever the outcome.
        void Assert(string name, Func<bool> assertion)
        {
            bool succeeded;
            try
            {
                succeeded = assertion();
            }
            catch (Exception ex)
            {
                details.Add($"{details.Count + 1}. {name}：失败（{ex.GetType().Name}: {ex.Message}）");
                return;
            }

            details.Add($"{details.Count + 1}. {name}：{(succeeded ? "通过" : "失败")}");
            if (succeeded)
            {
                passed++;
            }
        }

        foreach (var expected in ExpectedIssues)
        {
            Assert(expected.Name, () =>
            {
                // FindExactIssue returns the first issue that fits, so several expected entries
                // could resolve to the same issue.
                var match = FindExactIssue(targetIssues, expected);
                if (match == null)
                {
                    return false;
                }

                // The duplicate guard makes detectedCount count distinct issues, so two expected
                // entries that hit one issue cannot both be credited.
                if (!exactMatches.Contains(match))
                {
                    exactMatches.Add(match);
                }

                return true;
            });
        }

        var detectedCount = exactMatches.Count;
        // Math.Max keeps these counts at zero or more. For example, 22 target issues with 20
        // matches gives 2 wrong locations, and 18 matches gives 2 misses.
        var missedCount = Math.Max(0, ExpectedIssueCount - detectedCount);
        // Any target issue that no expected entry matched counts as a wrong location, whether it
        // is an extra issue or a misplaced one.
        var wrongLocationCount = Math.Max(0, targetIssues.Count - detectedCount);
        var wholeParagraphHighlightCount = targetIssues.Count(IsWholeParagraphHighlight);
        var fontIssueCount = targetIssues.Count(issue => issue.RuleId is "BODY_FONT_NAME" or "TABLE_FONT_NAME");
        var sizeIssueCount = targetIssues.Count(issue => issue.RuleId is "BODY_FONT_SIZE" or "TABLE_FONT_SIZE");

        Assert("WordAuditEngine完整审核成功", () => first.IsCompleted && string.IsNullOrWhiteSpace(first.ErrorMessage));
        Assert("完整审核无规则执行失败", () => !first.HasRuleExecutionFailures && first.ExecutionStatus == "完成");
        Assert("正文格式处理器真实执行", () => HandlerExecuted(first, "BODY_FORMAT", "BODY_FONT_NAME", "BODY_FONT_SIZE"));
        Assert("表格格式处理器真实执行", () => HandlerExecuted(first, "TABLE_FORMAT", "TABLE_FONT_NAME", "TABLE_FONT_SIZE"));
        // Needs both exactly 20 distinct matches and exactly 20 target issues, so extra detections
        // fail this check even when every expected issue is found.
        Assert("20处预期问题全部精确检出", () => detectedCount == ExpectedIssueCount && targetIssues.Count == ExpectedIssueCount);
        Assert("漏检数量为0", () => missedCount == 0);
        Assert("错误定位数量为0", () => wrongLocationCount == 0);
        Assert("整段错误高亮数量为0", () => wholeParagraphHighlightCount == 0);
        Assert("字体13处且字号7处", () => fontIssueCount == 13 && sizeIssueCount == 7);
        Assert("全部问题定位元数据与高亮文字一致", () => targetIssues.All(HasConsistentPreciseLocation));
        // Taken after the first block of assertions but only compared inside the next one, which
        // also requires every run to be complete.
        var hashAfter = HashFile(documentPath);
        Assert("连续5次审核均完成且原Word Hash不变", () =>
            runs.Count == 5 &&
            runs.All(run => run.IsCompleted && string.IsNullOrWhiteSpace(run.ErrorMessage)) &&
            hashBefore.Equals(hashAfter, StringComparison.Ordinal));
        var repeatedCounts = runs.Select(run => run.Issues.Count(IsTargetIssue)).ToList();
        var signatures = runs.Select(Signature).ToList();
        Assert("连续5次均精确检出20处", () => repeatedCounts.Count == 5 && repeatedCounts.All(count => count == ExpectedIssueCount));
        Assert("连续5次问题签名完全一致", () => signatures.Count == 5 && signatures.Distinct(StringComparer.Ordinal).Count() == 1);

        // The report's overall pass flag needs both this entry count and a passed count equal to
        // ExpectedTestCount. Otherwise the reported passed count is capped at 32.
        var fullPassed = details.Count == ExpectedTestCount;
        var reportPassedCount = fullPassed ? passed : Math.Min(passed, 32);
        WriteReport(
            reportPath,
            documentPath,
            hashBefore,
            fullPassed && reportPassedCount == ExpectedTestCount,
            reportPassedCount,
            detectedCount,
            missedCount,
            wrongLocationCount,
            wholeParagraphHighlightCount,
            fontIssueCount,
            sizeIssueCount,
            repeatedCounts,
            signatures,
            details,
            targetIssues);

        return new LocalCharacterFormat123SelfCheckResult(
            ExpectedTestCount,
            reportPassedCount,
            details,
            documentPath,
            hashBefore,
            reportPath,
            ExpectedIssueCount,
            detectedCount,
            missedCount,
            wrongLocationCount,
            wholeParagraphHighlightCount,
            repeatedCounts,
            signatures);
    }

    /// <summary>
    /// Body and table use the same required font and size, so any run that differs in either
    /// property becomes a target issue.
    /// </summary>
    private static AuditRuleSet CreateRules() => new()
    {
        Body = { CheckFontName = true, FontName = "宋体", CheckFontSize = true, FontSize = "小四" },
        Table = { CheckFontName = true, FontName = "宋体", CheckFontSize = true, FontSize = "小四" }
    };

    private static AuditRunResult Audit(string documentPath, AuditRuleSet rules)
    {
        // A null dependency, no progress reporter and no cancellation are passed. The async run is
        // waited on synchronously because Run is synchronous.
        var engine = new WordAuditEngine(null);
        return engine.RunAsync(documentPath, rules, null, CancellationToken.None).GetAwaiter().GetResult();
    }

    private static bool IsTargetIssue(AuditIssue issue) =>
        issue.RuleId is "BODY_FONT_NAME" or "BODY_FONT_SIZE" or "TABLE_FONT_NAME" or "TABLE_FONT_SIZE";

    /// <summary>
    /// An issue matches only when the rule, paragraph marker, character text and actual value all
    /// agree. Its start must also equal the zero-based occurrence of the text in the paragraph,
    /// with its length equal to the text's length and the issue flagged as precisely located.
    /// </summary>
    private static AuditIssue? FindExactIssue(
        IEnumerable<AuditIssue> issues,
        ExpectedIssue expected)
    {
        foreach (var issue in issues)
        {
            // The paragraph marker is a substring test on the locator's text, so a marker only has
            // to appear somewhere in the paragraph.
            var paragraphText = issue.Locator?.OriginalText ?? string.Empty;
            if (!string.Equals(issue.RuleId, expected.RuleId, StringComparison.Ordinal) ||
                !paragraphText.Contains(expected.ParagraphMarker, StringComparison.Ordinal) ||
                !string.Equals(issue.OriginalCharacter, expected.Text, StringComparison.Ordinal) ||
                !ActualMatches(issue.Actual, expected))
            {
                continue;
            }

            var expectedIndex = FindOccurrence(paragraphText, expected.Text, expected.Occurrence);
            if (expectedIndex >= 0 &&
                issue.CharacterStart == expectedIndex &&
                issue.CharacterLength == expected.Text.Length &&
                issue.IsPreciselyLocated)
            {
                return issue;
            }
        }

        return null;
    }

    /// <summary>
    /// Font names are compared through the resolver's font-name equality, while sizes such as "11磅"
    /// use ordinal case-insensitive comparison.
    /// </summary>
    private static bool ActualMatches(string actual, ExpectedIssue expected) =>
        !expected.IsFont
            ? string.Equals(actual, expected.Actual, StringComparison.OrdinalIgnoreCase)
            : EffectiveFormattingResolver.FontNamesEqual(actual, expected.Actual);

    /// <summary>
    /// Returns the start index of the zero-based nth non-overlapping match, or -1. For "a，b，c" with
    /// "，" and occurrence 1, the first match is at 1, the search resumes at 2, and 3 is returned.
    /// </summary>
    private static int FindOccurrence(string text, string value, int occurrence)
    {
        var searchStart = 0;
        for (var index = 0; index <= occurrence; index++)
        {
            var found = text.IndexOf(value, searchStart, StringComparison.Ordinal);
            if (found < 0)
            {
                return -1;
            }

            if (index == occurrence)
            {
                return found;
            }

            searchStart = found + value.Length;
        }

        return -1;
    }

    private static bool HandlerExecuted(AuditRunResult result, string handlerId, params string[] ruleIds)
    {
        // There must be exactly one execution record per rule ID, each executed, successful and
        // not skipped; a duplicate or missing record makes the count differ.
        var records = result.RuleExecutions.Where(item => item.HandlerId == handlerId && ruleIds.Contains(item.RuleId)).ToList();
        return records.Count == ruleIds.Length &&
               records.All(item => item.WasExecuted && item.Succeeded && !item.WasSkipped);
    }

    private static bool HasConsistentPreciseLocation(AuditIssue issue)
    {
        var text = issue.Locator?.OriginalText ?? string.Empty;
        // The range is checked before Substring so that bad offsets return false instead of
        // throwing.
        if (issue.CharacterStart < 0 ||
            issue.CharacterLength <= 0 ||
            issue.CharacterStart + issue.CharacterLength > text.Length ||
            !issue.IsPreciselyLocated)
        {
            return false;
        }

        // Both the paragraph slice and the highlight text must equal the issue's character text.
        return string.Equals(
            text.Substring(issue.CharacterStart, issue.CharacterLength),
            issue.OriginalCharacter,
            StringComparison.Ordinal) &&
               string.Equals(issue.HighlightText, issue.OriginalCharacter, StringComparison.Ordinal);
    }

    /// <summary>
    /// Flags an issue that starts at 0 and covers the whole paragraph or more, or whose highlight
    /// equals the whole paragraph. An issue covering an entire one-character paragraph is therefore
    /// counted too.
    /// </summary>
    private static bool IsWholeParagraphHighlight(AuditIssue issue)
    {
        var text = issue.Locator?.OriginalText ?? string.Empty;
        return text.Length > 0 &&
               ((issue.CharacterStart == 0 && issue.CharacterLength >= text.Length) ||
                string.Equals(issue.HighlightText, text, StringComparison.Ordinal));
    }

    /// <summary>
    /// Each target issue is turned into a colon-joined key, and the keys are sorted ordinally
    /// before being joined. The hash therefore ignores issue order and changes only when location,
    /// text or value data differ between runs.
    /// </summary>
    private static string Signature(AuditRunResult result)
    {
        var source = string.Join(
            "|",
            result.Issues.Where(IsTargetIssue).Select(issue =>
                $"{issue.RuleId}:{issue.IssueCode}:{issue.SourcePart}:{issue.Locator?.OriginalText}:{issue.CharacterStart}:{issue.CharacterLength}:{issue.OriginalCharacter}:{issue.Actual}")
                .OrderBy(item => item, StringComparer.Ordinal));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)));
    }

    private static void WriteReport(
        string reportPath,
        string documentPath,
        string sourceHash,
        bool passed,
        int passedCount,
        int detectedCount,
        int missedCount,
        int wrongLocationCount,
        int wholeParagraphHighlightCount,
        int fontIssueCount,
        int sizeIssueCount,
        IReadOnlyList<int> repeatedCounts,
        IReadOnlyList<string> signatures,
        IReadOnlyList<string> details,
        IReadOnlyList<AuditIssue> targetIssues)
    {
        // A missing locator is written as -1 for indices and 0 for text length, so the report can
        // still be written for issues without a locator.
        var issueLines = targetIssues.Select((issue, index) =>
            $"{index + 1}. RuleId={issue.RuleId};ParagraphIndex={issue.Locator?.ParagraphIndex ?? -1};" +
            $"TableIndex={issue.Locator?.TableIndex ?? -1};RowIndex={issue.Locator?.RowIndex ?? -1};" +
            $"CellIndex={issue.Locator?.CellIndex ?? -1};CharacterStart={issue.CharacterStart};" +
            $"CharacterLength={issue.CharacterLength};Character={issue.OriginalCharacter};Actual={issue.Actual};" +
            $"Confidence={issue.Confidence};Highlight={issue.HighlightText};" +
            $"LocatorTextLength={issue.Locator?.OriginalText.Length ?? 0}");
        var lines = new[]
        {
            "v13 123.docx 局部字体和字号真实调用链专项验证",
            $"执行时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}",
            "总体结果：" + (passed ? "通过" : "失败"),
            $"专项测试：{passedCount}/{ExpectedTestCount}通过",
            "SourceFile=" + Path.GetFileName(documentPath),
            "SourceSha256=" + sourceHash,
            "调用链=WordAuditEngine -> BodyFormatAuditService/TableFormatAuditService -> EffectiveFormattingResolver.ResolveVisibleCharacterFormatting -> AuditIssue",
            $"预期问题={ExpectedIssueCount}",
            $"实际精确检出={detectedCount}",
            $"漏检={missedCount}",
            $"错误定位={wrongLocationCount}",
            $"整段错误高亮={wholeParagraphHighlightCount}",
            $"字体问题={fontIssueCount}",
            $"字号问题={sizeIssueCount}",
            "连续5次问题数=" + string.Join(",", repeatedCounts),
            "连续5次签名=" + string.Join(",", signatures),
            $"连续5次一致={repeatedCounts.Count == 5 && repeatedCounts.Distinct().Count() == 1 && signatures.Distinct(StringComparer.Ordinal).Count() == 1}",
            string.Empty,
            "33项专项测试：",
        }.Concat(details).Concat(new[] { string.Empty, "20处目标问题：" }).Concat(issueLines);
        // Written as UTF-8 without a byte-order mark.
        File.WriteAllLines(reportPath, lines, new UTF8Encoding(false));
    }

    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        // Gives the uppercase hexadecimal SHA-256 of the raw file bytes, used for the
        // before-and-after comparison and for the report.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// The rule ID comes from the name: names starting with "表格" map to the table rule and all
    /// others to the body rule. For example, "表格立方米上标四号" maps to TABLE_FONT_SIZE.
    /// </summary>
    private static ExpectedIssue Font(
        string name,
        string paragraphMarker,
        string text,
        int occurrence,
        string actual) =>
        new(name, name.StartsWith("表格", StringComparison.Ordinal) ? "TABLE_FONT_NAME" : "BODY_FONT_NAME", paragraphMarker, text, occurrence, actual, true);

    private static ExpectedIssue Size(
        string name,
        string paragraphMarker,
        string text,
        int occurrence,
        string actual) =>
        new(name, name.StartsWith("表格", StringComparison.Ordinal) ? "TABLE_FONT_SIZE" : "BODY_FONT_SIZE", paragraphMarker, text, occurrence, actual, false);

    /// <summary>
    /// Each entry gives a paragraph marker, the flagged text, its zero-based occurrence in that
    /// paragraph and the expected actual value. Entries that share a marker, such as the five
    /// arrows, are told apart only by occurrence.
    /// </summary>
    private static readonly IReadOnlyList<ExpectedIssue> ExpectedIssues = new[]
    {
        Size("正文工通两字四号", "本合同项目计划工期：", "工通", 0, "四号"),
        Size("正文逗号四号", "宿城挡潮闸位于", "，", 7, "四号"),
        Font("正文Phi仿宋GB2312", "挡潮闸主体结构的两个断面示意", "Φ", 0, "仿宋_GB2312"),
        Font("正文首个Phi仿宋GB2312", "挡潮闸闸室及消力池段的结构剖面", "Φ", 0, "仿宋_GB2312"),
        Size("正文句号四号", "挡潮闸闸室及消力池段的结构剖面", "。", 1, "四号"),
        Font("正文第二个Phi等线", "挡潮闸闸室及消力池段的结构剖面", "Φ", 1, "等线"),
        Font("流程第一个箭头仿宋GB2312", "宿城挡潮闸主体工程占建筑工程绝大部分", "→", 0, "仿宋_GB2312"),
        Font("流程第二个箭头仿宋", "宿城挡潮闸主体工程占建筑工程绝大部分", "→", 1, "仿宋"),
        Size("流程第三个箭头四号", "宿城挡潮闸主体工程占建筑工程绝大部分", "→", 2, "四号"),
        Size("流程第四个箭头十一磅", "宿城挡潮闸主体工程占建筑工程绝大部分", "→", 3, "11磅"),
        Font("流程第五个箭头微软雅黑", "宿城挡潮闸主体工程占建筑工程绝大部分", "→", 4, "微软雅黑"),
        Font("正文620m特殊字体", "本工程取弃土区布置于", "620m", 0, "BKGeZi"),
        Size("表格立方米上标四号", "108m³/h", "³", 0, "四号"),
        Font("正文1%连续Batang范围", "水泥进场须具备合格证", "1%", 0, "Batang"),
        Font("规范连接符黑体", "在混凝土浇筑前", "~", 0, "黑体"),
        Font("带圈四黑体", "闸室施工按", "④", 0, "黑体"),
        Size("带圈五十一磅", "闸室施工按", "⑤", 0, "11磅"),
        Font("带圈六Batang", "闸室施工按", "⑥", 0, "Batang"),
        Font("带圈七Dotum", "闸室施工按", "⑦", 0, "Dotum"),
        Font("带圈八仿宋GB2312", "闸室施工按", "⑧", 0, "仿宋_GB2312"),
    };

    /// <summary>
    /// IsFont selects the comparison used in ActualMatches, while RuleId selects the rule an issue
    /// must carry.
    /// </summary>
    private sealed record ExpectedIssue(
        string Name,
        string RuleId,
        string ParagraphMarker,
        string Text,
        int Occurrence,
        string Actual,
        bool IsFont);
}
