/*
 * Holds the outcome of a character-detection self-check: a pass flag, passed and total counts,
 * detail lines, and the paths of the sample document and the report.
 */
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

public sealed class CharacterDetectionSelfCheckResult
{
    public bool Passed { get; init; }
    public int PassedCount { get; init; }
    public int TotalCount { get; init; }
    public IReadOnlyList<string> Details { get; init; } = Array.Empty<string>();
    public string SampleDocumentPath { get; init; } = string.Empty;
    public string ReportFilePath { get; init; } = string.Empty;
}
