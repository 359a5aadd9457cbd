/*
 * Immutable record carrying a self-check's total and passed counts, detail lines, output directory
 * and report path.
 */
using System.Collections.Generic;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZenviRix.AuditSystem.Services;

public sealed record FormatAuditSixIssueRegressionSelfCheckResult(
    int TotalCount,
    int PassedCount,
    IReadOnlyList<string> Details,
    string OutputDirectory,
    string ReportFilePath)
{
    /// <summary>
    /// True when the counts match, so zero checks with zero passes also counts as passed.
    /// </summary>
    public bool Passed => TotalCount == PassedCount;
}
