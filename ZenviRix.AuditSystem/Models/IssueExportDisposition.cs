/*
 * Five outcomes for how an issue ended up in an export; Commented is zero.
 */
namespace ZenviRix.AuditSystem.Models;

public enum IssueExportDisposition
{
    Commented,
    MergedIntoComment,
    AppendedAsUnlocated,
    SkippedByRule,
    Failed
}
