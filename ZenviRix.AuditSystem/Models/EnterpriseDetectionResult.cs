/*
 * Holds the results of enterprise-name detection. Each candidate carries its text, entity
 * category, source type, document location and confidence. Each filtered text keeps the reason it
 * was dropped. The result adds a scanned segment count and the elapsed detection time.
 */
namespace ZenviRix.AuditSystem.Models;

public sealed class EnterpriseCandidate
{
    public string Text { get; init; } = string.Empty;

    public EntityCategory EntityType { get; init; }

    public EntityTextSourceType SourceType { get; init; }

    public DocumentLocator Location { get; init; } = new();

    /// <summary>
    /// Medium unless the producer sets another level.
    /// </summary>
    public EntityConfidence Confidence { get; init; } = EntityConfidence.Medium;
}

public sealed class FilteredEnterpriseText
{
    public string Text { get; init; } = string.Empty;

    public EntityTextSourceType SourceType { get; init; }

    public DocumentLocator Location { get; init; } = new();

    public string Reason { get; init; } = string.Empty;
}

public sealed class EnterpriseDetectionResult
{
    public IReadOnlyList<EnterpriseCandidate> CandidateEntities { get; init; } =
        Array.Empty<EnterpriseCandidate>();

    public IReadOnlyList<FilteredEnterpriseText> FilteredEntities { get; init; } =
        Array.Empty<FilteredEnterpriseText>();

    public int ScannedSegmentCount { get; init; }

    public TimeSpan DetectionDuration { get; init; }
}
