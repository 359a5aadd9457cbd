/*
 * Defines the output shapes of entity post-processing. A diagnostic keeps raw and corrected text
 * and spans, alongside match flags, final confidence, decision and reject reason. A processed
 * candidate carries the corrected values plus its diagnostic. A result groups the accepted
 * candidates, the processed candidates and the diagnostics. Every property is init-only, with
 * empty defaults for strings, lists and the nested diagnostic.
 */
namespace ZenviRix.EntityRecognition.Core;

public sealed class EntityCandidateDiagnostic
{
    public string RawText { get; init; } = string.Empty;

    public string CorrectedText { get; init; } = string.Empty;

    public EntityCandidateType RawEntityType { get; init; }

    public EntityCandidateConfidence RawConfidence { get; init; }

    public int OriginalStart { get; init; }

    public int OriginalLength { get; init; }

    public int CorrectedStart { get; init; }

    public int CorrectedLength { get; init; }

    public EntityNamingType NamingType { get; init; }

    public bool DictionaryMatched { get; init; }

    public bool AdministrativeMatched { get; init; }

    public bool GenericMatched { get; init; }

    public bool JobTitleMatched { get; init; }

    public bool CommonNounMatched { get; init; }

    public EntityFinalConfidence FinalConfidence { get; init; }

    public EntityDecision Decision { get; init; }

    public string RejectReason { get; init; } = string.Empty;
}

public sealed class ProcessedEntityCandidate
{
    public string CandidateId { get; init; } = string.Empty;

    public EntityCandidateType Type { get; init; }

    public string SourcePart { get; init; } = string.Empty;

    public string NodeId { get; init; } = string.Empty;

    public string CorrectedText { get; init; } = string.Empty;

    public int CorrectedStart { get; init; }

    public int CorrectedLength { get; init; }

    public EntityFinalConfidence FinalConfidence { get; init; }

    public EntityDecision Decision { get; init; }

    /// <summary>
    /// Defaults to a new empty diagnostic, so it is non-null unless explicitly set to null.
    /// </summary>
    public EntityCandidateDiagnostic Diagnostic { get; init; } = new();
}

public sealed class EntityPostProcessResult
{
    /// <summary>
    /// All three lists default to empty collections rather than null.
    /// </summary>
    public IReadOnlyList<ProcessedEntityCandidate> Accepted { get; init; } = [];

    public IReadOnlyList<ProcessedEntityCandidate> Processed { get; init; } = [];

    public IReadOnlyList<EntityCandidateDiagnostic> Diagnostics { get; init; } = [];
}
