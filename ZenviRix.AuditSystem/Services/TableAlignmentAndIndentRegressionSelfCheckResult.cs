using System.Collections.Generic;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// 表格对齐与左缩进回归自检结果。
/// </summary>
public sealed record TableAlignmentAndIndentRegressionSelfCheckResult(
    int TotalCount,
    int PassedCount,
    IReadOnlyList<string> Details,
    string OutputDirectory,
    string ReportFilePath)
{
    /// <summary>
    /// 当前批量自检是否全部通过。
    /// </summary>
    public bool Passed => TotalCount == PassedCount;
}
