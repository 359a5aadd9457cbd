/*
 * Checks whether the audit engine gives the same results for one document and one rule profile
 * when it is run several times in a row. Run reads the profile once and runs a fresh
 * WordAuditEngine for each pass, while a diagnostics capture collects per-character font lines.
 * For each pass it records the number of superscript-two or superscript-three characters reported
 * in Calibri, the total issue count and a hash of the issue set. The document's content hash is
 * compared before and after the passes, then a report file is written and the per-pass lists are
 * returned in the result record, whose IsStable compares them.
 */
using System.Security.Cryptography;
using System.Text;
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// 对用户提供的真实Word文档反复执行同一实际审核入口，验证逐字符上标字体是否确定一致。
/// </summary>
public sealed record RuntimeDocumentAuditVerificationResult(
    string SourceFileName,
    string SourcePathHash,
    string SourceFileHash,
    IReadOnlyList<int> SuperscriptCalibriCounts,
    IReadOnlyList<int> TotalIssueCounts,
    IReadOnlyList<string> IssueSetHashes,
    string ReportFilePath)
{
    /// <summary>
    /// True only when each list holds exactly one distinct value, meaning all passes agreed. An
    /// empty list has zero distinct values and so counts as unstable.
    /// </summary>
    public bool IsStable =>
        SuperscriptCalibriCounts.Distinct().Count() == 1 &&
        TotalIssueCounts.Distinct().Count() == 1 &&
        IssueSetHashes.Distinct(StringComparer.Ordinal).Count() == 1;
}

public static class RuntimeDocumentAuditVerificationService
{
    public static RuntimeDocumentAuditVerificationResult Run(
        string documentPath,
        string profilePath,
        int repeatCount,
        string diagnosticsDirectory)
    {
        if (!File.Exists(documentPath))
        {
            throw new FileNotFoundException("真实验证Word不存在。", documentPath);
        }
        if (!File.Exists(profilePath))
        {
            throw new FileNotFoundException("真实验证规则方案不存在。", profilePath);
        }

        // Clamped again here, so callers that bypass the command line also get 1..5 passes.
        repeatCount = Math.Clamp(repeatCount, 1, 5);
        Directory.CreateDirectory(diagnosticsDirectory);
        // The hash is taken before any pass, so a change to the document during the passes can be
        // detected at the end.
        var sourceHashBeforeRun = HashFile(documentPath);
        var profile = RuleProfileService.ReadDocument(profilePath);
        var superscriptCounts = new List<int>();
        var totalIssueCounts = new List<int>();
        var issueSetHashes = new List<string>();
        var firstSuperscriptIssues = new List<string>();
        // One list is shared by all passes, so the report's diagnostics section holds the lines of
        // every pass, in pass order.
        var runtimeLines = new List<string>();

        for (var run = 1; run <= repeatCount; run++)
        {
            AuditRunResult result;
            // The capture routes diagnostics lines into runtimeLines only for this call and
            // restores any earlier sink when disposed.
            using (RuntimeFontDiagnosticsService.BeginCapture(runtimeLines))
            {
                // A new engine for each pass keeps state from one pass out of the next. The async
                // call is waited on synchronously.
                result = new WordAuditEngine(null).RunAsync(
                    documentPath,
                    profile.Rules,
                    null,
                    CancellationToken.None).GetAwaiter().GetResult();
            }

            // Any pass that does not complete, or that reports error text, aborts the whole
            // verification before a report is written.
            if (!result.IsCompleted || !string.IsNullOrWhiteSpace(result.ErrorMessage))
            {
                throw new InvalidOperationException(
                    $"真实文档第{run}次审核失败：{result.ErrorMessage}");
            }

            var superscriptIssues = result.Issues
                .Where(IsSuperscriptCalibriIssue)
                .ToList();
            superscriptCounts.Add(superscriptIssues.Count);
            totalIssueCounts.Add(result.Issues.Count);

            // Each issue becomes one key string, and the keys are sorted ordinally before joining.
            // The hash therefore depends on which issues were found and not on their order, and
            // duplicate issues still count.
            var issueSetText = string.Join(
                "|",
                result.Issues.Select(issue =>
                        $"{issue.RuleId}:{issue.IssueCode}:{issue.LocationKey}:" +
                        $"{issue.OriginalCharacter}:{issue.Actual}")
                    .OrderBy(value => value, StringComparer.Ordinal));
            issueSetHashes.Add(Convert.ToHexString(SHA256.HashData(
                Encoding.UTF8.GetBytes(issueSetText))));

            // Only the first pass's target issues are listed in detail, numbered from 1. Missing
            // locator fields are written as -1.
            if (run == 1)
            {
                var index = 0;
                foreach (var issue in superscriptIssues)
                {
                    index++;
                    firstSuperscriptIssues.Add(
                        $"{index}. RuleId={issue.RuleId};IssueCode={issue.IssueCode};" +
                        $"SourcePart={issue.SourcePart};TableIndex={issue.Locator?.TableIndex ?? -1};" +
                        $"RowIndex={issue.Locator?.RowIndex ?? -1};CellIndex={issue.Locator?.CellIndex ?? -1};" +
                        $"ParagraphIndex={issue.Locator?.CellParagraphIndex ?? -1};" +
                        $"RunIndex={issue.Locator?.RunIndex ?? -1};Character={issue.OriginalCharacter};" +
                        $"CharacterStart={issue.CharacterStart};CharacterLength={issue.CharacterLength};" +
                        $"Actual={issue.Actual}");
                }
            }

            AppLogService.WriteInfo(
                $"真实文档字体验证：File={Path.GetFileName(documentPath)};" +
                $"PathHash={RuntimeBuildInfoService.HashPath(documentPath)};" +
                $"Run={run}/{repeatCount};TotalIssues={result.Issues.Count};" +
                $"SuperscriptCalibriIssues={superscriptIssues.Count};" +
                "Entry=WordAuditEngine.RunAsync;TableService=TableFormatAuditService.Audit");
        }

        // A changed hash throws, so no report is written when the source document changed during
        // the passes.
        var sourceHashAfterRun = HashFile(documentPath);
        if (!sourceHashBeforeRun.Equals(sourceHashAfterRun, StringComparison.Ordinal))
        {
            throw new IOException("真实验证期间原始Word Hash发生变化。验证结果已作废。");
        }

        // The report name carries the local time to the millisecond, so repeated verifications
        // write separate files.
        var reportPath = Path.Combine(
            diagnosticsDirectory,
            $"SuperscriptRuntimeDocument_{DateTime.Now:yyyyMMdd_HHmmssfff}.txt");
        // The Stable line uses the same rule as IsStable. The first pass's target issues follow
        // the header, then every captured diagnostics line.
        var reportLines = new[]
        {
            "v13 上标字体真实运行路径验证",
            $"SourceFile={Path.GetFileName(documentPath)}",
            $"SourcePathHash={RuntimeBuildInfoService.HashPath(documentPath)}",
            $"SourceSha256={sourceHashBeforeRun}",
            $"ProfileFile={Path.GetFileName(profilePath)}",
            $"ProfilePathHash={RuntimeBuildInfoService.HashPath(profilePath)}",
            $"RepeatCount={repeatCount}",
            "SuperscriptCalibriCounts=" + string.Join(",", superscriptCounts),
            "TotalIssueCounts=" + string.Join(",", totalIssueCounts),
            "IssueSetHashes=" + string.Join(",", issueSetHashes),
            $"Stable={superscriptCounts.Distinct().Count() == 1 && totalIssueCounts.Distinct().Count() == 1 && issueSetHashes.Distinct(StringComparer.Ordinal).Count() == 1}",
            string.Empty,
            "目标问题："
        }.Concat(firstSuperscriptIssues).Concat(new[] { string.Empty, "逐字符运行诊断：" })
            .Concat(runtimeLines);
        File.WriteAllLines(reportPath, reportLines, new UTF8Encoding(false));

        return new RuntimeDocumentAuditVerificationResult(
            Path.GetFileName(documentPath),
            RuntimeBuildInfoService.HashPath(documentPath),
            sourceHashBeforeRun,
            superscriptCounts,
            totalIssueCounts,
            issueSetHashes,
            reportPath);
    }

    /// <summary>
    /// An issue counts only when its rule is TABLE_FONT_NAME, its character text holds ² or ³, and
    /// its actual font matches Calibri by the resolver's font-name comparison.
    /// </summary>
    private static bool IsSuperscriptCalibriIssue(AuditIssue issue)
    {
        return issue.RuleId == "TABLE_FONT_NAME" &&
            (issue.OriginalCharacter.Contains('²') ||
             issue.OriginalCharacter.Contains('³')) &&
            EffectiveFormattingResolver.FontNamesEqual(issue.Actual, "Calibri");
    }

    /// <summary>
    /// There is no existence check here. Run has already checked the document, so a file missing at
    /// this point throws.
    /// </summary>
    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
