/*
 * Holds a self-check outcome: pass flag, passed and total counts, and detail lines.
 */
namespace ZenviRix.AuditSystem.Services;

public sealed class RuleCoverageSelfCheckResult
{
    public bool Passed { get; init; }
    public int PassedCount { get; init; }
    public int TotalCount { get; init; }
    public IReadOnlyList<string> Details { get; init; } = Array.Empty<string>();
}
