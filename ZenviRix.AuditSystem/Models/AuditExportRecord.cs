/*
 * Records the outcome of one export run: its id and time, one flag per generated output type, the
 * count of unlocated issues, the output file names, a directory identifier and a status string.
 */
using System.Text.Json.Serialization;

namespace ZenviRix.AuditSystem.Models;

public sealed class AuditExportRecord
{
    public string ExportRunId { get; set; } = string.Empty;

    public DateTimeOffset ExportedAt { get; set; }

    public bool GeneratedCommentDocument { get; set; }

    public bool GeneratedWordSummary { get; set; }

    public bool GeneratedExcelSummary { get; set; }

    public bool GeneratedHtmlSummary { get; set; }

    public int UnlocatedIssueCount { get; set; }

    public List<string> OutputFileNames { get; set; } = new();

    public string DirectoryIdentifier { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;
}
