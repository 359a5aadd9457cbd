namespace ZenviRix.AuditSystem.Services;

using System.Collections.Generic;
using ZenviRix.AuditSystem.Models;

/// <summary>
/// Per-run results for blank paragraphs in table cells; Classifications holds one list of kinds per
/// cell, and ReportedPositions pairs each issue's cell index and paragraph index within the cell.
/// </summary>
internal sealed record TableCellBlankCoverageResult(
    IReadOnlyList<IReadOnlyList<BlankParagraphKind>> Classifications,
    IReadOnlyList<AuditIssue> Issues,
    IReadOnlyDictionary<string, string> NodeIdsByPosition,
    IReadOnlyList<(int CellIndex, int CellParagraphIndex)> ReportedPositions);

/// <summary>
/// Kinds and issue counts for restart, explicit-continue and implicit-continue merged cells, with
/// ordinary table blanks counted apart.
/// </summary>
internal sealed record VerticalMergeBlankCoverageResult(
    BlankParagraphKind RestartKind,
    BlankParagraphKind ExplicitContinueKind,
    BlankParagraphKind ImplicitContinueKind,
    int RestartIssueCount,
    int ExplicitContinueIssueCount,
    int ImplicitContinueIssueCount,
    int OrdinaryTableBlankIssueCount);

/// <summary>
/// The flags record whether comment export finished, covered the exact range and left the source
/// document unchanged.
/// </summary>
internal sealed record WhitespaceCoverageResult(
    IReadOnlyList<AuditIssue> Issues,
    bool CommentExportComplete,
    bool ExactCommentRange,
    bool SourceUnchanged,
    string CommentText);
