/*
 * Carries the result of a role scan: role candidates, filtered text with reasons, and person–role
 * pairs. It also records the segment count and elapsed time. All members are init-only.
 */
using ZenviRix.EntityRecognition.Core;

namespace ZenviRix.AuditSystem.Models;

public sealed class RoleCandidate
{
    public EntityTextSourceType SourceType { get; init; }
    /// <summary>
    /// Unlike PersonCandidate, the entity type here is a string defaulting to "IDENTITY_ROLE", not
    /// an EntityCategory value.
    /// </summary>
    public string EntityType { get; init; } = "IDENTITY_ROLE";
    public string Text { get; init; } = string.Empty;
    public DocumentLocator Location { get; init; } = new();
    public EntityConfidence Confidence { get; init; } = EntityConfidence.Medium;
}

public sealed class FilteredRoleText
{
    public EntityTextSourceType SourceType { get; init; }
    public string Text { get; init; } = string.Empty;
    public DocumentLocator Location { get; init; } = new();
    public string Reason { get; init; } = string.Empty;
}

/// <summary>
/// Pairs a person name with a role. Each has its own locator because the two texts can sit at
/// different places in the document, but they share one source type and one confidence.
/// </summary>
public sealed class PersonRoleEntity
{
    public EntityTextSourceType SourceType { get; init; }
    public string PersonName { get; init; } = string.Empty;
    public string Role { get; init; } = string.Empty;
    public DocumentLocator PersonLocation { get; init; } = new();
    public DocumentLocator RoleLocation { get; init; } = new();
    public EntityConfidence Confidence { get; init; } = EntityConfidence.Medium;
}

public sealed class RoleDetectionResult
{
    /// <summary>
    /// Each of the three lists starts empty rather than null.
    /// </summary>
    public IReadOnlyList<RoleCandidate> CandidateEntities { get; init; } = [];
    public IReadOnlyList<FilteredRoleText> FilteredEntities { get; init; } = [];
    public IReadOnlyList<PersonRoleEntity> PersonRoleEntities { get; init; } = [];
    public int ScannedSegmentCount { get; init; }
    public TimeSpan DetectionDuration { get; init; }
}
