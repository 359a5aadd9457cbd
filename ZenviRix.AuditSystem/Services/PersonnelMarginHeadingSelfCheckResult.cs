/*
 * Holds the counts, detail lines, file paths and repeated issue counts from one self-check run.
 */
using System.Collections.Generic;

namespace ZenviRix.AuditSystem.Services;

public sealed record PersonnelMarginHeadingSelfCheckResult(
    int TotalCount,
    int PassedCount,
    IReadOnlyList<string> Details,
    string SampleDocumentPath,
    string ReportFilePath,
    IReadOnlyList<int> RepeatedIssueCounts)
{
    /// <summary>
    /// True only when every check passed, so a run with zero checks also counts as passed.
    /// </summary>
    public bool Passed => TotalCount == PassedCount;
}
