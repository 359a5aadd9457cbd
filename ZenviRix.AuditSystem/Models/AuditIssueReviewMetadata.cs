/*
 * Chinese labels for review outcomes and for the pending review status, matched as exact strings.
 */
namespace ZenviRix.AuditSystem.Models;

public static class AuditIssueReviewResults
{
    public const string Confirmed = "确认问题";
    public const string FalsePositive = "误报";
    public const string Ignored = "忽略";
}

public static class AuditIssueReviewStatuses
{
    public const string Pending = "待复核";
}
