/*
 * Carries the result of a company-identity detection pass: the candidate entities that were kept,
 * the ones set aside with a reason, how many segments were scanned and how long the pass took.
 */
namespace ZenviRix.AuditSystem.Models;

public sealed class FilteredCompanyIdentityEntity
{
    public EntityTextSourceType SourceType { get; init; }

    public string Text { get; init; } = string.Empty;

    public DocumentLocator Location { get; init; } = new();

    public string Reason { get; init; } = string.Empty;
}

public sealed class CompanyIdentityDetectionResult
{
    /// <summary>
    /// Both lists default to empty arrays, so a result built without them can still be enumerated
    /// without null checks.
    /// </summary>
    public IReadOnlyList<CompanyIdentityEntity> CandidateEntities { get; init; } = Array.Empty<CompanyIdentityEntity>();

    public IReadOnlyList<FilteredCompanyIdentityEntity> FilteredEntities { get; init; } = Array.Empty<FilteredCompanyIdentityEntity>();

    public int ScannedSegmentCount { get; init; }

    public TimeSpan DetectionDuration { get; init; }
}
