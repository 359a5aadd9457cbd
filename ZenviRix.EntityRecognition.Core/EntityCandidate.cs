/*
 * Holds one detected entity candidate: its text, type and confidence, its character span, and
 * where it was found. All values are set at initialization.
 */
namespace ZenviRix.EntityRecognition.Core;

public sealed class EntityCandidate
{
    public string Id { get; init; } = string.Empty;

    public string RawText { get; init; } = string.Empty;

    public EntityCandidateType Type { get; init; }

    public EntityCandidateConfidence Confidence { get; init; }

    /// <summary>
    /// Defaults to -1 when no start position is given.
    /// </summary>
    public int CharacterStart { get; init; } = -1;

    public int CharacterLength { get; init; }

    public string SourcePart { get; init; } = string.Empty;

    public string NodeId { get; init; } = string.Empty;

    public bool DictionaryMatched { get; init; }

    public bool IsExplicitRoleCheck { get; init; }

    public string ContextText { get; init; } = string.Empty;

    public string DetectionSource { get; init; } = string.Empty;
}
