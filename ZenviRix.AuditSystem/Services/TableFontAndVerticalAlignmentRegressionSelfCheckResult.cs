/*
 * Immutable result of a self-check run, with pass and total counts, detail messages and output
 * paths.
 */
namespace ZenviRix.AuditSystem.Services;

public sealed record TableFontAndVerticalAlignmentRegressionSelfCheckResult(
    int TotalCount,
    int PassedCount,
    IReadOnlyList<string> Details,
    string OutputDirectory,
    string ReportFilePath)
{
    /// <summary>
    /// True only when every counted check passed; zero checks also count as passed.
    /// </summary>
    public bool Passed => TotalCount == PassedCount;
}
