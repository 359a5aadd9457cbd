namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// Outcome of the entity post-processing self-check; false positives and false negatives are
/// counted apart from the other failures.
/// </summary>
public sealed class EntityPostProcessingSelfCheckResult
{
    public bool Passed { get; init; }
    public int PassedCount { get; init; }
    public int FailedCount { get; init; }
    public int FalsePositiveCount { get; init; }
    public int FalseNegativeCount { get; init; }
    public IReadOnlyList<string> Details { get; init; } = Array.Empty<string>();
    public string ReportFilePath { get; init; } = string.Empty;
}
