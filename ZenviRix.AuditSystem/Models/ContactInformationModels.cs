/*
 * Result shapes for contact detection: each kept match becomes a ContactEntity tagged with its
 * kind, source and location, each rejected match becomes a FilteredContactEntity with a reason,
 * and ContactDetectionResult bundles both lists with the scan count and elapsed time.
 */
namespace ZenviRix.AuditSystem.Models;

public sealed class ContactEntity
{
    /// <summary>
    /// EntityType defaults to a fixed category label and Confidence defaults to High, so an
    /// initializer that sets neither yields a high-confidence entity of that category.
    /// </summary>
    public string EntityType { get; init; } = "IDENTITY_CONTACT";

    public ContactEntityKind ContactType { get; init; }

    public string Text { get; init; } = string.Empty;

    public EntityTextSourceType SourceType { get; init; }

    public DocumentLocator Location { get; init; } = new DocumentLocator();

    public EntityConfidence Confidence { get; init; } = EntityConfidence.High;
}

public sealed class FilteredContactEntity
{
    public string Text { get; init; } = string.Empty;

    public EntityTextSourceType SourceType { get; init; }

    public DocumentLocator Location { get; init; } = new DocumentLocator();

    public string Reason { get; init; } = string.Empty;
}

public sealed class ContactDetectionResult
{
    public IReadOnlyList<ContactEntity> CandidateEntities { get; init; } = Array.Empty<ContactEntity>();

    public IReadOnlyList<FilteredContactEntity> FilteredEntities { get; init; } = Array.Empty<FilteredContactEntity>();

    public int ScannedSegmentCount { get; init; }

    public TimeSpan DetectionDuration { get; init; }
}
