/*
 * Carries counts and text details of a release acceptance self-check, which passes only when
 * PassedCount equals TotalCount.
 */
namespace ZenviRix.AuditSystem.Services;

public sealed class ReleaseAcceptanceSelfCheckResult
{
    public int TotalCount { get; init; }

    public int PassedCount { get; init; }

    public bool Passed => TotalCount == PassedCount;

    public IReadOnlyList<string> Details { get; init; } = [];

    public IReadOnlyList<string> ManualChecks { get; init; } = [];
}
