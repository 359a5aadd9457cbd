/*
 * Turns audit results into display values for exports: severity and confidence labels, rule names
 * looked up in the rule catalog, dash placeholders, and counts of failed rules and unlocated
 * issues. The unlocated test also narrows which issues count as precisely located.
 */
using System;
using System.Linq;
using ZenviRix.AuditSystem.Audit;
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

internal static class ExportPresentation
{
    public static string SeverityText(AuditIssueSeverity severity) => severity switch
    {
        AuditIssueSeverity.Serious => "严重问题",
        AuditIssueSeverity.Format => "格式问题",
        AuditIssueSeverity.Tip => "提示问题",
        _ => "审核问题"
    };

    public static string ConfidenceText(LocationConfidence confidence) => confidence switch
    {
        LocationConfidence.Exact => "精确",
        LocationConfidence.High => "高",
        LocationConfidence.Medium => "中（已复核）",
        LocationConfidence.Low => "低",
        _ => "未定位"
    };

    public static string RuleName(string? ruleId)
    {
        // Null or blank ids and ids missing from RuleDefinitionCatalog.ById fall back to the same
        // unregistered label. The blank check also keeps null away from TryGetValue.
        return string.IsNullOrWhiteSpace(ruleId) ? "未登记规则" :
            RuleDefinitionCatalog.ById.TryGetValue(ruleId, out var definition) ? definition.ChineseName : "未登记规则";
    }

    /// <summary>
    /// Non-blank values come back trimmed, so "  A1 " gives "A1". Null, empty or whitespace gives a
    /// dash.
    /// </summary>
    public static string EmptyAsDash(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();

    public static int FailedRuleCount(AuditRunResult result)
    {
        // Only rules that were executed and did not succeed are counted. Rules that were never
        // executed are not failures.
        return result.RuleExecutions.FindAll(item => item.WasExecuted && !item.Succeeded).Count;
    }

    /// <summary>
    /// An issue counts as unlocated when its confidence is NotLocated, or when its target
    /// or locator element type is a whole "Document" or "Section", compared case-insensitively. A
    /// null Locator simply fails those two checks.
    /// </summary>
    public static bool IsUnlocatedForOutput(AuditIssue issue)
    {
        return issue.Confidence is LocationConfidence.NotLocated ||
               string.Equals(issue.TargetType, "Document", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(issue.TargetType, "Section", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(issue.Locator?.ElementType, "Document", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(issue.Locator?.ElementType, "Section", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An issue flagged as precisely located still drops out here when it targets a whole document
    /// or section.
    /// </summary>
    public static bool IsPreciselyLocatedForOutput(AuditIssue issue) => issue.IsPreciselyLocated && !IsUnlocatedForOutput(issue);

    public static int UnlocatedCount(AuditRunResult result) => result.Issues.Count(IsUnlocatedForOutput);
}
