/*
 * Holds the outcome of a rule-profile migration: whether it ran, the source and target schema
 * versions, the migrated JSON, the backup path and the applied mappings.
 */
namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// 规则配置迁移结果。
/// </summary>
public sealed class RuleProfileMigrationResult
{
    public bool WasMigrated { get; init; }

    public string SourceSchemaVersion { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to the migration service's current schema version.
    /// </summary>
    public string TargetSchemaVersion { get; init; } = RuleProfileMigrationService.CurrentSchemaVersion;

    public string MigratedJson { get; init; } = string.Empty;

    public string BackupFilePath { get; init; } = string.Empty;

    public IReadOnlyList<string> AppliedMappings { get; init; } = Array.Empty<string>();
}
