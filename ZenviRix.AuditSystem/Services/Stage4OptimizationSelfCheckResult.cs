/*
 * Holds the self-check counts, detail lines and HTML sample path; Passed is true whenever
 * PassedCount equals TotalCount, including zero checks.
 */
namespace ZenviRix.AuditSystem.Services;

public sealed class Stage4OptimizationSelfCheckResult
{
    public int TotalCount { get; init; }
    public int PassedCount { get; init; }
    public bool Passed => TotalCount == PassedCount;
    public IReadOnlyList<string> Details { get; init; } = Array.Empty<string>();
    public string HtmlSamplePath { get; init; } = string.Empty;
}
