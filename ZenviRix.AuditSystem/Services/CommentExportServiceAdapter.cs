/*
 * Clears the audit result's earlier comment-export bookkeeping, runs the Word comment generator on
 * a thread-pool task, then writes the generator's per-issue mappings and counts back onto the same
 * audit result. The request is changed in place, so callers read the outcome from
 * request.AuditResult once the task completes.
 */
using ZenviRix.AuditSystem.Models;
using ZenviRix.AuditSystem.Word;

namespace ZenviRix.AuditSystem.Services;

public sealed class CommentExportServiceAdapter : ICommentExportService
{
    public Task ExportAsync(ExportRequest request, string outputFilePath, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            // Reset before generating, so that if generation throws, the result holds no mappings,
            // no statistics and no issue marked as exported instead of values from an earlier
            // export.
            request.AuditResult.IssueExportMappings.Clear();
            request.AuditResult.LastCommentExportStatistics = null;
            foreach (AuditIssue issue in request.AuditResult.Issues)
            {
                issue.WasCommentExported = false;
            }

            WordCommentExportResult exportResult = WordCommentExportService.Generate(
                request.SourceFilePath,
                request.AuditResult.Issues,
                outputFilePath,
                new WordCommentExportOptions
                {
                    Author = request.CommentAuthor,
                    UseDetailedMode = request.UseDetailedComments,
                    MergeSameLocationIssues = request.MergeSameLocationIssues
                },
                cancellationToken);
            // Copied into a new list so the audit result does not hold the generator's own
            // collection.
            request.AuditResult.IssueExportMappings = new List<IssueExportMapping>(exportResult.Mappings);
            request.AuditResult.LastCommentExportStatistics = new CommentExportStatistics
            {
                TotalIssueCount = exportResult.TotalIssueCount,
                CommentBubbleCount = exportResult.AddedCommentCount,
                CommentedIssueCount = exportResult.CommentedIssueCount,
                MergedIssueCount = exportResult.MergedIssueCount,
                UnlocatedAppendixCount = exportResult.UnlocatedAppendixCount,
                SkippedByRuleCount = exportResult.SkippedByRuleCount,
                FailedIssueCount = exportResult.FailedIssueCount,
                SanitizedCharacterCount = exportResult.SanitizedCharacterCount
            };
        }, cancellationToken);
    }
}
