/*
 * Declares the result counters and the options used when audit issues are exported as comments
 * into a Word document.
 */
using System.Collections.Generic;
using System.IO.Compression;
using ZenviRix.AuditSystem.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZenviRix.AuditSystem.Word;

public sealed class WordCommentExportResult
{
    public string OutputFilePath { get; set; } = string.Empty;
    public int TotalIssueCount { get; set; }
    public int AnchoredIssueCount { get; set; }
    public int AddedCommentCount { get; set; }
    public int SkippedIssueCount { get; set; }
    public int CommentedIssueCount { get; set; }
    public int MergedIssueCount { get; set; }
    public int UnlocatedAppendixCount { get; set; }
    public int SkippedByRuleCount { get; set; }
    public int FailedIssueCount { get; set; }
    public int SanitizedCharacterCount { get; set; }
    /// <summary>
    /// This is true only when nothing failed and the commented, merged, unlocated-appendix and
    /// skipped-by-rule counts add up exactly to the total. For example, 7 + 2 + 1 + 0 with a total
    /// of 10 and no failures is complete. AnchoredIssueCount, AddedCommentCount and
    /// SkippedIssueCount do not enter this check.
    /// </summary>
    public bool IsComplete =>
        FailedIssueCount == 0 &&
        CommentedIssueCount + MergedIssueCount + UnlocatedAppendixCount + SkippedByRuleCount ==
        TotalIssueCount;
    public List<IssueExportMapping> Mappings { get; } = [];
    public List<string> Warnings { get; } = [];
    public string SourceHashBefore { get; set; } = string.Empty;
    public string SourceHashAfter { get; set; } = string.Empty;
}

public sealed class WordCommentExportOptions
{
    public string Author { get; init; } = "文档审核";
    public bool UseDetailedMode { get; init; }
    /// <summary>
    /// Merging issues at the same location is on unless it is turned off explicitly.
    /// </summary>
    public bool MergeSameLocationIssues { get; init; } = true;
}
