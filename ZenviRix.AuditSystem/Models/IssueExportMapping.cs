/*
 * Records how each issue ended up in an export, and totals those outcomes for one export run.
 */
namespace ZenviRix.AuditSystem.Models;

/// <summary>问题编号到 Word 批注、合并批注与下方主题化说明的映射。</summary>
public sealed class IssueExportMapping
{
    public string IssueId { get; set; } = string.Empty;
    public string RuleId { get; set; } = string.Empty;
    public string IssueCode { get; set; } = string.Empty;
    public string SourcePart { get; set; } = string.Empty;
    public string NodeId { get; set; } = string.Empty;
    /// <summary>
    /// -1 marks that no character offset was recorded.
    /// </summary>
    public int CharacterStart { get; set; } = -1;
    public int CharacterLength { get; set; }
    /// <summary>
    /// Defaults to Failed, so a mapping whose disposition is never set counts as failed.
    /// </summary>
    public IssueExportDisposition ExportDisposition { get; set; } = IssueExportDisposition.Failed;
    public string CommentId { get; set; } = string.Empty;
    public string MergedCommentId { get; set; } = string.Empty;
    public string AppendixEntryId { get; set; } = string.Empty;
    public string FailureReason { get; set; } = string.Empty;
}

/// <summary>一次导出的批注统计，用于验证每个问题是否按唯一策略闭环。</summary>
public sealed class CommentExportStatistics
{
    public int TotalIssueCount { get; set; }
    /// <summary>
    /// CommentBubbleCount and SanitizedCharacterCount are not part of AccountedIssueCount.
    /// </summary>
    public int CommentBubbleCount { get; set; }
    public int CommentedIssueCount { get; set; }
    public int MergedIssueCount { get; set; }
    public int UnlocatedAppendixCount { get; set; }
    public int SkippedByRuleCount { get; set; }
    public int FailedIssueCount { get; set; }
    public int SanitizedCharacterCount { get; set; }
    /// <summary>
    /// For example, total 10 with 6 commented, 2 merged, 1 in the appendix and 1 skipped gives 10
    /// accounted, so the export is complete. With 5 commented and 1 failed it still sums to 10, but
    /// the export is not complete.
    /// </summary>
    public int AccountedIssueCount =>
        CommentedIssueCount + MergedIssueCount + UnlocatedAppendixCount + SkippedByRuleCount + FailedIssueCount;
    public bool IsComplete => FailedIssueCount == 0 && AccountedIssueCount == TotalIssueCount;
}
