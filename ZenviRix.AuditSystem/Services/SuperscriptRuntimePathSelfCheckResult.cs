/*
 * Holds a self-check run's outcome: check totals, detail lines, two file paths and repeated issue
 * counts.
 */
using System.Collections.Generic;

namespace ZenviRix.AuditSystem.Services
{
    public sealed record SuperscriptRuntimePathSelfCheckResult(
        int TotalCount,
        int PassedCount,
        IReadOnlyList<string> Details,
        string SampleDocumentPath,
        string ReportFilePath,
        IReadOnlyList<int> RepeatedIssueCounts)
    {
        /// <summary>
        /// Compares only the two counts, so a run with zero checks still reports as passed.
        /// </summary>
        public bool Passed => TotalCount == PassedCount;
    }
}
