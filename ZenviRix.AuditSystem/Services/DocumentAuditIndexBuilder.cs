/*
 * Builds a flat, ordered index of a Word document's paragraphs, runs, text tokens and structural
 * elements, each node carrying location, text, hashes and region flags. Parts are visited in a
 * fixed order; for each one, PartMaps first precomputes paragraph, table and heading positions,
 * then ProcessElement recurses through the element tree. Nodes are created before their children,
 * so runs and tokens copy their paragraph's context, and ancestor tables and cells already have
 * ids when descendants look them up. Neighbouring paragraph text is filled in after each part is
 * finished. Only the selected AlternateContent branch is ever indexed or read as text.
 */
using System.Diagnostics;
using System.Globalization;
using ZenviRix.AuditSystem.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZenviRix.AuditSystem.Services;

public static class DocumentAuditIndexBuilder
{
    /// <summary>
    /// Namespace of the paraId and textId paragraph attributes. They are looked up by local name
    /// plus this exact namespace URI.
    /// </summary>
    private const string Word2010Namespace = "http://schemas.microsoft.com/office/word/2010/wordml";

    /// <summary>
    /// Throws if the document or its main part is missing. Otherwise it creates one
    /// IndexBuildState, runs it to completion and wraps the resulting node list with the elapsed
    /// traversal time. Cancellation is checked per part and per element inside the state. A
    /// cancelled token therefore surfaces as OperationCanceledException from state.Build, and then
    /// no index and no log line is produced.
    /// </summary>
    public static DocumentAuditIndex Build(
        WordprocessingDocument document,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);

        var main = document.MainDocumentPart
            ?? throw new InvalidOperationException("Word 文档缺少主文档部件。");
        // The stopwatch covers only state.Build, not the construction of the index object or the
        // logging.
        var stopwatch = Stopwatch.StartNew();
        var state = new IndexBuildState(main, cancellationToken);
        state.Build();
        stopwatch.Stop();
        var index = new DocumentAuditIndex(state.Nodes, stopwatch.Elapsed);
        AppLogService.WriteInfo(
            $"文档索引构建完成：耗时{stopwatch.ElapsedMilliseconds}ms；" +
            $"节点{index.Nodes.Count}；文字节点{index.TextNodes.Count}；" +
            $"表格{index.TableCount}；标题{index.HeadingCount}；空段落{index.BlankParagraphCount}。");
        return index;
    }

    /// <summary>
    /// Produces the comparison form used for every NormalizedText and TextHash. It applies NFC
    /// composition, turns all line endings into a single LF, drops other control characters, folds
    /// eight full-width punctuation marks to ASCII and lower-cases everything else invariantly. For
    /// example, "Hello，World\r\n" becomes "hello,world\n". Null and empty input both return an
    /// empty string.
    /// </summary>
    public static string NormalizeForMatching(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // CRLF must be replaced before a lone CR; in the other order each CRLF would become two
        // LFs.
        var normalized = value.Normalize(System.Text.NormalizationForm.FormC)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n');
        var builder = new System.Text.StringBuilder(normalized.Length);
        foreach (var character in normalized)
        {
            // These characters are kept exactly as they are. This matters mainly for tab and LF,
            // which are control characters and would otherwise be removed by the next check.
            // Non-breaking, zero-width and ideographic spaces are therefore not equated with
            // ordinary spaces.
            if (character is '\n' or '\t' or '\u00A0' or '\u200B'
                or '\u200C' or '\u200D' or '\u3000' or '\uFEFF')
            {
                builder.Append(character);
                continue;
            }

            // Any remaining control character, such as a vertical tab or a form feed, is dropped
            // entirely.
            if (char.GetUnicodeCategory(character) == UnicodeCategory.Control)
            {
                continue;
            }

            // Only the listed full-width marks are mapped to ASCII. Other full-width characters,
            // such as full-width letters, are only lower-cased and stay full-width.
            var folded = character switch
            {
                '，' => ',',
                '。' => '.',
                '：' => ':',
                '；' => ';',
                '！' => '!',
                '？' => '?',
                '（' => '(',
                '）' => ')',
                _ => char.ToLowerInvariant(character)
            };
            builder.Append(folded);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Returns the SHA-256 of the UTF-8 bytes as 64 uppercase hex characters; null is hashed like
    /// an empty string. Node ids take the first 16 characters of this value.
    /// </summary>
    public static string ComputeHash(string value)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(value ?? string.Empty);
        return Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(bytes));
    }

    /// <summary>
    /// Holds the mutable state of one Build call. It keeps the output node list in creation order,
    /// a counter that gives every node a document-wide GlobalOrder, and an identity-keyed map from
    /// each indexed element to its node id.
    /// </summary>
    private sealed class IndexBuildState
    {
        private readonly MainDocumentPart _mainPart;
        private readonly CancellationToken _cancellationToken;
        private readonly Styles? _styles;
        /// <summary>
        /// Incremented once per created node across all parts. GlobalOrder is therefore unique and
        /// follows pre-order traversal: a paragraph precedes its runs, and a run precedes its text
        /// tokens.
        /// </summary>
        private int _globalOrder;
        /// <summary>
        /// Lets table, row and cell descendants find the node id of an ancestor container. AddNode
        /// fills it before children are visited, which is what makes ParentTableNodeId and
        /// ParentCellNodeId resolvable.
        /// </summary>
        private readonly Dictionary<OpenXmlElement, string> _nodeIdsByElement =
            new(ReferenceComparer<OpenXmlElement>.Instance);

        public IndexBuildState(
            MainDocumentPart mainPart,
            CancellationToken cancellationToken)
        {
            _mainPart = mainPart;
            _cancellationToken = cancellationToken;
            // Null when the package has no style definitions part. Heading and TOC detection then
            // rely on direct paragraph properties and on the field and hyperlink tests.
            _styles = mainPart.StyleDefinitionsPart?.Styles;
        }

        /// <summary>
        /// Every node of every part, in creation order.
        /// </summary>
        public List<DocumentIndexNode> Nodes { get; } = [];

        /// <summary>
        /// Parts are indexed in a fixed order: main document, headers, footers, footnotes,
        /// endnotes. A part whose root element is null is skipped and gets no nodes.
        /// </summary>
        public void Build()
        {
            if (_mainPart.Document is not null)
            {
                BuildPart(new PartDescriptor(
                    "MainDocument", string.Empty, GetPartUri(_mainPart), _mainPart.Document));
            }

            // Several relationships can point at the same header part. Grouping by URI keeps one
            // per part, the one whose relationship id sorts first, so a shared header is indexed
            // once. The result is ordered by relationship id as a case-insensitive ordinal string,
            // so for example rId10 comes before rId9.
            var parts = _mainPart.HeaderParts
                .GroupBy(GetPartUri, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderBy(
                        GetRelationshipId,
                        StringComparer.OrdinalIgnoreCase)
                    .First())
                .OrderBy(GetRelationshipId, StringComparer.OrdinalIgnoreCase);
            foreach (var header in parts)
            {
                if (header.Header is not null)
                {
                    BuildPart(new PartDescriptor(
                        "Header",
                        GetRelationshipId(header),
                        GetPartUri(header),
                        header.Header));
                }
            }

            // Footers get the same de-duplication by URI and the same ordering by relationship id
            // as headers.
            foreach (var footer in _mainPart.FooterParts
                         .GroupBy(GetPartUri, StringComparer.OrdinalIgnoreCase)
                         .Select(group => group.OrderBy(
                                 GetRelationshipId,
                                 StringComparer.OrdinalIgnoreCase)
                             .First())
                         .OrderBy(GetRelationshipId, StringComparer.OrdinalIgnoreCase))
            {
                if (footer.Footer is not null)
                {
                    BuildPart(new PartDescriptor(
                        "Footer",
                        GetRelationshipId(footer),
                        GetPartUri(footer),
                        footer.Footer));
                }
            }

            // The null-forgiving operators below hold because footnotes is non-null only when
            // FootnotesPart exists; the same reasoning applies to endnotes.
            var footnotes = _mainPart.FootnotesPart?.Footnotes;
            if (footnotes is not null)
            {
                BuildPart(new PartDescriptor(
                    "Footnotes",
                    GetRelationshipId(_mainPart.FootnotesPart!),
                    GetPartUri(_mainPart.FootnotesPart!),
                    footnotes));
            }

            var endnotes = _mainPart.EndnotesPart?.Endnotes;
            if (endnotes is not null)
            {
                BuildPart(new PartDescriptor(
                    "Endnotes",
                    GetRelationshipId(_mainPart.EndnotesPart!),
                    GetPartUri(_mainPart.EndnotesPart!),
                    endnotes));
            }
        }

        /// <summary>
        /// Uses the part's URI string as given, or an empty string when the part has no URI.
        /// </summary>
        private static string GetPartUri(OpenXmlPart part)
        {
            return part.Uri?.OriginalString ?? string.Empty;
        }

        /// <summary>
        /// GetIdOfPart throws when the part is not a direct child of the main part. That case
        /// yields an empty id, which makes PartDescriptor.Identity fall back to the bare
        /// source-part name.
        /// </summary>
        private string GetRelationshipId(OpenXmlPart part)
        {
            try
            {
                return _mainPart.GetIdOfPart(part);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The per-part maps are rebuilt for each call, so paragraph, table and heading counters
        /// restart at zero in every part. Top-level children start with an empty parent id and no
        /// paragraph context. ApplyParagraphContext runs only after the whole part is traversed,
        /// because it needs the paragraph nodes that come after each paragraph.
        /// </summary>
        private void BuildPart(PartDescriptor descriptor)
        {
            _cancellationToken.ThrowIfCancellationRequested();
            var maps = new PartMaps(descriptor, _styles);
            var context = new PartTraversalContext(descriptor, maps);
            foreach (var child in descriptor.Root.ChildElements)
            {
                ProcessElement(child, string.Empty, context, paragraphContext: null);
            }

            ApplyParagraphContext(maps.ParagraphNodes);
        }

        /// <summary>
        /// Recursively visits one element, in this order of precedence. An AlternateContent wrapper
        /// is replaced by its selected branch. A text token is recorded only inside a paragraph. A
        /// paragraph, run or listed container gets a node. Then all children are visited with the
        /// new node as parent. Elements without a node, such as paragraph properties or a Choice
        /// element, pass through, and their children keep the incoming parent id.
        /// </summary>
        private void ProcessElement(
            OpenXmlElement element,
            string parentNodeId,
            PartTraversalContext context,
            ParagraphTraversalContext? paragraphContext)
        {
            _cancellationToken.ThrowIfCancellationRequested();

            // The wrapper itself never becomes a node. If neither a supported Choice nor a
            // Fallback exists, the whole subtree is skipped.
            if (IsAlternateContent(element))
            {
                var selectedBranch = SelectAlternateContentBranch(element);
                if (selectedBranch is not null)
                {
                    ProcessElement(
                        selectedBranch, parentNodeId, context, paragraphContext);
                }
                return;
            }

            // Text tokens outside any paragraph are dropped and get no node. Inside a paragraph, a
            // token starts at the current Offset, and Offset then grows by the token length, so
            // consecutive tokens tile the paragraph text. For the tokens "ab", a tab and "cd", the
            // starts are 0, 2 and 3.
            if (TryGetTextToken(element, out var token, out var elementType))
            {
                if (paragraphContext is not null)
                {
                    var node = CreateTextNode(
                        element,
                        elementType,
                        token,
                        parentNodeId,
                        context,
                        paragraphContext);
                    AddNode(node);
                    // The token's span is also collected on the paragraph context; these spans are
                    // copied onto the paragraph node once all its children are done.
                    paragraphContext.TextRanges.Add(new DocumentTextRange
                    {
                        NodeId = node.NodeId,
                        CharacterStart = node.CharacterStart,
                        CharacterLength = node.CharacterLength,
                        RunIndex = node.RunIndex,
                        OriginalText = node.OriginalText,
                        VisibleText = node.VisibleText,
                        NormalizedText = node.NormalizedText
                    });
                    paragraphContext.Offset += token.Length;
                }
                return;
            }

            DocumentIndexNode? containerNode = null;
            var childParagraphContext = paragraphContext;
            // A paragraph opens a fresh context with Offset 0 and RunIndex -1 for its own
            // descendants, while this call keeps the incoming context. A paragraph nested inside a
            // text box therefore counts its characters independently of the surrounding paragraph.
            if (element is Paragraph paragraph)
            {
                containerNode = CreateParagraphNode(
                    paragraph, parentNodeId, context);
                AddNode(containerNode);
                context.Maps.ParagraphNodes.Add(containerNode);
                childParagraphContext = new ParagraphTraversalContext(containerNode);
            }
            else if (element is Run run && paragraphContext is not null)
            {
                paragraphContext.RunIndex++;
                containerNode = CreateRunNode(
                    run, parentNodeId, context, paragraphContext);
                AddNode(containerNode);
            }
            else if (IsIndexedContainer(element))
            {
                containerNode = CreateContainerNode(
                    element, parentNodeId, context, paragraphContext);
                AddNode(containerNode);
            }

            var childParentId = containerNode?.NodeId ?? parentNodeId;
            foreach (var child in element.ChildElements)
            {
                ProcessElement(child, childParentId, context, childParagraphContext);
            }

            // The paragraph's token spans are complete only after all its descendants are visited,
            // so they are copied here as a snapshot list.
            if (element is Paragraph && containerNode is not null && childParagraphContext is not null)
            {
                containerNode.TextRanges = childParagraphContext.TextRanges.ToList();
            }
        }

        /// <summary>
        /// Appends the node to the output and records the element-to-id mapping; a node without an
        /// element is only added to the list.
        /// </summary>
        private void AddNode(DocumentIndexNode node)
        {
            Nodes.Add(node);
            if (node.Element is not null)
            {
                _nodeIdsByElement[node.Element] = node.NodeId;
            }
        }

        /// <summary>
        /// Derives the paragraph's texts, ids and positions from the part maps and its ancestors.
        /// The SourceParts and ParagraphIndexes indexers require the paragraph to be in the maps.
        /// This holds because both the maps and the traversal keep only elements in selected
        /// AlternateContent branches. Prefix and suffix are left for ApplyParagraphContext.
        /// </summary>
        private DocumentIndexNode CreateParagraphNode(
            Paragraph paragraph,
            string parentNodeId,
            PartTraversalContext context)
        {
            var maps = context.Maps;
            var original = GetOriginalText(paragraph);
            var visible = GetVisibleText(original);
            var normalized = NormalizeForMatching(original);
            var path = GetStructuralPath(context.Descriptor.Root, paragraph);
            var paragraphId = GetAttributeValue(paragraph, "paraId", Word2010Namespace);
            var textId = GetAttributeValue(paragraph, "textId", Word2010Namespace);
            // Level 0 and sequence -1 mark a paragraph that is not a heading. TOC paragraphs never
            // receive a level.
            var headingLevel = maps.HeadingLevels.TryGetValue(paragraph, out var level) ? level : 0;
            var headingSequence = maps.HeadingSequences.TryGetValue(paragraph, out var sequence) ? sequence : -1;
            // These are the nearest enclosing table, row and cell; for a paragraph in a nested
            // table they refer to the innermost ones.
            var table = paragraph.Ancestors<Table>().FirstOrDefault();
            var row = paragraph.Ancestors<TableRow>().FirstOrDefault();
            var cell = paragraph.Ancestors<TableCell>().FirstOrDefault();
            var tableIndex = table is not null && maps.TableIndexes.TryGetValue(table, out var ti) ? ti : -1;
            // Counts the tables that enclose the nearest table. The result is 0 for a paragraph in
            // a top-level table, 1 in a table nested in a cell, and also 0 outside tables.
            var nestedLevel = table is null ? 0 : table.Ancestors<Table>().Count();
            // Row and cell positions are zero-based among siblings of the same type, and -1
            // outside a table.
            var rowIndex = row is null ? -1 : IndexAmongSiblings(row);
            var cellIndex = cell is null ? -1 : IndexAmongSiblings(cell);
            // Counts only paragraphs whose nearest cell is this cell, so paragraphs inside nested
            // tables do not shift the index.
            var cellParagraphIndex = cell is null ? -1 : GetCellParagraphIndex(cell, paragraph);
            var region = maps.TocRegions.TryGetValue(paragraph, out var classification)
                ? classification
                : new DocumentRegionClassification();
            var isToc = region.IsInToc;
            var hasSection = paragraph.ParagraphProperties?.SectionProperties is not null;
            var hasPageBreak = HasPageBreak(paragraph);
            var hasImage = HasImage(paragraph);
            var hasField = HasFieldCode(paragraph);
            var hasVisibleText = HasVisibleTextContent(paragraph);
            var isInTextBox = IsInsideTextBox(paragraph);
            // This label differs from the descriptor's part name for text-box and TOC paragraphs,
            // for example MainDocumentTextBox or MainDocumentToc.
            var sourcePart = maps.SourceParts[paragraph];
            // Blank classification receives the plain part name, not the refined source-part
            // label.
            var blankClassification = BlankParagraphClassifier.Classify(
                paragraph, context.Descriptor.SourcePart);
            var isBlank = blankClassification.IsBlank;
            var isStructural = blankClassification.IsStructural;

            // The node id prefers the w14 paraId, then textId, and only then a path-plus-hash id.
            // CharacterStart 0 and the full text length make the paragraph span its whole text.
            // HeadingText holds the paragraph text only for headings.
            return new DocumentIndexNode
            {
                NodeId = BuildNodeId(context.Descriptor, path, paragraphId, textId, normalized),
                SourcePart = sourcePart,
                PartRelationshipId = context.Descriptor.RelationshipId,
                ElementType = "Paragraph",
                ParentNodeId = parentNodeId,
                StructuralPath = path,
                ParagraphId = paragraphId,
                TextId = textId,
                GlobalOrder = _globalOrder++,
                ParagraphIndex = maps.ParagraphIndexes[paragraph],
                BodyParagraphIndex = maps.BodyParagraphIndexes.TryGetValue(paragraph, out var body) ? body : -1,
                VisibleBodyParagraphIndex = maps.VisibleBodyParagraphIndexes.TryGetValue(paragraph, out var visibleBody) ? visibleBody : -1,
                HeadingLevel = headingLevel,
                HeadingSequence = headingSequence,
                HeadingText = headingLevel > 0 ? original : string.Empty,
                TableIndex = tableIndex,
                ParentTableNodeId = FindNodeId(table),
                ParentCellNodeId = FindNodeId(cell),
                NestedTableLevel = nestedLevel,
                TablePath = BuildTablePath(context.Descriptor, paragraph),
                RowIndex = rowIndex,
                CellIndex = cellIndex,
                CellParagraphIndex = cellParagraphIndex,
                CharacterStart = 0,
                CharacterLength = original.Length,
                OriginalText = original,
                NormalizedText = normalized,
                VisibleText = visible,
                AnchorText = MakeAnchor(original),
                TextHash = ComputeHash(normalized),
                AnchorTextHash = ComputeHash(NormalizeForMatching(MakeAnchor(original))),
                StyleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value ?? string.Empty,
                IsInTable = table is not null,
                IsInToc = isToc,
                RegionType = region.RegionType,
                IsTocEntry = region.IsTocEntry,
                TocLevel = region.TocLevel,
                StyleName = region.StyleName,
                IsInsideTocField = region.IsInsideTocField,
                IsInsideTocContentControl = region.IsInsideTocContentControl,
                HasPagerefStructure = region.HasPagerefStructure,
                IsInHeader = context.Descriptor.SourcePart == "Header",
                IsInFooter = context.Descriptor.SourcePart == "Footer",
                IsInTextBox = isInTextBox,
                IsBlankParagraph = isBlank,
                IsStructuralBlankParagraph = isStructural,
                BlankParagraphKind = blankClassification.Kind,
                BlankParagraphReason = blankClassification.Reason,
                HasSectionProperties = hasSection,
                HasPageBreak = hasPageBreak,
                HasImage = hasImage,
                HasFieldCode = hasField,
                HasVisibleText = hasVisibleText,
                Element = paragraph
            };
        }

        /// <summary>
        /// The run's start is the Offset reached before any of its tokens are visited, and its text
        /// is all the tokens inside it. The run therefore covers the same span that its token nodes
        /// fill. RunIndex has already been advanced for this run.
        /// </summary>
        private DocumentIndexNode CreateRunNode(
            Run run,
            string parentNodeId,
            PartTraversalContext context,
            ParagraphTraversalContext paragraphContext)
        {
            var paragraph = paragraphContext.ParagraphNode;
            var original = GetOriginalText(run);
            var normalized = NormalizeForMatching(original);
            var start = paragraphContext.Offset;
            var path = GetStructuralPath(context.Descriptor.Root, run);
            return CopyContextNode(
                paragraph, run, "Run", parentNodeId, context.Descriptor, path,
                original, normalized, start, original.Length, paragraphContext.RunIndex);
        }

        /// <summary>
        /// Builds a token node at the current Offset. The caller advances Offset afterwards, so the
        /// start must be read here first.
        /// </summary>
        private DocumentIndexNode CreateTextNode(
            OpenXmlElement element,
            string elementType,
            string token,
            string parentNodeId,
            PartTraversalContext context,
            ParagraphTraversalContext paragraphContext)
        {
            var paragraph = paragraphContext.ParagraphNode;
            var normalized = NormalizeForMatching(token);
            var path = GetStructuralPath(context.Descriptor.Root, element);
            return CopyContextNode(
                paragraph, element, elementType, parentNodeId, context.Descriptor, path,
                token, normalized, paragraphContext.Offset, token.Length, paragraphContext.RunIndex);
        }

        /// <summary>
        /// Creates a run or token node that inherits the paragraph's ids, indexes, table, TOC and
        /// header or footer context, with its own text, span and hashes. Image, field and
        /// blank-paragraph fields are not set here. Prefix and suffix are up to 80 characters of
        /// the paragraph text immediately before and after the span.
        /// </summary>
        private DocumentIndexNode CopyContextNode(
            DocumentIndexNode paragraph,
            OpenXmlElement element,
            string elementType,
            string parentNodeId,
            PartDescriptor descriptor,
            string path,
            string original,
            string normalized,
            int start,
            int length,
            int runIndex)
        {
            // With a 200-character paragraph and a span at start 100 with length 10, the prefix is
            // characters 20 to 99 and the suffix is characters 110 to 189. At start 30 the prefix
            // is characters 0 to 29, and a start of 0 gives an empty prefix.
            var prefixStart = Math.Max(0, start - 80);
            var prefix = start <= 0
                ? string.Empty
                : paragraph.OriginalText.Substring(
                    prefixStart, Math.Min(80, start));
            // The start is clamped to the text length, so a span that ends at or past the end of
            // the paragraph yields an empty suffix instead of an out-of-range substring.
            var suffixStart = Math.Min(paragraph.OriginalText.Length, start + length);
            var suffix = suffixStart >= paragraph.OriginalText.Length
                ? string.Empty
                : paragraph.OriginalText.Substring(
                    suffixStart,
                    Math.Min(80, paragraph.OriginalText.Length - suffixStart));

            return new DocumentIndexNode
            {
                NodeId = BuildChildNodeId(descriptor, paragraph, path, normalized),
                SourcePart = paragraph.SourcePart,
                PartRelationshipId = paragraph.PartRelationshipId,
                ElementType = elementType,
                ParentNodeId = parentNodeId,
                StructuralPath = path,
                ParagraphId = paragraph.ParagraphId,
                TextId = paragraph.TextId,
                GlobalOrder = _globalOrder++,
                ParagraphIndex = paragraph.ParagraphIndex,
                BodyParagraphIndex = paragraph.BodyParagraphIndex,
                VisibleBodyParagraphIndex = paragraph.VisibleBodyParagraphIndex,
                HeadingLevel = paragraph.HeadingLevel,
                HeadingSequence = paragraph.HeadingSequence,
                HeadingText = paragraph.HeadingText,
                TableIndex = paragraph.TableIndex,
                ParentTableNodeId = paragraph.ParentTableNodeId,
                ParentCellNodeId = paragraph.ParentCellNodeId,
                NestedTableLevel = paragraph.NestedTableLevel,
                TablePath = paragraph.TablePath,
                RowIndex = paragraph.RowIndex,
                CellIndex = paragraph.CellIndex,
                CellParagraphIndex = paragraph.CellParagraphIndex,
                RunIndex = runIndex,
                CharacterStart = start,
                CharacterLength = length,
                OriginalText = original,
                NormalizedText = normalized,
                VisibleText = GetVisibleText(original),
                AnchorText = MakeAnchor(original),
                PrefixText = prefix,
                SuffixText = suffix,
                TextHash = ComputeHash(normalized),
                AnchorTextHash = ComputeHash(NormalizeForMatching(MakeAnchor(original))),
                StyleId = paragraph.StyleId,
                IsInTable = paragraph.IsInTable,
                IsInToc = paragraph.IsInToc,
                RegionType = paragraph.RegionType,
                IsTocEntry = paragraph.IsTocEntry,
                TocLevel = paragraph.TocLevel,
                StyleName = paragraph.StyleName,
                IsInsideTocField = paragraph.IsInsideTocField,
                IsInsideTocContentControl = paragraph.IsInsideTocContentControl,
                HasPagerefStructure = paragraph.HasPagerefStructure,
                IsInHeader = paragraph.IsInHeader,
                IsInFooter = paragraph.IsInFooter,
                IsInTextBox = paragraph.IsInTextBox,
                HasVisibleText = GetVisibleText(original).Length > 0,
                Element = element
            };
        }

        /// <summary>
        /// Only tables, rows and cells carry their text. Other containers, such as hyperlinks,
        /// bookmarks, drawings and content controls, get empty text, so their ids differ by
        /// structural path alone. Paragraph-derived fields come from the open paragraph if there is
        /// one; otherwise they default to -1, 0, empty or Body. CharacterStart is the paragraph
        /// offset where the container begins, or -1 outside a paragraph.
        /// </summary>
        private DocumentIndexNode CreateContainerNode(
            OpenXmlElement element,
            string parentNodeId,
            PartTraversalContext context,
            ParagraphTraversalContext? paragraphContext)
        {
            var elementType = GetContainerType(element);
            var path = GetStructuralPath(context.Descriptor.Root, element);
            var original = element is Table or TableRow or TableCell
                ? GetOriginalText(element)
                : string.Empty;
            var normalized = NormalizeForMatching(original);
            var paragraph = paragraphContext?.ParagraphNode;
            // For a table element, table is the element itself, so TableIndex and NestedTableLevel
            // describe that table. For any other element they describe the nearest enclosing
            // table.
            var table = element as Table
                ?? element.Ancestors<Table>().FirstOrDefault();
            var tableIndex = table is not null &&
                context.Maps.TableIndexes.TryGetValue(table, out var index)
                    ? index
                    : -1;
            var nestedLevel = table is null ? 0 : table.Ancestors<Table>().Count();
            var row = element as TableRow
                ?? element.Ancestors<TableRow>().FirstOrDefault();
            var cell = element as TableCell
                ?? element.Ancestors<TableCell>().FirstOrDefault();
            // Parent links skip the element itself. A table's ParentTableNodeId is the enclosing
            // table, and a cell's ParentCellNodeId is the enclosing outer cell; both are empty at
            // top level. For rows and other elements the links point at the nearest table and
            // cell, which already have ids because ancestors are indexed first.
            var rowTable = element is Table
                ? element.Ancestors<Table>().FirstOrDefault()
                : table;
            var cellTable = element is TableCell
                ? element.Ancestors<TableCell>().FirstOrDefault()
                : cell;

            return new DocumentIndexNode
            {
                NodeId = BuildNodeId(context.Descriptor, path, string.Empty, string.Empty, normalized),
                SourcePart = paragraph?.SourcePart
                             ?? GetEffectiveSourcePart(context.Descriptor.SourcePart, element, _styles),
                PartRelationshipId = context.Descriptor.RelationshipId,
                ElementType = elementType,
                ParentNodeId = parentNodeId,
                StructuralPath = path,
                ParagraphId = paragraph?.ParagraphId ?? string.Empty,
                TextId = paragraph?.TextId ?? string.Empty,
                GlobalOrder = _globalOrder++,
                ParagraphIndex = paragraph?.ParagraphIndex ?? -1,
                BodyParagraphIndex = paragraph?.BodyParagraphIndex ?? -1,
                VisibleBodyParagraphIndex = paragraph?.VisibleBodyParagraphIndex ?? -1,
                HeadingLevel = paragraph?.HeadingLevel ?? 0,
                HeadingSequence = paragraph?.HeadingSequence ?? -1,
                HeadingText = paragraph?.HeadingText ?? string.Empty,
                TableIndex = tableIndex,
                ParentTableNodeId = FindNodeId(rowTable),
                ParentCellNodeId = FindNodeId(cellTable),
                NestedTableLevel = nestedLevel,
                TablePath = BuildTablePath(context.Descriptor, element),
                RowIndex = row is null ? -1 : IndexAmongSiblings(row),
                CellIndex = cell is null ? -1 : IndexAmongSiblings(cell),
                CellParagraphIndex = paragraph?.CellParagraphIndex ?? -1,
                RunIndex = paragraphContext?.RunIndex ?? -1,
                CharacterStart = paragraphContext?.Offset ?? -1,
                CharacterLength = original.Length,
                OriginalText = original,
                NormalizedText = normalized,
                VisibleText = GetVisibleText(original),
                AnchorText = MakeAnchor(original),
                TextHash = ComputeHash(normalized),
                AnchorTextHash = ComputeHash(NormalizeForMatching(MakeAnchor(original))),
                StyleId = paragraph?.StyleId ?? string.Empty,
                IsInTable = table is not null,
                IsInToc = paragraph?.IsInToc ?? false,
                RegionType = paragraph?.RegionType ?? DocumentRegionType.Body,
                IsTocEntry = paragraph?.IsTocEntry ?? false,
                TocLevel = paragraph?.TocLevel ?? 0,
                StyleName = paragraph?.StyleName ?? string.Empty,
                IsInsideTocField = paragraph?.IsInsideTocField ?? false,
                IsInsideTocContentControl = paragraph?.IsInsideTocContentControl ?? false,
                HasPagerefStructure = paragraph?.HasPagerefStructure ?? false,
                IsInHeader = context.Descriptor.SourcePart == "Header",
                IsInFooter = context.Descriptor.SourcePart == "Footer",
                IsInTextBox = IsInsideTextBox(element),
                HasImage = element is Drawing or Picture || HasImage(element),
                HasFieldCode = element is SimpleField || HasFieldCode(element),
                HasVisibleText = GetVisibleText(original).Length > 0,
                Element = element
            };
        }

        /// <summary>
        /// Returns the id recorded for that exact element instance. It returns empty for null or
        /// for an element that has not been indexed yet.
        /// </summary>
        private string FindNodeId(OpenXmlElement? element)
        {
            return element is not null && _nodeIdsByElement.TryGetValue(element, out var id)
                ? id
                : string.Empty;
        }

        /// <summary>
        /// Sets each paragraph's prefix to the last 80 characters of the nearest earlier paragraph
        /// with visible text, and its suffix to the first 80 characters of the nearest later one.
        /// Only one part's paragraphs are considered, in traversal order. Blank paragraphs are
        /// skipped as neighbours but still receive a prefix and suffix. The anchor and its hash are
        /// recomputed from the unchanged text.
        /// </summary>
        private static void ApplyParagraphContext(
            IReadOnlyList<DocumentIndexNode> paragraphs)
        {
            for (var index = 0; index < paragraphs.Count; index++)
            {
                var paragraph = paragraphs[index];
                var previous = paragraphs.Take(index)
                    .LastOrDefault(node => node.HasVisibleText);
                var next = paragraphs.Skip(index + 1)
                    .FirstOrDefault(node => node.HasVisibleText);
                paragraph.PrefixText = TakeEnd(previous?.OriginalText, 80);
                paragraph.SuffixText = TakeStart(next?.OriginalText, 80);
                paragraph.AnchorText = MakeAnchor(paragraph.OriginalText);
                paragraph.AnchorTextHash = ComputeHash(
                    NormalizeForMatching(paragraph.AnchorText));
            }
        }

        /// <summary>
        /// Returns the first length characters, for example 80 of a 200-character text. Shorter
        /// text is returned whole, and null gives an empty string.
        /// </summary>
        private static string TakeStart(string? text, int length)
        {
            return string.IsNullOrEmpty(text)
                ? string.Empty
                : text[..Math.Min(length, text.Length)];
        }

        /// <summary>
        /// Returns the last length characters: for a 200-character text and length 80, the slice
        /// starts at 120. Shorter text is returned whole.
        /// </summary>
        private static string TakeEnd(string? text, int length)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            var start = Math.Max(0, text.Length - length);
            return text[start..];
        }
    }

    /// <summary>
    /// Precomputes, for one part and before any node is created, the lookups that paragraph and
    /// table nodes need. These are source-part labels, per-label paragraph and table positions,
    /// body positions, and heading levels with per-level sequences. Every collection is keyed by
    /// element identity. Only elements in selected AlternateContent branches are included, matching
    /// what the traversal visits.
    /// </summary>
    private sealed class PartMaps
    {
        public PartMaps(PartDescriptor descriptor, Styles? styles)
        {
            var paragraphs = descriptor.Root.Descendants<Paragraph>()
                .Where(IsInSelectedAlternateContentBranch)
                .ToList();
            // The TOC classification comes from the separate classifier and is used both for the
            // source labels here and for the region fields of paragraph nodes.
            TocRegions = TocRegionClassifier.ClassifyAll(descriptor.Root, styles);
            foreach (var paragraph in paragraphs)
            {
                // Label precedence is text box first, then TOC, then the plain part name, giving
                // for example MainDocumentTextBox, HeaderToc or Footer.
                SourceParts[paragraph] = IsInsideTextBox(paragraph)
                    ? descriptor.SourcePart + "TextBox"
                    : TocRegions.TryGetValue(paragraph, out var region) && region.IsInToc
                        ? descriptor.SourcePart + "Toc"
                        : descriptor.SourcePart;
            }

            // Positions are counted separately per label. For body paragraph A, then a text-box
            // paragraph B, then body paragraph C, A gets 0, B gets 0 and C gets 1.
            ParagraphIndexes = ToGroupedReferenceIndex(
                paragraphs, paragraph => SourceParts[paragraph]);
            // Body positions exist only in the main document, and only for paragraphs labelled
            // plainly MainDocument that are outside any table. Other parts get an empty map, so
            // their nodes report -1.
            var bodyParagraphs = descriptor.SourcePart == "MainDocument"
                ? paragraphs.Where(paragraph =>
                    SourceParts[paragraph] == "MainDocument" &&
                    !paragraph.Ancestors<Table>().Any()).ToList()
                : [];
            BodyParagraphIndexes = ToReferenceIndex(bodyParagraphs);
            // Visible body positions also skip paragraphs whose visible text is empty, such as
            // those holding only a picture or only soft hyphens.
            var visibleBodyParagraphs = bodyParagraphs.Where(paragraph =>
                    GetVisibleText(GetOriginalText(paragraph)).Length > 0 &&
                    !TocRegions[paragraph].IsInToc)
                .ToList();
            VisibleBodyParagraphIndexes = ToReferenceIndex(visibleBodyParagraphs);
            // Tables are numbered per effective source part. A table directly in the body has no
            // paragraph ancestor, so unless it sits in a text box it is numbered under the plain
            // part name.
            var tables = descriptor.Root.Descendants<Table>()
                .Where(IsInSelectedAlternateContentBranch)
                .ToList();
            TableIndexes = ToGroupedReferenceIndex(
                tables,
                table => GetEffectiveSourcePart(descriptor.SourcePart, table, styles));

            // Heading sequences are counted per label and level. In the main body, headings at
            // levels 1, 2 and 1 get sequences 0, 0 and 1.
            var visibleOrdinals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var paragraph in paragraphs)
            {
                // TOC paragraphs get no heading level and do not consume sequence numbers.
                if (TocRegions[paragraph].IsInToc)
                {
                    continue;
                }
                var level = ResolveHeadingLevel(paragraph, styles);
                if (level <= 0)
                {
                    continue;
                }
                HeadingLevels[paragraph] = level;
                var category = $"{SourceParts[paragraph]}|{level}";
                var sequence = visibleOrdinals.TryGetValue(category, out var current)
                    ? current
                    : 0;
                HeadingSequences[paragraph] = sequence;
                visibleOrdinals[category] = sequence + 1;
            }
        }

        public Dictionary<Paragraph, string> SourceParts { get; } =
            new(ReferenceComparer<Paragraph>.Instance);

        /// <summary>
        /// Zero-based position of each paragraph among the paragraphs that have the same source
        /// label.
        /// </summary>
        public Dictionary<Paragraph, int> ParagraphIndexes { get; }

        public Dictionary<Paragraph, int> HeadingLevels { get; } =
            new(ReferenceComparer<Paragraph>.Instance);

        public Dictionary<Paragraph, int> HeadingSequences { get; } =
            new(ReferenceComparer<Paragraph>.Instance);

        public Dictionary<Paragraph, int> BodyParagraphIndexes { get; }

        public Dictionary<Paragraph, int> VisibleBodyParagraphIndexes { get; }

        /// <summary>
        /// Zero-based position of each table among the tables that have the same effective source
        /// part.
        /// </summary>
        public Dictionary<Table, int> TableIndexes { get; }

        public IReadOnlyDictionary<Paragraph, DocumentRegionClassification> TocRegions { get; }

        /// <summary>
        /// Filled during traversal with paragraph nodes in creation order, and read afterwards by
        /// ApplyParagraphContext.
        /// </summary>
        public List<DocumentIndexNode> ParagraphNodes { get; } = [];
    }

    /// <summary>
    /// Identifies the part being indexed. Identity is the prefix of every node id and table path,
    /// for example MainDocument, or Header[rId7] when a relationship id is present.
    /// </summary>
    private sealed record PartDescriptor(
        string SourcePart,
        string RelationshipId,
        string PartUri,
        OpenXmlPartRootElement Root)
    {
        public string Identity => string.IsNullOrWhiteSpace(RelationshipId)
            ? SourcePart
            : SourcePart + "[" + RelationshipId + "]";
    }

    private sealed record PartTraversalContext(
        PartDescriptor Descriptor,
        PartMaps Maps);

    /// <summary>
    /// Per-paragraph cursor shared by the paragraph's descendants. Offset is the character position
    /// reached so far, RunIndex is the current run (-1 before the first run), and TextRanges
    /// collects the token spans in order.
    /// </summary>
    private sealed class ParagraphTraversalContext
    {
        public ParagraphTraversalContext(DocumentIndexNode paragraphNode)
        {
            ParagraphNode = paragraphNode;
        }

        public DocumentIndexNode ParagraphNode { get; }

        public int Offset { get; set; }

        public int RunIndex { get; set; } = -1;

        public List<DocumentTextRange> TextRanges { get; } = [];
    }

    /// <summary>
    /// Compares by object identity and uses the identity hash code, so every element instance is
    /// its own key regardless of any Equals override.
    /// </summary>
    private sealed class ReferenceComparer<T> : IEqualityComparer<T>
        where T : class
    {
        public static ReferenceComparer<T> Instance { get; } = new();

        public bool Equals(T? x, T? y)
        {
            return ReferenceEquals(x, y);
        }

        public int GetHashCode(T obj)
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
    }

    /// <summary>
    /// Maps each item to its zero-based position in the list.
    /// </summary>
    private static Dictionary<T, int> ToReferenceIndex<T>(IReadOnlyList<T> items)
        where T : class
    {
        var result = new Dictionary<T, int>(ReferenceComparer<T>.Instance);
        for (var index = 0; index < items.Count; index++)
        {
            result[items[index]] = index;
        }
        return result;
    }

    /// <summary>
    /// Maps each item to its position among the earlier items of the same group; group names are
    /// compared ignoring case. For the groups A, B, A, A the values are 0, 0, 1 and 2.
    /// </summary>
    private static Dictionary<T, int> ToGroupedReferenceIndex<T>(
        IReadOnlyList<T> items,
        Func<T, string> getGroup)
        where T : class
    {
        var result = new Dictionary<T, int>(ReferenceComparer<T>.Instance);
        var counters = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            var group = getGroup(item);
            var value = counters.TryGetValue(group, out var current) ? current : 0;
            result[item] = value;
            counters[group] = value + 1;
        }

        return result;
    }

    /// <summary>
    /// Labels an element by its surroundings. Any text-box ancestor adds TextBox. Otherwise, if the
    /// element or its nearest enclosing paragraph passes IsTableOfContentsParagraph, Toc is added.
    /// This test is the style, field and hyperlink check, not the TocRegions classification used
    /// for paragraph labels.
    /// </summary>
    private static string GetEffectiveSourcePart(
        string baseSourcePart,
        OpenXmlElement element,
        Styles? styles)
    {
        if (IsInsideTextBox(element))
        {
            return baseSourcePart + "TextBox";
        }

        var paragraph = element as Paragraph
            ?? element.Ancestors<Paragraph>().FirstOrDefault();
        if (paragraph is not null && IsTableOfContentsParagraph(paragraph, styles))
        {
            return baseSourcePart + "Toc";
        }

        return baseSourcePart;
    }

    /// <summary>
    /// Builds a one-based path from the part identity down to the element's nearest table, then
    /// appends that table's row and cell when the element lies in it. A paragraph in row 2, cell 3
    /// of the first top-level body table gives MainDocument/Table1/Row2/Cell3. Inside the first
    /// table nested there, it gives MainDocument/Table1/Row2/Cell3/NestedTable1/Row1/Cell1.
    /// Elements outside tables get an empty path.
    /// </summary>
    private static string BuildTablePath(
        PartDescriptor descriptor,
        OpenXmlElement element)
    {
        var table = element as Table ?? element.Ancestors<Table>().FirstOrDefault();
        if (table is null)
        {
            return string.Empty;
        }

        // Ancestors are listed innermost first, so reversing gives the order outermost to
        // innermost, with the nearest table last.
        var tableChain = table.Ancestors<Table>().Reverse().Append(table).ToList();
        var path = new System.Text.StringBuilder(descriptor.Identity);
        // Position among the part's top-level tables in selected branches. If the table is not
        // found, -1 clamps to 0 and is written as Table1.
        var topLevelTableIndex = descriptor.Root.Descendants<Table>()
            .Where(table => !table.Ancestors<Table>().Any() &&
                            IsInSelectedAlternateContentBranch(table))
            .ToList()
            .FindIndex(table => ReferenceEquals(table, tableChain[0]));
        path.Append("/Table").Append(Math.Max(0, topLevelTableIndex) + 1);

        for (var index = 1; index < tableChain.Count; index++)
        {
            var parentTable = tableChain[index - 1];
            var nestedTable = tableChain[index];
            // For each nesting step, the row and cell are those of the outer table that contain
            // the nested table; the step is skipped if either is missing.
            var cell = nestedTable.Ancestors<TableCell>().FirstOrDefault();
            var row = cell?.Ancestors<TableRow>().FirstOrDefault();
            if (cell is null || row is null)
            {
                continue;
            }

            path.Append("/Row").Append(IndexAmongSiblings(row) + 1);
            path.Append("/Cell").Append(IndexAmongSiblings(cell) + 1);
            // Counts only tables directly nested in the parent table within this cell, in document
            // order, so deeper tables do not shift the number.
            var nestedIndex = cell.Descendants<Table>()
                .Where(table => ReferenceEquals(
                    table.Ancestors<Table>().FirstOrDefault(), parentTable))
                .ToList()
                .FindIndex(table => ReferenceEquals(table, nestedTable));
            path.Append("/NestedTable").Append(Math.Max(0, nestedIndex) + 1);
        }

        // A table's path ends at the table itself, with no row or cell.
        if (element is Table)
        {
            return path.ToString();
        }

        var elementRow = element as TableRow
            ?? element.Ancestors<TableRow>().FirstOrDefault();
        var elementCell = element as TableCell
            ?? element.Ancestors<TableCell>().FirstOrDefault();
        // Row and cell are appended only when they belong to the nearest table. For a table row
        // the cell is absent or belongs to an outer table, so only the row is added.
        if (elementRow is not null &&
            ReferenceEquals(elementRow.Ancestors<Table>().FirstOrDefault(), table))
        {
            path.Append("/Row").Append(IndexAmongSiblings(elementRow) + 1);
        }
        if (elementCell is not null &&
            ReferenceEquals(elementCell.Ancestors<Table>().FirstOrDefault(), table))
        {
            path.Append("/Cell").Append(IndexAmongSiblings(elementCell) + 1);
        }

        return path.ToString();
    }

    /// <summary>
    /// Elements that get their own container node. Content controls, text-box content, VML text
    /// boxes and complex-field characters are matched by local name in any namespace.
    /// </summary>
    private static bool IsIndexedContainer(OpenXmlElement element)
    {
        return element is Table or TableRow or TableCell
               or Hyperlink or SimpleField or BookmarkStart
               or Drawing or Picture || element.LocalName is "sdt" or "txbxContent"
               or "textbox" or "fldChar";
    }

    /// <summary>
    /// Matches the markup-compatibility AlternateContent element by local name, ignoring case, and
    /// by exact namespace URI.
    /// </summary>
    private static bool IsAlternateContent(OpenXmlElement element)
    {
        return string.Equals(element.LocalName, "AlternateContent", StringComparison.OrdinalIgnoreCase) &&
               string.Equals(
                   element.NamespaceUri,
                   "http://schemas.openxmlformats.org/markup-compatibility/2006",
                   StringComparison.Ordinal);
    }

    /// <summary>
    /// Picks the first Choice whose requirements are supported, else the first Fallback, else null.
    /// With null, nothing in that wrapper is indexed or counted as text.
    /// </summary>
    private static OpenXmlElement? SelectAlternateContentBranch(
        OpenXmlElement alternateContent)
    {
        var selected = alternateContent.ChildElements.FirstOrDefault(
            child => string.Equals(child.LocalName, "Choice", StringComparison.OrdinalIgnoreCase) &&
                     IsSupportedAlternateContentChoice(child));
        if (selected is not null)
        {
            return selected;
        }
        return alternateContent.ChildElements.FirstOrDefault(
            child => string.Equals(child.LocalName, "Fallback", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A Choice is supported when its Requires attribute is absent or blank, or when every
    /// whitespace-separated prefix is wps, wpg or wpc. For example, Requires="wps" is accepted,
    /// while Requires="wps wp14" is rejected and sends selection on to the next Choice or the
    /// Fallback.
    /// </summary>
    private static bool IsSupportedAlternateContentChoice(OpenXmlElement choice)
    {
        // With no Requires attribute, FirstOrDefault yields a default attribute whose Value is
        // null, which becomes the empty string.
        var requires = choice.GetAttributes()
            .FirstOrDefault(attribute => string.Equals(
                attribute.LocalName, "Requires", StringComparison.OrdinalIgnoreCase))
            .Value ?? string.Empty;
        if (string.IsNullOrWhiteSpace(requires))
        {
            return true;
        }
        foreach (var prefix in requires.Split(
                     [' ', '\t', '\r', '\n'],
                     StringSplitOptions.RemoveEmptyEntries))
        {
            if (!string.Equals(prefix, "wps", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(prefix, "wpg", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(prefix, "wpc", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// True only when, for every AlternateContent ancestor at any depth, the element lies under
    /// that wrapper's selected branch. An element with no such ancestor is always included, and
    /// with nested wrappers each level must select the path leading to the element.
    /// </summary>
    private static bool IsInSelectedAlternateContentBranch(OpenXmlElement element)
    {
        foreach (var ancestor in element.Ancestors())
        {
            if (!IsAlternateContent(ancestor))
            {
                continue;
            }
            var selected = SelectAlternateContentBranch(ancestor);
            if (selected is null || !IsDescendantOrSelf(element, selected))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Walks up the parent chain; reaching the top without meeting the ancestor gives false.
    /// </summary>
    private static bool IsDescendantOrSelf(
        OpenXmlElement element,
        OpenXmlElement ancestor)
    {
        for (OpenXmlElement? current = element; current is not null; current = current.Parent)
        {
            if (ReferenceEquals(current, ancestor))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Type names written to ElementType for container nodes. SimpleField nodes are labelled
    /// FieldResult and VML pictures VMLPicture.
    /// </summary>
    private static string GetContainerType(OpenXmlElement element)
    {
        return element switch
        {
            Table => "Table",
            TableRow => "TableRow",
            TableCell => "TableCell",
            Hyperlink => "Hyperlink",
            SimpleField => "FieldResult",
            BookmarkStart => "Bookmark",
            Drawing => "Drawing",
            Picture => "VMLPicture",
            _ when element.LocalName == "sdt" => "ContentControl",
            _ when element.LocalName is "txbxContent" or "textbox" => "TextBox",
            _ when element.LocalName == "fldChar" => "FieldCharacter",
            _ => element.LocalName
        };
    }

    /// <summary>
    /// Maps a leaf element to the characters it adds to paragraph text. Text content is used as is,
    /// a tab becomes a tab character, any break or carriage return becomes LF, and the two hyphen
    /// elements become U+2011 and U+00AD. Break includes page and column breaks, so each counts as
    /// one LF. This mapping feeds both paragraph text and token offsets, so changing one token
    /// shifts every later CharacterStart.
    /// </summary>
    private static bool TryGetTextToken(
        OpenXmlElement element,
        out string token,
        out string elementType)
    {
        switch (element)
        {
            case Text text:
                token = text.Text ?? string.Empty;
                elementType = "Text";
                return true;
            case DocumentFormat.OpenXml.Drawing.Text drawingText:
                token = drawingText.Text ?? string.Empty;
                elementType = "DrawingText";
                return true;
            case TabChar:
                token = "\t";
                elementType = "Tab";
                return true;
            case Break or CarriageReturn:
                token = "\n";
                elementType = "LineBreak";
                return true;
            case NoBreakHyphen:
                token = "‑";
                elementType = "Text";
                return true;
            case SoftHyphen:
                token = "\u00AD";
                elementType = "Text";
                return true;
        }

        // Fallback for DrawingML text elements not typed as the SDK's Drawing.Text, matched by
        // local name t and the DrawingML main namespace.
        if (element.LocalName.Equals("t", StringComparison.OrdinalIgnoreCase) &&
            element.NamespaceUri.Equals(
                "http://schemas.openxmlformats.org/drawingml/2006/main",
                StringComparison.Ordinal))
        {
            token = element.InnerText ?? string.Empty;
            elementType = "DrawingText";
            return true;
        }

        token = string.Empty;
        elementType = string.Empty;
        return false;
    }

    /// <summary>
    /// Concatenates the tokens of all descendants in document order with the same mapping the
    /// traversal uses. For a table, row or cell this includes the text of every nested paragraph
    /// and table.
    /// </summary>
    private static string GetOriginalText(OpenXmlElement element)
    {
        var builder = new System.Text.StringBuilder();
        // The text here comes from descendants in the selected AlternateContent branches only,
        // matching the branches the traversal visits.
        foreach (var descendant in element.Descendants())
        {
            if (TryGetTextToken(descendant, out var token, out _) &&
                IsInSelectedAlternateContentBranch(descendant))
            {
                builder.Append(token);
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Removes soft hyphens, zero-width characters, the BOM and every control character other than
    /// tab and LF. For example, a, U+00AD, b and a tab gives "ab" followed by the tab, so a
    /// paragraph holding only soft hyphens has no visible text.
    /// </summary>
    private static string GetVisibleText(string original)
    {
        var builder = new System.Text.StringBuilder(original.Length);
        foreach (var character in original)
        {
            if (character is '\u00AD' or '\u200B' or '\u200C' or '\u200D' or '\uFEFF')
            {
                continue;
            }
            if (char.GetUnicodeCategory(character) == UnicodeCategory.Control &&
                character is not '\t' and not '\n')
            {
                continue;
            }
            builder.Append(character);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Returns the first 160 characters of the text, or the whole text if it is shorter; the anchor
    /// hash is taken over its normalized form.
    /// </summary>
    private static string MakeAnchor(string text)
    {
        return text.Length <= 160 ? text : text[..160];
    }

    /// <summary>
    /// Builds paragraph and container ids. The id is the w14 paraId when present, else the textId,
    /// else the identity, structural path and the first 16 hex digits of the normalized text hash.
    /// Ids built from paraId or textId omit the path, so moving the paragraph does not change them.
    /// Path-based ids change when earlier same-named siblings are inserted or the text is edited.
    /// </summary>
    private static string BuildNodeId(
        PartDescriptor descriptor,
        string path,
        string paragraphId,
        string textId,
        string normalized)
    {
        if (!string.IsNullOrWhiteSpace(paragraphId))
        {
            return descriptor.Identity + "/Paragraph/ParaId:" + paragraphId;
        }
        if (!string.IsNullOrWhiteSpace(textId))
        {
            return descriptor.Identity + "/Paragraph/TextId:" + textId;
        }
        var hash = ComputeHash(normalized);
        return $"{descriptor.Identity}/{path}/Text:{hash[..16]}";
    }

    /// <summary>
    /// Run and token ids always combine the part identity, part URI, structural path and hash
    /// prefix, so two runs with identical text are told apart by their paths.
    /// </summary>
    private static string BuildChildNodeId(
        PartDescriptor descriptor,
        DocumentIndexNode paragraph,
        string path,
        string normalized)
    {
        var hash = ComputeHash(normalized);
        return $"{descriptor.Identity}/PartUri:{descriptor.PartUri}/{path}/Text:{hash[..16]}";
    }

    /// <summary>
    /// Builds a slash-separated path from just below the part root down to the element. Each step
    /// is the local name with its zero-based position among earlier siblings of the same name and
    /// namespace, for example body[0]/p[3]/r[1]/t[0]. The root itself is left out.
    /// </summary>
    private static string GetStructuralPath(OpenXmlElement root, OpenXmlElement element)
    {
        var parts = new Stack<string>();
        for (OpenXmlElement? current = element;
             current is not null && !ReferenceEquals(current, root);
             current = current.Parent)
        {
            var ordinal = 0;
            if (current.Parent is not null)
            {
                foreach (var sibling in current.Parent.ChildElements)
                {
                    if (ReferenceEquals(sibling, current))
                    {
                        break;
                    }
                    if (sibling.LocalName == current.LocalName &&
                        sibling.NamespaceUri == current.NamespaceUri)
                    {
                        ordinal++;
                    }
                }
            }
            parts.Push($"{current.LocalName}[{ordinal}]");
        }
        return string.Join('/', parts);
    }

    /// <summary>
    /// Returns the first attribute that matches the local name, ignoring case, in exactly the given
    /// namespace, or empty when none matches.
    /// </summary>
    private static string GetAttributeValue(
        OpenXmlElement element,
        string localName,
        string namespaceUri)
    {
        foreach (var attribute in element.GetAttributes())
        {
            if (string.Equals(
                    attribute.LocalName,
                    localName,
                    StringComparison.OrdinalIgnoreCase) &&
                string.Equals(
                    attribute.NamespaceUri,
                    namespaceUri,
                    StringComparison.Ordinal))
            {
                return attribute.Value ?? string.Empty;
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Zero-based position among siblings of the same type T only, so a row's index ignores the
    /// table's property and grid elements. It returns -1 when there is no parent.
    /// </summary>
    private static int IndexAmongSiblings<T>(T element)
        where T : OpenXmlElement
    {
        var index = 0;
        foreach (var sibling in element.Parent?.Elements<T>() ?? [])
        {
            if (ReferenceEquals(sibling, element))
            {
                return index;
            }
            index++;
        }
        return -1;
    }

    /// <summary>
    /// Returns -1 if the paragraph does not sit directly in this cell.
    /// </summary>
    private static int GetCellParagraphIndex(
        TableCell cell,
        Paragraph paragraph)
    {
        var index = 0;
        foreach (var candidate in cell.Descendants<Paragraph>())
        {
            if (!ReferenceEquals(candidate.Ancestors<TableCell>().FirstOrDefault(), cell))
            {
                continue;
            }
            if (ReferenceEquals(candidate, paragraph))
            {
                return index;
            }
            index++;
        }
        return -1;
    }

    /// <summary>
    /// Checks the ancestors only, not the element itself, for VML text boxes, text-box content or a
    /// DrawingML txbx, matched by local name.
    /// </summary>
    private static bool IsInsideTextBox(OpenXmlElement element)
    {
        return element.Ancestors().Any(ancestor =>
            ancestor.LocalName is "txbxContent" or "textbox" or "txbx");
    }

    /// <summary>
    /// True for an explicit page-type break or a last-rendered page break marker anywhere inside
    /// the element. Line and column breaks do not count.
    /// </summary>
    private static bool HasPageBreak(OpenXmlElement element)
    {
        return element.Descendants<Break>().Any(br =>
                   br.Type?.Value == BreakValues.Page) ||
               element.Descendants<LastRenderedPageBreak>().Any();
    }

    /// <summary>
    /// True for DrawingML drawings, VML pictures, or any descendant named imagedata, graphic or
    /// object in any namespace.
    /// </summary>
    private static bool HasImage(OpenXmlElement element)
    {
        return element.Descendants<Drawing>().Any() ||
               element.Descendants<DocumentFormat.OpenXml.Wordprocessing.Picture>().Any() ||
               element.Descendants().Any(item => item.LocalName is
                   "imagedata" or "graphic" or "object");
    }

    /// <summary>
    /// True for field instructions, simple fields, or instrText and fldChar elements matched by
    /// local name anywhere inside the element.
    /// </summary>
    private static bool HasFieldCode(OpenXmlElement element)
    {
        return element.Descendants<FieldCode>().Any() ||
               element.Descendants<SimpleField>().Any() ||
               element.Descendants().Any(item => item.LocalName is "instrText" or "fldChar");
    }

    /// <summary>
    /// Only w:t and DrawingML text count. Tabs, breaks and hyphen elements do not, so a paragraph
    /// holding only a tab has no visible text here.
    /// </summary>
    private static bool HasVisibleTextContent(OpenXmlElement element)
    {
        foreach (var text in element.Descendants<Text>())
        {
            if (GetVisibleText(text.Text ?? string.Empty).Length > 0)
            {
                return true;
            }
        }
        foreach (var text in element.Descendants<DocumentFormat.OpenXml.Drawing.Text>())
        {
            if (GetVisibleText(text.Text ?? string.Empty).Length > 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Any one of three tests is enough. The style id plus style name contains TOC or 目录; a field
    /// instruction contains PAGEREF, or TOC with a space on each side; or a hyperlink anchor starts
    /// with _Toc.
    /// </summary>
    private static bool IsTableOfContentsParagraph(
        Paragraph paragraph,
        Styles? styles)
    {
        var styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value ?? string.Empty;
        var style = FindStyle(styles, styleId);
        var styleName = styleId + " " + style?.StyleName?.Val?.Value;
        if (styleName.Contains("TOC", StringComparison.OrdinalIgnoreCase) ||
            styleName.Contains("目录", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // All field instructions of the paragraph are joined with single spaces before the two
        // substring checks.
        var fieldText = string.Join(' ',
            paragraph.Descendants<FieldCode>().Select(field => field.Text));
        if (fieldText.Contains("PAGEREF", StringComparison.OrdinalIgnoreCase) ||
            fieldText.Contains(" TOC ", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return paragraph.Descendants<Hyperlink>().Any(link =>
            (link.Anchor?.Value ?? string.Empty).StartsWith(
                "_Toc", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns 1 to 9 for a heading and 0 otherwise. A direct outline level from 0 to 8 wins and
    /// maps to 1 to 9; any other value falls through to the style chain. The chain is walked via
    /// BasedOn for at most 16 styles and stops on a repeated id, a missing style or an empty id.
    /// </summary>
    private static int ResolveHeadingLevel(
        Paragraph paragraph,
        Styles? styles)
    {
        var outline = paragraph.ParagraphProperties?.OutlineLevel?.Val;
        if (outline is not null)
        {
            var level = outline.Value;
            if (level is >= 0 and < 9)
            {
                return level + 1;
            }
        }

        var styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value ?? string.Empty;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var depth = 0; depth < 16 && !string.IsNullOrWhiteSpace(styleId) && seen.Add(styleId); depth++)
        {
            var style = FindStyle(styles, styleId);
            if (style is null)
            {
                break;
            }
            // Within each style, its outline level is checked before its name, using the same 0 to
            // 8 range.
            var styleOutline = style.StyleParagraphProperties?.OutlineLevel?.Val;
            if (styleOutline is not null)
            {
                var level = styleOutline.Value;
                if (level is >= 0 and < 9)
                {
                    return level + 1;
                }
            }
            // Name matching covers the forms Heading n and Headingn and the two 标题 forms, checked
            // from level 1 upward. Take a style MyTitle based on Heading2, with no outline levels:
            // MyTitle matches nothing, so the walk moves to Heading2, whose id matches Heading2
            // and gives level 2.
            var combined = styleId + " " + style.StyleName?.Val?.Value;
            for (var level = 1; level <= 9; level++)
            {
                if (combined.Contains($"Heading {level}", StringComparison.OrdinalIgnoreCase) ||
                    combined.Contains($"Heading{level}", StringComparison.OrdinalIgnoreCase) ||
                    combined.Contains($"标题 {level}", StringComparison.OrdinalIgnoreCase) ||
                    combined.Contains($"标题{level}", StringComparison.OrdinalIgnoreCase))
                {
                    return level;
                }
            }
            styleId = style.BasedOn?.Val?.Value ?? string.Empty;
        }
        return 0;
    }

    /// <summary>
    /// Searches the top-level style definitions linearly by id, ignoring case. It returns null when
    /// there is no styles part or no match.
    /// </summary>
    private static Style? FindStyle(Styles? styles, string styleId)
    {
        return styles?.Elements<DocumentFormat.OpenXml.Wordprocessing.Style>()
            .FirstOrDefault(style => string.Equals(
                style.StyleId?.Value,
                styleId,
                StringComparison.OrdinalIgnoreCase));
    }
}
