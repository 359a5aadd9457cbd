/*
 * Data shapes for storing which rules are switched on: one entry per rule id, a document with a
 * schema version, and a load result carrying a warning message.
 */
namespace ZenviRix.AuditSystem.Models;

public sealed class RuleEnablementEntry
{
    public string RuleId { get; set; } = string.Empty;

    public bool Enabled { get; set; }

    /// <summary>
    /// Defaults to the local time at construction, with offset, whenever it is not set explicitly.
    /// </summary>
    public DateTimeOffset ModifiedAt { get; set; } = DateTimeOffset.Now;
}

public sealed class RuleEnablementDocument
{
    public string SchemaVersion { get; set; } = "1.0";

    public DateTimeOffset SavedAt { get; set; } = DateTimeOffset.Now;

    public List<RuleEnablementEntry> Rules { get; set; } = [];
}

public sealed class RuleEnablementLoadResult
{
    public string WarningMessage { get; init; } = string.Empty;
}
