/*
 * Defines the export models. ExportRequest states what to export and where, and is built around a
 * required AuditRunResult. ExportResult collects ExportFileResult entries and derives overall
 * success, counts and joined error text from them. ExportProgressInfo carries progress figures.
 * EntityTextSegment, a text piece with source, location and optional page and table coordinates,
 * also lives here.
 */
using System.Text.Json.Serialization;

namespace ZenviRix.AuditSystem.Models;

public sealed class EntityTextSegment
{
    public string Text { get; init; } = string.Empty;

    public EntityTextSourceType SourceType { get; init; }

    public DocumentLocator DocumentLocation { get; init; } = new();

    /// <summary>
    /// High by default, unlike EnterpriseCandidate, which defaults to Medium.
    /// </summary>
    public EntityConfidence Confidence { get; init; } = EntityConfidence.High;

    public int? PageIndex { get; init; }

    public int? TableIndex { get; init; }

    public int? RowIndex { get; init; }

    public int? ColumnIndex { get; init; }
}

public sealed class ExportFileResult
{
    public ExportFileKind Kind { get; init; }

    public string DisplayName { get; init; } = string.Empty;

    public string FileName { get; set; } = string.Empty;

    /// <summary>
    /// Left out of JSON, so a serialised result keeps FileName but not the local full path.
    /// </summary>
    [JsonIgnore]
    public string FullPath { get; set; } = string.Empty;

    public bool Succeeded { get; set; }

    public bool WasCancelled { get; set; }

    public string ErrorMessage { get; set; } = string.Empty;

    public string ErrorDetails { get; set; } = string.Empty;

    public int ExportedIssueCount { get; set; }

    public int UnlocatedIssueCount { get; set; }

    public int CommentBubbleCount { get; set; }

    public int MergedIssueCount { get; set; }

    public int UnlocatedAppendixCount { get; set; }

    public int FailedIssueCount { get; set; }

    public int SanitizedCharacterCount { get; set; }

    /// <summary>
    /// Starts true, so a file counts as complete unless this is set false.
    /// </summary>
    public bool IsComplete { get; set; } = true;

    public DateTimeOffset CompletedAt { get; set; }
}

public sealed class ExportProgressInfo
{
    public int TotalFiles { get; init; }

    public int CompletedFiles { get; init; }

    public int Percentage { get; init; }

    public ExportFileKind? CurrentFileKind { get; init; }

    public string CurrentOperation { get; init; } = string.Empty;
}

public sealed class ExportRequest
{
    public required AuditRunResult AuditResult { get; init; }

    /// <summary>
    /// Reads through to AuditResult, which the required modifier forces every object initializer to
    /// set.
    /// </summary>
    public string SourceFilePath => AuditResult.SourceFilePath;

    public bool UseSourceDirectory { get; init; } = true;

    public string OutputDirectory { get; init; } = string.Empty;

    public bool CreateCommentDocument { get; init; } = true;

    public bool CreateWordSummary { get; init; } = true;

    public bool CreateExcelSummary { get; init; }

    public bool CreateHtmlSummary { get; init; }

    public string CommentFileName { get; init; } = string.Empty;

    public string WordSummaryFileName { get; init; } = string.Empty;

    public string ExcelSummaryFileName { get; init; } = string.Empty;

    public string HtmlSummaryFileName { get; init; } = string.Empty;

    public string ProjectName { get; init; } = string.Empty;

    public string RuleProfileName { get; init; } = string.Empty;

    public bool EntityQueryEnabled { get; init; } = true;

    public string CommentAuthor { get; init; } = "标客审核";

    public bool UseDetailedComments { get; init; }

    public bool MergeSameLocationIssues { get; init; } = true;

    public bool OverwriteExistingFiles { get; init; }

    public DateTimeOffset RequestedAt { get; init; } = DateTimeOffset.Now;

    /// <summary>
    /// Counts the enabled outputs. With the defaults only the comment document and Word summary are
    /// on, giving 2, and turning on Excel makes it 3.
    /// </summary>
    public int SelectedOutputCount =>
        (CreateCommentDocument ? 1 : 0) +
        (CreateWordSummary ? 1 : 0) +
        (CreateExcelSummary ? 1 : 0) +
        (CreateHtmlSummary ? 1 : 0);
}

public sealed class ExportResult
{
    /// <summary>
    /// A new GUID in N format, 32 hex digits without hyphens, for each result.
    /// </summary>
    public string ExportRunId { get; init; } = Guid.NewGuid().ToString("N");

    public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.Now;

    public DateTimeOffset CompletedAt { get; set; }

    public List<ExportFileResult> Files { get; } = new();

    public bool WasCancelled { get; set; }

    /// <summary>
    /// False when cancelled, when Files is empty, or when any file failed; for example, three files
    /// with one failure give false.
    /// </summary>
    public bool Succeeded => !WasCancelled && Files.Count > 0 && Files.All(file => file.Succeeded);

    public int SuccessCount => Files.Count(file => file.Succeeded);

    /// <summary>
    /// A failed file marked cancelled is left out here, so SuccessCount plus FailureCount can be
    /// less than Files.Count.
    /// </summary>
    public int FailureCount => Files.Count(file => !file.Succeeded && !file.WasCancelled);

    /// <summary>
    /// Joins each non-blank ErrorDetails, prefixed by its DisplayName and separated by a blank
    /// line; gives an empty string when no file has details.
    /// </summary>
    public string ErrorDetails =>
        string.Join(
            Environment.NewLine + Environment.NewLine,
            Files.Where(file => !string.IsNullOrWhiteSpace(file.ErrorDetails))
                .Select(file => $"{file.DisplayName}：{file.ErrorDetails}"));

    /// <summary>
    /// Returns the first file of the given kind, or null when none has been added.
    /// </summary>
    public ExportFileResult? Find(ExportFileKind kind) => Files.FirstOrDefault(file => file.Kind == kind);
}
