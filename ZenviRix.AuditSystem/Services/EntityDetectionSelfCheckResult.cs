/*
 * Result of an entity-detection self-check: overall pass flag, passed and total counts, detail
 * lines, plus sample and report paths.
 */
namespace ZenviRix.AuditSystem.Services;

public sealed class EntityDetectionSelfCheckResult
{
    public bool Passed { get; init; }
    public int PassedCount { get; init; }
    public int TotalCount { get; init; }
    public IReadOnlyList<string> Details { get; init; } = Array.Empty<string>();
    public string SampleDocumentPath { get; init; } = string.Empty;
    public string ReportFilePath { get; init; } = string.Empty;
}
