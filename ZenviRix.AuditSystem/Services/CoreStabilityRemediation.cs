/*
 * Wraps a list of document nodes in lookup structures and turns a node into a locator record for
 * reported findings. The constructor derives the paragraph and text subsets and two dictionaries
 * once, one keyed by node id and one by element object identity. Element lookups fall back to the
 * enclosing paragraph's node when the element itself was not indexed. CreateLocator clamps a
 * requested character range to the node's original text and lowers the confidence to High whenever
 * it had to adjust that range.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using ZenviRix.AuditSystem.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZenviRix.AuditSystem.Services
{
    /// <summary>
    /// Outcome of a pass/fail check, with PassedCount out of TotalCount and one detail line per
    /// item.
    /// </summary>
    public sealed record CoreStabilitySelfCheckResult(
        bool Passed,
        int PassedCount,
        int TotalCount,
        IReadOnlyList<string> Details);

    public sealed class DocumentAuditIndex
    {
        /// <summary>
        /// Case-insensitive, so ids differing only in letter case resolve to the same node.
        /// </summary>
        private readonly Dictionary<string, DocumentIndexNode> _nodesById;
        /// <summary>
        /// Keyed by object identity through the nested comparer, so only the same element instance
        /// matches, never a structurally equal copy.
        /// </summary>
        private readonly Dictionary<OpenXmlElement, DocumentIndexNode> _nodesByElement;

        internal DocumentAuditIndex(IReadOnlyList<DocumentIndexNode> nodes, TimeSpan buildDuration)
        {
            Nodes = nodes;
            BuildDuration = buildDuration;
            ParagraphNodes = nodes.Where(node => node.ElementType == "Paragraph").ToList();
            TextNodes = nodes.Where(node => node.ElementType is "Text" or "DrawingText" or "Tab" or "LineBreak").ToList();
            // Grouping before ToDictionary keeps duplicate ids from throwing, and the first node
            // in list order wins.
            _nodesById = nodes
                .GroupBy(node => node.NodeId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // Nodes without an element cannot be found by element, only by id.
            _nodesByElement = nodes
                .Where(node => node.Element != null)
                .GroupBy(node => node.Element!, OpenXmlElementReferenceComparer.Instance)
                .ToDictionary(group => group.Key, group => group.First(), OpenXmlElementReferenceComparer.Instance);
        }

        public IReadOnlyList<DocumentIndexNode> Nodes { get; }

        public IReadOnlyList<DocumentIndexNode> ParagraphNodes { get; }

        public IReadOnlyList<DocumentIndexNode> TextNodes { get; }

        public TimeSpan BuildDuration { get; }

        public int TableCount => Nodes.Count(node => node.ElementType == "Table");

        /// <summary>
        /// Paragraphs flagged IsInToc are left out, so table-of-contents entries are not counted as
        /// headings.
        /// </summary>
        public int HeadingCount => ParagraphNodes.Count(node => node.HeadingLevel > 0 && !node.IsInToc);

        public int BlankParagraphCount => ParagraphNodes.Count(node => node.IsBlankParagraph);

        public DocumentIndexNode? FindByNodeId(string nodeId)
        {
            // Blank or null ids return null before the lookup, which would otherwise throw on a
            // null key.
            return string.IsNullOrWhiteSpace(nodeId)
                ? null
                : _nodesById.TryGetValue(nodeId, out var node)
                    ? node
                    : null;
        }

        public DocumentIndexNode? FindByElement(OpenXmlElement? element)
        {
            if (element is null)
            {
                return null;
            }

            if (_nodesByElement.TryGetValue(element, out var found))
            {
                return found;
            }

            // An unindexed Run or Text inside a paragraph resolves to that paragraph's node.
            // Anything with no paragraph ancestor yields null.
            var paragraph = element as Paragraph ?? element.Ancestors<Paragraph>().FirstOrDefault();
            return paragraph is not null && _nodesByElement.TryGetValue(paragraph, out var paragraphNode)
                ? paragraphNode
                : null;
        }

        public DocumentIndexNode? FindParagraph(OpenXmlElement? element)
        {
            var node = FindByElement(element);
            // FindByElement can return a text-level node, and only a paragraph-level result is
            // accepted here.
            if (node?.ElementType == "Paragraph")
            {
                return node;
            }

            if (element is Paragraph paragraph && _nodesByElement.TryGetValue(paragraph, out var paragraphNode))
            {
                return paragraphNode;
            }

            // When a text-level node was found, the method climbs to the ancestor paragraph and
            // looks that element up instead.
            var fallbackParagraph = element?.Ancestors<Paragraph>().FirstOrDefault();
            return fallbackParagraph is not null && _nodesByElement.TryGetValue(fallbackParagraph, out var fallbackNode)
                ? fallbackNode
                : null;
        }

        public IEnumerable<DocumentIndexNode> ParagraphsInPart(string sourcePart)
        {
            // Keeps paragraph order, and part names match regardless of case.
            return ParagraphNodes.Where(node => string.Equals(node.SourcePart, sourcePart, StringComparison.OrdinalIgnoreCase));
        }

        public DocumentLocator CreateLocator(
            DocumentIndexNode node,
            int characterStart = -1,
            int characterLength = 0,
            string? ruleId = null,
            string? issueCode = null,
            LocationConfidence confidence = LocationConfidence.Exact)
        {
            ArgumentNullException.ThrowIfNull(node);

            // A negative start means there is no range. In that case the length is only floored at
            // zero and the anchor stays node.AnchorText. For text of length 10: start 12 becomes
            // start -1 and length 0, while start 8 with length 5 is trimmed to length 2. Both
            // adjustments set confidence to High.
            var safeStart = characterStart;
            var safeLength = Math.Max(0, characterLength);
            if (safeStart >= 0 && safeStart > node.OriginalText.Length)
            {
                safeStart = -1;
                safeLength = 0;
                confidence = LocationConfidence.High;
            }
            else if (safeStart >= 0 && safeStart + safeLength > node.OriginalText.Length)
            {
                safeLength = Math.Max(0, node.OriginalText.Length - safeStart);
                confidence = LocationConfidence.High;
            }

            var anchorText = node.AnchorText;
            // The substring is taken only for a valid, non-empty range. Otherwise the node's own
            // anchor text is kept.
            if (safeStart >= 0 && safeLength > 0 && safeStart + safeLength <= node.OriginalText.Length)
            {
                anchorText = node.OriginalText.Substring(safeStart, safeLength);
            }

            // AnchorTextHash is recomputed from the normalized anchor text, so it follows the
            // substring chosen above rather than the node's stored hash.
            return new DocumentLocator
            {
                NodeId = node.NodeId,
                SourcePart = node.SourcePart,
                PartRelationshipId = node.PartRelationshipId,
                ElementType = node.ElementType,
                StructuralPath = node.StructuralPath,
                ParagraphId = node.ParagraphId,
                TextId = node.TextId,
                GlobalOrder = node.GlobalOrder,
                ParagraphIndex = node.ParagraphIndex,
                BodyParagraphIndex = node.BodyParagraphIndex,
                VisibleBodyParagraphIndex = node.VisibleBodyParagraphIndex,
                HeadingLevel = node.HeadingLevel,
                HeadingSequence = node.HeadingSequence,
                HeadingText = node.HeadingText,
                TableIndex = node.TableIndex,
                ParentTableNodeId = node.ParentTableNodeId,
                ParentCellNodeId = node.ParentCellNodeId,
                NestedTableLevel = node.NestedTableLevel,
                TablePath = node.TablePath,
                RowIndex = node.RowIndex,
                CellIndex = node.CellIndex,
                CellParagraphIndex = node.CellParagraphIndex,
                RunIndex = node.RunIndex,
                CharacterStart = safeStart,
                CharacterLength = safeLength,
                OriginalText = node.OriginalText,
                NormalizedText = node.NormalizedText,
                VisibleText = node.VisibleText,
                AnchorText = anchorText,
                PrefixText = node.PrefixText,
                SuffixText = node.SuffixText,
                TextHash = node.TextHash,
                AnchorTextHash = DocumentAuditIndexBuilder.ComputeHash(DocumentAuditIndexBuilder.NormalizeForMatching(anchorText)),
                RuleId = ruleId ?? string.Empty,
                IssueCode = issueCode ?? string.Empty,
                Confidence = confidence
            };
        }

        /// <summary>
        /// Identity comparer, so elements that compare equal by content still stay separate keys.
        /// </summary>
        private sealed class OpenXmlElementReferenceComparer : IEqualityComparer<OpenXmlElement>
        {
            public static OpenXmlElementReferenceComparer Instance { get; } = new();

            public bool Equals(OpenXmlElement? x, OpenXmlElement? y) => ReferenceEquals(x, y);

            /// <summary>
            /// RuntimeHelpers.GetHashCode gives the identity hash even if the element type
            /// overrides GetHashCode, which keeps it consistent with ReferenceEquals.
            /// </summary>
            public int GetHashCode(OpenXmlElement obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
    }
}
