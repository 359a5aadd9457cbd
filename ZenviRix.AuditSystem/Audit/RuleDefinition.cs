/*
 * Describes one audit rule: its ID and display text, where its setting sits in AuditRuleSet (path,
 * owning type and value type), the handler that runs it, and flags for how its results are
 * exported. Because of the defaults, a definition that sets only its required members already
 * counts as implemented and as supporting Word and Excel summaries.
 */
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Audit;

public sealed class RuleDefinition
{
    public required string RuleId { get; init; }
    public required string ChineseName { get; init; }
    public required string Description { get; init; }
    public required string Category { get; init; }
    public required string SettingsPropertyPath { get; init; }
    public required Type SettingsType { get; init; }
    public required Type ValueType { get; init; }
    public bool DefaultEnabled { get; init; }
    public AuditIssueSeverity DefaultSeverity { get; init; } = AuditIssueSeverity.Format;
    public required string AuditHandlerId { get; init; }
    /// <summary>
    /// Reads from a rule set whether this rule is switched on.
    /// </summary>
    public required Func<AuditRuleSet, bool> IsEnabled { get; init; }
    public Func<object, (bool Passed, string Message)>? ValidationDelegate { get; init; }
    public Func<object, object>? NormalizationDelegate { get; init; }
    public Func<object, string>? DisplayValueFormatter { get; init; }
    /// <summary>
    /// The validator reports an error when SupportsPreciseLocation is true and this list is empty.
    /// </summary>
    public IReadOnlyList<string> SupportedTargetTypes { get; init; } = Array.Empty<string>();
    public bool SupportsPageNumber { get; init; } = true;
    public bool SupportsCommentExport { get; init; } = true;
    public bool SupportsWordSummary { get; init; } = true;
    public bool SupportsExcelExport { get; init; } = true;
    public bool SupportsPreciseLocation { get; init; }
    public bool IsExperimental { get; init; }
    public bool IsSystemRule { get; init; }
    public bool IsImplemented { get; init; } = true;
    public bool ProducesIssues { get; init; } = true;
    public string VersionIntroduced { get; init; } = "0.13.0";
    /// <summary>
    /// Each ID listed here must exist in the catalog, or validation reports it.
    /// </summary>
    public IReadOnlyList<string> DependencyRuleIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> RelatedSettingsPropertyPaths { get; init; } = Array.Empty<string>();
}
