using System.Collections.Generic;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// 上标有效字体自检结果。
/// </summary>
/// <param name="TotalCount">
/// 执行的自检总数量。
/// </param>
/// <param name="PassedCount">
/// 自检通过数量。
/// </param>
/// <param name="Details">
/// 每个 case 的详细说明文本。
/// </param>
/// <param name="SampleDocumentPath">
/// 自检使用的 Word 样例文档路径。
/// </param>
/// <param name="ReportFilePath">
/// 当前这次自检生成的报告文件路径。
/// </param>
/// <param name="RepeatedIssueCounts">
/// 每个 case 重复执行多次时的“问题项计数”。
/// </param>
public sealed record SuperscriptEffectiveFontSelfCheckResult(
    int TotalCount,
    int PassedCount,
    IReadOnlyList<string> Details,
    string SampleDocumentPath,
    string ReportFilePath,
    IReadOnlyList<int> RepeatedIssueCounts)
{
    /// <summary>
    /// Passed only when every check passed. With zero checks run, both counts are 0, so an empty
    /// run also reports Passed; RepeatedIssueCounts has no effect on the result.
    /// </summary>
    public bool Passed => TotalCount == PassedCount;
}
