/*
 * Describes one audit finding as a mutable object, and a System.Text.Json ordering attribute
 * places Locator first when it is serialized. Position data is not stored on the issue itself.
 * This covers node, source part, character range, anchor hash, prefix and suffix text, confidence
 * and failure reason, all of which forward to a DocumentLocator created on first write. Reading
 * those properties never allocates and returns neutral defaults, while writing any of them creates
 * the locator. CorrectRequirement, CurrentCondition and Description are aliases over Expected,
 * Actual and Message, so either name reads and writes the same storage.
 */
using System.Text.Json.Serialization;

namespace ZenviRix.AuditSystem.Models;

public sealed class AuditIssue
{
    /// <summary>
    /// Backing store for every forwarded position property; it stays null until a setter calls
    /// EnsureLocator, so an issue given no position data keeps a null Locator.
    /// </summary>
    private DocumentLocator? _locator;

    /// <summary>
    /// Each new instance gets a fresh 32-character hex id, since format N drops the hyphens.
    /// </summary>
    public string IssueId { get; set; } = Guid.NewGuid().ToString("N");
    public string RuleId { get; set; } = string.Empty;
    public string IssueCode { get; set; } = string.Empty;
    public string OriginalCharacter { get; set; } = string.Empty;
    public string UnicodeCodePoint { get; set; } = string.Empty;
    public string CharacterCategory { get; set; } = string.Empty;
    public string DetectedEntityType { get; set; } = string.Empty;
    public string ReviewStatus { get; set; } = "待复核";
    public string ReviewResult { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public string DetectionSource { get; set; } = string.Empty;
    public EntityConfidence? DetectionConfidence { get; set; }
    public EntityConfidence? OcrConfidence { get; set; }
    public int? ImageIndex { get; set; }
    public string EntityText { get; set; } = string.Empty;
    public string Person { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;

    /// <summary>
    /// The negative order makes the serializer write Locator ahead of the other properties.
    /// </summary>
    [JsonPropertyOrder(-100)]
    public DocumentLocator? Locator
    {
        get => _locator;
        set => _locator = value;
    }

    /// <summary>
    /// The getter falls back to empty when no locator exists; the setter creates the locator and
    /// stores null as empty, and the other string forwarders below follow the same pattern.
    /// </summary>
    public string NodeId
    {
        get => _locator?.NodeId ?? string.Empty;
        set => EnsureLocator().NodeId = value ?? string.Empty;
    }

    public string SourcePart
    {
        get => _locator?.SourcePart ?? string.Empty;
        set => EnsureLocator().SourcePart = value ?? string.Empty;
    }
    public string SourceType { get; set; } = string.Empty;
    public AuditIssueSeverity Severity { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Expected { get; set; } = string.Empty;
    public string Actual { get; set; } = string.Empty;
    public string SourceText { get; set; } = string.Empty;
    public string TargetType { get; set; } = string.Empty;
    public string AnchorText { get; set; } = string.Empty;
    public string HighlightText { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to -1, the same value CharacterStart reports when no locator exists;
    /// HighlightLength defaults to 0.
    /// </summary>
    public int HighlightStart { get; set; } = -1;
    public int HighlightLength { get; set; }
    public string LocationKey { get; set; } = string.Empty;
    public int DuplicateCount { get; set; } = 1;
    /// <summary>
    /// Reads -1, and CharacterLength reads 0, when there is no locator; setting either one creates
    /// the locator.
    /// </summary>
    public int CharacterStart
    {
        get => _locator?.CharacterStart ?? -1;
        set => EnsureLocator().CharacterStart = value;
    }

    public int CharacterLength
    {
        get => _locator?.CharacterLength ?? 0;
        set => EnsureLocator().CharacterLength = value;
    }

    public string AnchorTextHash
    {
        get => _locator?.AnchorTextHash ?? string.Empty;
        set => EnsureLocator().AnchorTextHash = value ?? string.Empty;
    }

    public string PrefixText
    {
        get => _locator?.PrefixText ?? string.Empty;
        set => EnsureLocator().PrefixText = value ?? string.Empty;
    }

    public string SuffixText
    {
        get => _locator?.SuffixText ?? string.Empty;
        set => EnsureLocator().SuffixText = value ?? string.Empty;
    }

    /// <summary>
    /// Reports NotLocated when no locator exists.
    /// </summary>
    public LocationConfidence Confidence
    {
        get => _locator?.Confidence ?? LocationConfidence.NotLocated;
        set => EnsureLocator().Confidence = value;
    }

    /// <summary>
    /// The setter only moves Confidence across the High boundary: true raises anything below High
    /// to High, false lowers High or above to Medium, and a value already on the requested side is
    /// kept. For example, setting true on Medium yields High, and setting false on Low stays Low.
    /// Setting either value creates a locator if none existed.
    /// </summary>
    public bool IsPreciselyLocated
    {
        get => _locator?.IsPreciselyLocated ?? false;
        set
        {
            var locator = EnsureLocator();
            if (value && locator.Confidence < LocationConfidence.High)
            {
                locator.Confidence = LocationConfidence.High;
            }
            else if (!value && locator.Confidence >= LocationConfidence.High)
            {
                locator.Confidence = LocationConfidence.Medium;
            }
        }
    }

    public string LocationFailureReason
    {
        get => _locator?.FailureReason ?? string.Empty;
        set => EnsureLocator().FailureReason = value ?? string.Empty;
    }

    public int? PageNumber { get; set; }
    /// <summary>
    /// Alias of Expected; null is stored as empty, and the next two aliases over Actual and Message
    /// behave the same way.
    /// </summary>
    public string CorrectRequirement { get => Expected; set => Expected = value ?? string.Empty; }
    public string CurrentCondition { get => Actual; set => Actual = value ?? string.Empty; }
    public string Description { get => Message; set => Message = value ?? string.Empty; }
    public int TargetIndex { get; set; }
    public int TargetSubIndex { get; set; }
    public int Sequence { get; set; }
    public int TableIndex { get; set; }
    public int RowIndex { get; set; }
    public int CellIndex { get; set; }
    public int ParagraphIndex { get; set; }
    public bool WasCommentExported { get; set; }

    /// <summary>
    /// Creates the locator on the first write and returns the same instance on every later call.
    /// </summary>
    private DocumentLocator EnsureLocator() => _locator ??= new DocumentLocator();
}
