/*
 * Immutable record of an East Asia font-slot self-check: counts, detail lines, sample and report
 * paths.
 */
using System.Collections.Generic;

namespace ZenviRix.AuditSystem.Services;

public sealed record EastAsiaFontSlotSelfCheckResult(
    int TotalCount,
    int PassedCount,
    IReadOnlyList<string> Details,
    string SampleDocumentPath,
    string ReportFilePath,
    IReadOnlyList<int> RepeatedIssueCounts)
{
    /// <summary>
    /// Computed from the counts, so zero of zero also passes.
    /// </summary>
    public bool Passed => TotalCount == PassedCount;
}
