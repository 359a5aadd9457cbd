using System.IO.Compression;
using ZenviRix.AuditSystem.Models;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// Result of the run-level formatting regression self-check.
/// </summary>
public sealed record RunLevelFormattingRegressionSelfCheckResult(
    int TotalCount,
    int PassedCount,
    IReadOnlyList<string> Details,
    string SampleDocumentPath,
    string ReportFilePath)
{
    /// <summary>
    /// Returns true when every assertion of the self-check passed.
    /// </summary>
    public bool Passed => TotalCount == PassedCount;
}
