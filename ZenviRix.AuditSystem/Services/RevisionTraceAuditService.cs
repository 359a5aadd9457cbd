/*
 * Finds tracked-change elements and existing Word comments in a document and turns each into one
 * or more detected entities for an audit. Detect walks the body, header, footer, footnote and
 * endnote roots from BuildRoots, pulls text and author from each revision element, maps it to an
 * indexed paragraph through the shared DocumentAuditIndex, and builds entities through
 * CreateRevisionEntity and CreateAuthorEntity. Comments are tied to paragraphs by their
 * CommentRangeStart anchors. When no paragraph is found, DocumentLocator builds a package-level
 * locator in place of a paragraph one.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ZenviRix.AuditSystem.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenviRix.AuditSystem.Services;

public static class RevisionTraceAuditService {
    /// <summary>
    /// Matched against element local names without regard to case, so both insert/delete/move
    /// wrappers and property-change records count as revision traces.
    /// </summary>
    private static readonly HashSet<string> RevisionElementNames = new(StringComparer.OrdinalIgnoreCase) {
        "ins", "del", "moveFrom", "moveTo",
        "pPrChange", "rPrChange", "tblPrChange", "tcPrChange"
    };

    public static IReadOnlyList<DetectedEntity> Detect(
        WordprocessingDocument document,
        DocumentAuditIndex index,
        EntityRuleSettings settings) {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(index);
        ArgumentNullException.ThrowIfNull(settings);
        // Returns an empty list unless detection is on and at least one of the two checks is
        // enabled.
        if (!settings.EnableEntityDetection ||
            (!settings.CheckRevisionTraces && !settings.CheckExistingComments)) return Array.Empty<DetectedEntity>();
        List<DetectedEntity> results = [];
        if (settings.CheckRevisionTraces) {
            foreach (OpenXmlElement root in BuildRoots(document.MainDocumentPart))
            foreach (OpenXmlElement revision in root.Descendants().Where(item => RevisionElementNames.Contains(item.LocalName))) {
                string revisionType = revision.LocalName;
                string text = GetRevisionText(revision);
                // Attributes are structs, so when no author attribute exists FirstOrDefault yields
                // a default whose Value is null, which the fallback turns into an empty string.
                string author = revision.GetAttributes().FirstOrDefault(attribute =>
                    attribute.LocalName.Equals("author", StringComparison.OrdinalIgnoreCase)).Value ?? string.Empty;
                DocumentIndexNode? node = index.FindParagraph(revision);
                // Only the first ordinal occurrence is used: for paragraph text "a b a" and
                // revision text "a", start is 0; an empty text or unindexed paragraph gives -1.
                int start = node == null || text.Length == 0 ? -1 : node.OriginalText.IndexOf(text, StringComparison.Ordinal);
                // Deletions and move sources get the deleted-content rule; every other revision
                // type, including property changes, gets the general trace rule.
                string ruleId = revisionType.Equals("del", StringComparison.OrdinalIgnoreCase) ||
                    revisionType.Equals("moveFrom", StringComparison.OrdinalIgnoreCase) ? "IDENTITY_DELETED_CONTENT" : "IDENTITY_REVISION_TRACE";
                results.Add(CreateRevisionEntity(index, node, revision, text, revisionType, ruleId, start));
                // One author entity is added per revision, so an author with five revisions yields
                // five author entities; the system author is left out.
                if (!string.IsNullOrWhiteSpace(author) && !IsSystemAuthor(author))
                    results.Add(CreateAuthorEntity(index, node, author, EntityCategory.RevisionAuthor, "IDENTITY_REVISION_AUTHOR", "RevisionAuthor"));
            }
        }
        if (settings.CheckExistingComments)
            foreach (Comment comment in document.MainDocumentPart?.WordprocessingCommentsPart?.Comments?.Elements<Comment>() ?? Enumerable.Empty<Comment>()) {
                string author = comment.Author?.Value ?? string.Empty;
                // Comments written by the system author are skipped entirely, with neither a
                // comment entity nor an author entity.
                if (IsSystemAuthor(author)) continue;
                string id = comment.Id?.Value ?? string.Empty;
                // A comment with no matching range start leaves anchor null, which sends the
                // entity to the package-level locator and the "COMMENTS|id" node id.
                OpenXmlElement? anchor = FindCommentAnchor(document.MainDocumentPart, id);
                DocumentIndexNode? node = index.FindParagraph(anchor);
                string text = string.Concat(comment.Descendants<Text>().Select(item => item.Text));
                results.Add(new DetectedEntity {
                    Category = EntityCategory.OtherIdentityMarker,
                    OriginalText = text,
                    NormalizedText = text,
                    CharacterStart = -1,
                    CharacterLength = 0,
                    SourcePart = node?.SourcePart ?? "CommentsPart",
                    NodeId = node?.NodeId ?? "COMMENTS|" + id,
                    Locator = node == null ? DocumentLocator("CommentsPart", "IDENTITY_EXISTING_COMMENT", id)
                        : index.CreateLocator(node, -1, 0, "IDENTITY_EXISTING_COMMENT", "IDENTITY_EXISTING_COMMENT_DETECTED", LocationConfidence.High),
                    Confidence = EntityConfidence.High,
                    DetectionSource = "ExistingWordComment",
                    MatchedRuleId = "IDENTITY_EXISTING_COMMENT",
                    ContextText = text,
                    DisplayText = "原文批注",
                    TargetType = node == null ? "Document" : EntityDetectionService.GetTargetType(node)
                });
                if (!string.IsNullOrWhiteSpace(author))
                    results.Add(CreateAuthorEntity(index, node, author, EntityCategory.CommentAuthor, "IDENTITY_EXISTING_COMMENT", "CommentAuthor"));
            }
        return results;
    }

    private static DetectedEntity CreateRevisionEntity(DocumentAuditIndex index, DocumentIndexNode? node, OpenXmlElement revision, string text,
        string type, string ruleId, int start) {
        // Length stays zero when the text could not be placed, so the locator never claims a range
        // at -1.
        int length = start >= 0 ? text.Length : 0;
        bool deleted = ruleId == "IDENTITY_DELETED_CONTENT";
        return new DetectedEntity {
            Category = EntityCategory.OtherIdentityMarker,
            OriginalText = text,
            NormalizedText = text,
            CharacterStart = start,
            CharacterLength = length,
            SourcePart = node?.SourcePart ?? "Revision",
            NodeId = node?.NodeId ?? "REVISION|" + revision.GetHashCode(),
            Locator = node == null ? DocumentLocator("Revision", ruleId, type) : index.CreateLocator(node, start, length, ruleId,
                ruleId + "_DETECTED", start >= 0 ? LocationConfidence.Exact : LocationConfidence.Medium),
            Confidence = EntityConfidence.High,
            DetectionSource = "WordRevisionTrace:" + type,
            MatchedRuleId = ruleId,
            ContextText = node?.OriginalText ?? string.Empty,
            DisplayText = deleted ? (text.Length == 0 ? "删除内容" : "删除内容（" + MakeSummary(text) + "）") : "修订痕迹（" + type + "）",
            TargetType = node == null ? "Document" : EntityDetectionService.GetTargetType(node)
        };
    }

    /// <summary>
    /// Builds a whole-paragraph author entity (start -1, length 0); without a node, the uppercased
    /// source plus "|DOCUMENT" forms the node id and the author's hash code becomes the locator
    /// suffix.
    /// </summary>
    private static DetectedEntity CreateAuthorEntity(DocumentAuditIndex index, DocumentIndexNode? node, string author,
        EntityCategory category, string ruleId, string source) => new() {
            Category = category,
            OriginalText = author,
            NormalizedText = author,
            CharacterStart = -1,
            CharacterLength = 0,
            SourcePart = node?.SourcePart ?? source,
            NodeId = node?.NodeId ?? source.ToUpperInvariant() + "|DOCUMENT",
            Locator = node == null ? DocumentLocator(source, ruleId, author.GetHashCode().ToString())
                : index.CreateLocator(node, -1, 0, ruleId, ruleId + "_DETECTED", LocationConfidence.High),
            Confidence = EntityConfidence.High,
            DetectionSource = source,
            MatchedRuleId = ruleId,
            ContextText = author,
            DisplayText = author,
            TargetType = node == null ? "Document" : EntityDetectionService.GetTargetType(node)
        };

    /// <summary>
    /// Yields the body, then each header, each footer, footnotes and endnotes, skipping any that
    /// are missing; a null main part yields nothing.
    /// </summary>
    private static IEnumerable<OpenXmlElement> BuildRoots(MainDocumentPart? mainPart) {
        if (mainPart?.Document != null) yield return mainPart.Document;
        foreach (HeaderPart part in mainPart?.HeaderParts ?? Enumerable.Empty<HeaderPart>())
            if (part.Header != null) yield return part.Header;
        foreach (FooterPart part in mainPart?.FooterParts ?? Enumerable.Empty<FooterPart>())
            if (part.Footer != null) yield return part.Footer;
        if (mainPart?.FootnotesPart?.Footnotes != null) yield return mainPart.FootnotesPart.Footnotes;
        if (mainPart?.EndnotesPart?.Endnotes != null) yield return mainPart.EndnotesPart.Endnotes;
    }

    /// <summary>
    /// Searches roots in BuildRoots order and returns the first range start whose id matches
    /// exactly, or null.
    /// </summary>
    private static OpenXmlElement? FindCommentAnchor(MainDocumentPart? mainPart, string id) => BuildRoots(mainPart)
        .SelectMany(root => root.Descendants<CommentRangeStart>())
        .FirstOrDefault(item => string.Equals(item.Id?.Value, id, StringComparison.Ordinal));

    /// <summary>
    /// Joins all ordinary text first and all deleted text after, not interleaved in document order,
    /// then trims the result.
    /// </summary>
    private static string GetRevisionText(OpenXmlElement revision) {
        string ordinal = string.Concat(revision.Descendants<Text>().Select(item => item.Text));
        string deleted = string.Concat(revision.Descendants<DeletedText>().Select(item => item.Text));
        return (ordinal + deleted).Trim();
    }
    /// <summary>
    /// Trims before comparing, so surrounding spaces around the system name still match.
    /// </summary>
    private static bool IsSystemAuthor(string value) => value.Trim().Equals("标客审核", StringComparison.OrdinalIgnoreCase);
    private static string MakeSummary(string value) {
        // Line breaks become spaces so the summary stays on one display line.
        string clean = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // A 20-character text becomes its first 16 characters followed by an ellipsis; 16 or fewer
        // are kept whole.
        return clean.Length <= 16 ? clean : clean[..16] + "…";
    }
    /// <summary>
    /// For source "Revision" and suffix "del" the node id is "PACKAGE|REVISION|del"; the locator is
    /// marked Exact at document level but carries a fixed reason saying there is no visible
    /// character range.
    /// </summary>
    private static DocumentLocator DocumentLocator(string source, string ruleId, string suffix) => new() {
        NodeId = "PACKAGE|" + source.ToUpperInvariant() + "|" + suffix,
        SourcePart = source,
        ElementType = "Document",
        StructuralPath = "/document/" + source,
        RuleId = ruleId,
        IssueCode = ruleId + "_DETECTED",
        Confidence = LocationConfidence.Exact,
        FailureReason = "该痕迹没有可见正文字符范围。"
    };
}
