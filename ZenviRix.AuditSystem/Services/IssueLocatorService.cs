using ZenviRix.AuditSystem.Audit;
using ZenviRix.AuditSystem.Models;
using ZenviRix.AuditSystem.Word;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// Ties audit issues to nodes of one document index. Producers attach issues to the element they
/// inspected; issues without a node are located afterwards from their target type and text.
/// </summary>
public sealed class IssueLocatorService
{
    private readonly DocumentAuditIndex _index;
    private readonly Body? _body;

    public IssueLocatorService(DocumentAuditIndex index)
    {
        ArgumentNullException.ThrowIfNull(index);
        _index = index;
        _body = index.ParagraphNodes
            .FirstOrDefault(node => node.SourcePart == "MainDocument")?.Element
            .Ancestors<Body>().FirstOrDefault();
    }

    /// <summary>
    /// A negative start takes the issue's own range (see ResolveRange), so an issue without one
    /// covers the whole element. An element the index does not hold leaves the issue NotLocated.
    /// </summary>
    public IssueLocationResult AttachToElement(
        AuditIssue issue,
        OpenXmlElement element,
        int characterStart = -1,
        int characterLength = 0)
    {
        ArgumentNullException.ThrowIfNull(issue);
        var node = _index.FindByElement(element);
        if (node is null)
        {
            MarkNotLocated(issue, "问题所在元素未编入文档索引。");
            return new IssueLocationResult { Locator = issue.Locator! };
        }

        if (characterStart < 0)
        {
            (characterStart, characterLength) = ResolveRange(issue, node);
        }

        // The rule identity is settled first, so an issue straight from an audit service already
        // carries its catalog rule id and the locator carries the same one.
        RuleDefinitionCatalog.AssignIdentity(issue);
        var locator = _index.CreateLocator(node, characterStart, characterLength, issue.RuleId, issue.IssueCode);
        Apply(issue, locator);
        return new IssueLocationResult { Node = node, Locator = locator };
    }

    /// <summary>
    /// Attaches every issue from firstNewIssueIndex on to the paragraph, each with its own
    /// character range.
    /// </summary>
    public void AttachNewIssues(AuditRunResult result, int firstNewIssueIndex, Paragraph paragraph)
    {
        ArgumentNullException.ThrowIfNull(result);
        for (var issueIndex = Math.Max(0, firstNewIssueIndex); issueIndex < result.Issues.Count; issueIndex++)
        {
            AttachToElement(result.Issues[issueIndex], paragraph);
        }
    }

    /// <summary>
    /// Whole-document and section findings get a node id of their own that no index node carries,
    /// so Locate never moves them onto body text. The id hashes the issue's content, so it is the
    /// same on every run and two findings at the same level, such as two blank pages, stay apart.
    /// </summary>
    public void AttachDocumentLevel(AuditIssue issue, string elementType, int index, string? sourcePart = null)
    {
        ArgumentNullException.ThrowIfNull(issue);
        var part = sourcePart ?? "MainDocument";
        var isSection = elementType == "Section";
        var identity = DocumentAuditIndexBuilder.ComputeHash(string.Join(
            "|", issue.Category, issue.Location, issue.Message, issue.Expected, issue.Actual))[..16];
        Apply(issue, new DocumentLocator
        {
            NodeId = $"{(part == "MainDocument" ? "MAIN" : part.ToUpperInvariant())}|{elementType.ToUpperInvariant()}|{index}|{identity}",
            SourcePart = part,
            ElementType = elementType,
            StructuralPath = isSection ? $"/document/section[{index}]" : "/document",
            RuleId = issue.RuleId,
            IssueCode = issue.IssueCode,
            Confidence = LocationConfidence.NotLocated,
            FailureReason = isSection ? "节级问题没有具体文字范围。" : "文档级问题没有具体文字范围。"
        });
        issue.TargetType = elementType;
        issue.TargetIndex = index + 1;
    }

    /// <summary>
    /// Issues that already carry a node id, document-level ones included, are left as they are.
    /// </summary>
    public void EnrichLegacyIssues(IEnumerable<AuditIssue> issues)
    {
        ArgumentNullException.ThrowIfNull(issues);
        foreach (var issue in issues)
        {
            if (string.IsNullOrWhiteSpace(issue.NodeId))
            {
                Locate(issue);
            }
        }
    }

    /// <summary>
    /// A node id the index knows wins. Without one the paragraph is searched from the issue's
    /// target type and text, and a hit is written back to the issue; a miss marks it NotLocated
    /// with a reason, so it goes to the manual review summary.
    /// </summary>
    public IssueLocationResult Locate(AuditIssue issue)
    {
        ArgumentNullException.ThrowIfNull(issue);
        var locator = issue.Locator;
        if (locator?.ElementType is "Document" or "Section")
        {
            return new IssueLocationResult { Locator = locator };
        }

        var node = locator is null ? null : _index.FindByNodeId(locator.NodeId);
        if (node is not null)
        {
            return new IssueLocationResult { Node = node, Locator = locator! };
        }

        var paragraph = _body?.Parent is Document { MainDocumentPart: { } mainPart }
            ? WordCommentExportService.FindTargetParagraph(mainPart, _body, [.. _body.Descendants<Paragraph>()], issue)
            : null;
        node = _index.FindParagraph(paragraph);
        if (node is null)
        {
            MarkNotLocated(issue, "未能在文档中找到问题对应的段落。");
            return new IssueLocationResult { Locator = issue.Locator! };
        }

        var (start, length) = ResolveRange(issue, node);
        // A paragraph found by position alone, without the issue's text in it, is not trusted
        // for a comment.
        var found = _index.CreateLocator(
            node,
            start,
            length,
            issue.RuleId,
            issue.IssueCode,
            ContainsIssueText(node, issue) ? LocationConfidence.High : LocationConfidence.Medium);
        Apply(issue, found);
        return new IssueLocationResult { Node = node, Locator = found };
    }

    /// <summary>
    /// The locator instance is stored, not copied. A located anchor replaces the issue's anchor
    /// text.
    /// </summary>
    public static void Apply(AuditIssue issue, DocumentLocator locator)
    {
        ArgumentNullException.ThrowIfNull(issue);
        ArgumentNullException.ThrowIfNull(locator);
        issue.Locator = locator;
        if (!string.IsNullOrEmpty(locator.AnchorText))
        {
            issue.AnchorText = locator.AnchorText;
        }
    }

    /// <summary>
    /// The producer's character range comes first, then its highlight range, then the highlight
    /// text where it occurs exactly once in the node; otherwise the whole node.
    /// </summary>
    private static (int Start, int Length) ResolveRange(AuditIssue issue, DocumentIndexNode node)
    {
        if (issue.CharacterStart >= 0)
        {
            return (issue.CharacterStart, issue.CharacterLength);
        }

        if (issue.HighlightStart >= 0)
        {
            return (issue.HighlightStart, issue.HighlightLength);
        }

        var start = string.IsNullOrEmpty(issue.HighlightText)
            ? -1
            : node.OriginalText.IndexOf(issue.HighlightText, StringComparison.Ordinal);
        return start >= 0 && start == node.OriginalText.LastIndexOf(issue.HighlightText, StringComparison.Ordinal)
            ? (start, issue.HighlightText.Length)
            : (-1, 0);
    }

    private static bool ContainsIssueText(DocumentIndexNode node, AuditIssue issue)
    {
        return new[] { issue.HighlightText, issue.SourceText }
            .Select(text => (text ?? string.Empty).Trim().TrimEnd('…'))
            .Any(text => text.Length > 0 && node.OriginalText.Contains(text, StringComparison.Ordinal));
    }

    private static void MarkNotLocated(AuditIssue issue, string reason)
    {
        issue.Confidence = LocationConfidence.NotLocated;
        issue.LocationFailureReason = reason;
    }
}
