/*
 * Carries the result of a person-name scan, split into three init-only lists: accepted candidates,
 * text that was filtered out with a reason, and candidates flagged for manual review. It also
 * records the segment count and elapsed time.
 */
using ZenviRix.EntityRecognition.Core;

namespace ZenviRix.AuditSystem.Models;

public sealed class PersonCandidate
{
    public EntityTextSourceType SourceType { get; init; }
    /// <summary>
    /// Defaults to PersonName and medium confidence, so a candidate built without these values set
    /// carries them implicitly.
    /// </summary>
    public EntityCategory EntityType { get; init; } = EntityCategory.PersonName;
    public string Text { get; init; } = string.Empty;
    public DocumentLocator Location { get; init; } = new();
    public EntityConfidence Confidence { get; init; } = EntityConfidence.Medium;
}

public sealed class FilteredPersonText
{
    public EntityTextSourceType SourceType { get; init; }
    public string Text { get; init; } = string.Empty;
    public DocumentLocator Location { get; init; } = new();
    public string Reason { get; init; } = string.Empty;
}

/// <summary>
/// Wraps a full PersonCandidate rather than copying its fields, and adds the reason it was sent for
/// review.
/// </summary>
public sealed class ManualReviewPersonCandidate
{
    public PersonCandidate Candidate { get; init; } = new();
    public string Reason { get; init; } = string.Empty;
}

public sealed class PersonDetectionResult
{
    /// <summary>
    /// Each list defaults to an empty collection, so a result built with no values has nothing to
    /// iterate over rather than null.
    /// </summary>
    public IReadOnlyList<PersonCandidate> CandidateEntities { get; init; } = [];
    public IReadOnlyList<FilteredPersonText> FilteredEntities { get; init; } = [];
    public IReadOnlyList<ManualReviewPersonCandidate> ManualReviewEntities { get; init; } = [];
    public int ScannedSegmentCount { get; init; }
    public TimeSpan DetectionDuration { get; init; }
}
