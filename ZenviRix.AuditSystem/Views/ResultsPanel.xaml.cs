/*
 * Turns each AuditIssue into a read-only row of display strings for the results panel. The
 * constructor copies identifiers and location flags, maps severity to a label, substitutes
 * placeholders for blank text, and takes the issue type from the rule catalog when the rule id is
 * known. It also joins the shown fields into one SearchText string for matching.
 * CategoryFilterItem pairs a category key with the text shown for it.
 */
using System.Windows;
using System.Windows.Controls;
using ZenviRix.AuditSystem.Models;
using ZenviRix.AuditSystem.Audit;
using ZenviRix.AuditSystem.Services;

namespace ZenviRix.AuditSystem.Views;

public sealed class IssueSummaryRow
{
    public IssueSummaryRow(AuditIssue issue)
    {
        SourceIssue = issue;
        Sequence = issue.Sequence;
        SeverityCode = issue.Severity.ToString();
        // Any severity outside the three named values gets the same fallback label that a blank
        // category gets below.
        SeverityText = issue.Severity switch
        {
            AuditIssueSeverity.Serious => "严重问题",
            AuditIssueSeverity.Format => "格式问题",
            AuditIssueSeverity.Tip => "提示问题",
            _ => "其他问题"
        };
        // Blank or whitespace-only categories are replaced, so every row has a non-empty category
        // to group or filter on.
        Category = string.IsNullOrWhiteSpace(issue.Category) ? "其他问题" : issue.Category;
        RuleId = issue.RuleId;
        IssueCode = issue.IssueCode;
        IsPreciselyLocated = issue.IsPreciselyLocated;
        IsPreciselyLocatedForOutput = ExportPresentation.IsPreciselyLocatedForOutput(issue);
        IsUnlocatedForOutput = ExportPresentation.IsUnlocatedForOutput(issue);
        WasCommentExported = issue.WasCommentExported;
        // When RuleId is not in the catalog, IssueType repeats Category.
        IssueType = RuleDefinitionCatalog.ById.TryGetValue(RuleId, out var rule)
            ? rule.ChineseName
            : Category;
        // A null page number shows as a dash, as do blank locations and messages.
        PageText = issue.PageNumber?.ToString() ?? "—";
        Location = string.IsNullOrWhiteSpace(issue.Location) ? "—" : issue.Location;
        // ParagraphLocation and ShortDescription copy the dash-substituted values, not the raw
        // issue text.
        ParagraphLocation = Location;
        Message = string.IsNullOrWhiteSpace(issue.Message) ? "—" : issue.Message;
        ShortDescription = Message;
        Expected = issue.Expected;
        Actual = issue.Actual;
        // string.Join treats null entries as empty strings, so a null Expected or Actual leaves
        // consecutive spaces in the search text rather than failing.
        SearchText = string.Join(" ", new[]
        {
            SeverityText, Category, IssueType, RuleId, IssueCode, Location, Message, Expected, Actual, issue.SourceText
        });
    }

    public AuditIssue SourceIssue { get; }

    public int Sequence { get; }

    public string SeverityCode { get; }

    public string SeverityText { get; }

    public string Category { get; }

    public string RuleId { get; }

    public string IssueCode { get; }


    public bool IsPreciselyLocated { get; }
    public bool IsPreciselyLocatedForOutput { get; }
    public bool IsUnlocatedForOutput { get; }
    public bool WasCommentExported { get; }

    public string IssueType { get; }

    public string PageText { get; }

    public string Location { get; }

    public string ParagraphLocation { get; }

    public string Message { get; }

    public string ShortDescription { get; }

    public string Expected { get; }

    public string Actual { get; }

    public string SearchText { get; }
}

public sealed class CategoryFilterItem
{
    public string Category { get; init; } = string.Empty;

    public string DisplayText { get; init; } = string.Empty;
}
