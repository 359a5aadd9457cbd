/*
 * Builds the flat list of text segments that entity recognition scans in a Word document, in three
 * stages. First come the indexed paragraph nodes in GlobalOrder, reusing locators created by the
 * audit index. Next come comment paragraphs read directly from the comments part, with locators
 * built here and GlobalOrder values starting at the index's node count. Last, when an OCR provider
 * is supplied, come image texts, whose provider locators are rewritten to describe the recognized
 * text. Cancellation is checked once per node, comment, paragraph and image segment. The comment
 * stage is a lazy iterator, so its work and checks run while AddRange consumes it.
 */
using ZenviRix.AuditSystem.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// 收集实体识别服务可处理的文档文本段。
/// </summary>
public static class EntityTextSegmentCollector
{
    /// <summary>
    /// 从现有审计索引收集有定位信息的文本，并补充未建立检查点的批注文本。
    /// </summary>
    /// <param name="document">主文档。</param>
    /// <param name="mainDocumentPart">主文档部件。</param>
    /// <param name="documentIndex">文档索引。</param>
    /// <param name="cancellationToken">取消标记。</param>
    /// <returns>实体识别文本段列表。</returns>
    public static IReadOnlyList<EntityTextSegment> Collect(
        WordprocessingDocument document,
        MainDocumentPart mainDocumentPart,
        DocumentAuditIndex documentIndex,
        CancellationToken cancellationToken = default,
        IEntityImageOcrTextProvider? imageOcrProvider = null)
    {
        // document is used only by the OCR provider, but it is required even when no provider is
        // given.
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(mainDocumentPart);
        ArgumentNullException.ThrowIfNull(documentIndex);

        List<EntityTextSegment> segments = [];
        // Empty OriginalText is skipped, but whitespace-only text is kept; image text, by
        // contrast, is filtered with IsNullOrWhiteSpace.
        foreach (DocumentIndexNode node in documentIndex.ParagraphNodes.OrderBy(item => item.GlobalOrder))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!string.IsNullOrEmpty(node.OriginalText))
            {
                segments.Add(CreateIndexedSegment(documentIndex, node));
            }
        }

        // The offset is the count of all index nodes, not just paragraph nodes, so comment
        // GlobalOrder values begin at that count.
        segments.AddRange(CollectCommentSegments(mainDocumentPart, documentIndex.Nodes.Count, cancellationToken));

        if (imageOcrProvider is not null)
        {
            // Only nodes whose ElementType is "Drawing" or "VMLPicture" are offered to the
            // provider.
            IReadOnlyList<ImageTextSegment> imageSegments = imageOcrProvider.Collect(
                document,
                documentIndex.Nodes.Where(node => node.ElementType is "Drawing" or "VMLPicture").ToArray(),
                documentIndex,
                cancellationToken);
            foreach (ImageTextSegment imageSegment in imageSegments)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Provider results with any other source type or with blank text are dropped.
                if (imageSegment.SourceType == EntityTextSourceType.Image && !string.IsNullOrWhiteSpace(imageSegment.Text))
                {
                    segments.Add(CreateImageOcrSegment(imageSegment));
                }
            }
        }

        return segments;
    }

    private static EntityTextSegment CreateIndexedSegment(DocumentAuditIndex documentIndex, DocumentIndexNode node)
    {
        // Negative table, row or cell indexes on the node become null, so a body paragraph with
        // TableIndex -1 reports no table. PageIndex is left null for indexed text.
        return new EntityTextSegment
        {
            Text = node.OriginalText,
            SourceType = ResolveSourceType(node),
            DocumentLocation = documentIndex.CreateLocator(
                node,
                characterStart: -1,
                characterLength: 0,
                confidence: LocationConfidence.Exact),
            PageIndex = null,
            TableIndex = node.TableIndex < 0 ? null : node.TableIndex,
            RowIndex = node.RowIndex < 0 ? null : node.RowIndex,
            ColumnIndex = node.CellIndex < 0 ? null : node.CellIndex,
            Confidence = EntityConfidence.High
        };
    }

    private static EntityTextSegment CreateImageOcrSegment(ImageTextSegment segment)
    {
        // Every following assignment targets the locator returned by Clone rather than
        // segment.Locator itself.
        DocumentLocator locator = segment.Locator.Clone();
        // A blank source part defaults to "Image"; a non-blank one is kept.
        locator.SourcePart = string.IsNullOrWhiteSpace(locator.SourcePart) ? "Image" : locator.SourcePart;
        locator.ElementType = "ImageOcrText";
        locator.ImageTextSegmentId = segment.Id;
        // A missing page number becomes -1 in the locator, while the segment's PageIndex stays
        // null.
        locator.PageNumber = segment.PageNumber ?? -1;
        locator.ImageIndex = segment.ImageIndex;
        locator.CharacterStart = 0;
        locator.CharacterLength = segment.Text.Length;
        locator.OriginalText = segment.Text;
        locator.VisibleText = segment.Text;
        // The anchor is the first 80 characters, so a 200-character OCR text anchors on characters
        // 0 to 79.
        locator.AnchorText = segment.Text.Length <= 80 ? segment.Text : segment.Text[..80];
        locator.NormalizedText = DocumentAuditIndexBuilder.NormalizeForMatching(segment.Text);
        locator.TextHash = DocumentAuditIndexBuilder.ComputeHash(locator.NormalizedText);
        // The anchor hash is computed over the normalized anchor, separately from the full-text
        // hash.
        locator.AnchorTextHash = DocumentAuditIndexBuilder.ComputeHash(DocumentAuditIndexBuilder.NormalizeForMatching(locator.AnchorText));
        locator.Confidence = LocationConfidence.High;
        return new EntityTextSegment
        {
            Text = segment.Text,
            SourceType = EntityTextSourceType.Image,
            DocumentLocation = locator,
            PageIndex = segment.PageNumber,
            TableIndex = null,
            RowIndex = null,
            ColumnIndex = null,
            Confidence = segment.Confidence
        };
    }

    private static EntityTextSourceType ResolveSourceType(DocumentIndexNode node)
    {
        // Header is checked before footer, and both before table, so a table cell inside a header
        // reports Header.
        if (node.IsInHeader)
        {
            return EntityTextSourceType.Header;
        }

        if (node.IsInFooter)
        {
            return EntityTextSourceType.Footer;
        }

        return node.IsInTable ? EntityTextSourceType.TableCell : EntityTextSourceType.Paragraph;
    }

    private static IEnumerable<EntityTextSegment> CollectCommentSegments(
        MainDocumentPart mainDocumentPart,
        int globalOrderOffset,
        CancellationToken cancellationToken)
    {
        WordprocessingCommentsPart? commentsPart = mainDocumentPart.WordprocessingCommentsPart;
        Comments? comments = commentsPart?.Comments;
        // A document without a comments part or its root element yields no comment segments.
        if (comments is null || commentsPart is null)
        {
            yield break;
        }

        // An empty relationship id is recorded when the main part cannot supply one.
        string relationshipId = GetRelationshipId(mainDocumentPart, commentsPart);
        // Reference equality gives two tables with identical content distinct indexes. Numbering
        // starts at 0 and runs across all comments in encounter order.
        Dictionary<Table, int> tableIndexes = new(ReferenceEqualityComparer.Instance);
        int nextTableIndex = 0;
        int commentIndex = 0;
        int segmentOrder = 0;

        foreach (Comment comment in comments.Elements<Comment>())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // When a comment has no Id, its position among comments stands in for the node id.
            string commentId = comment.Id?.Value ?? commentIndex.ToString();
            int paragraphIndex = 0;
            // Descendants also reaches paragraphs nested inside tables in the comment.
            foreach (Paragraph paragraph in comment.Descendants<Paragraph>())
            {
                cancellationToken.ThrowIfCancellationRequested();
                string text = paragraph.InnerText;
                // Empty paragraphs still advance paragraphIndex, so indexes reflect position
                // within the comment. segmentOrder is not advanced, so GlobalOrder stays dense.
                // For example, with paragraphs "A", "", "B", the segment for "B" has paragraph
                // index 2 and segment order 1.
                if (string.IsNullOrEmpty(text))
                {
                    paragraphIndex++;
                    continue;
                }

                // The first ancestor is the nearest enclosing table, so a paragraph in a nested
                // table takes the inner table's index.
                Table? table = paragraph.Ancestors<Table>().FirstOrDefault();
                int? tableIndex = null;
                if (table is not null)
                {
                    if (!tableIndexes.TryGetValue(table, out int resolvedTableIndex))
                    {
                        resolvedTableIndex = nextTableIndex++;
                        tableIndexes.Add(table, resolvedTableIndex);
                    }

                    tableIndex = resolvedTableIndex;
                }

                TableRow? row = paragraph.Ancestors<TableRow>().FirstOrDefault();
                TableCell? cell = paragraph.Ancestors<TableCell>().FirstOrDefault();
                // The structural path uses the comment's position, while the node id below uses
                // its Id, so the two can differ.
                string structuralPath = $"/comments/comment[{commentIndex}]/paragraph[{paragraphIndex}]";
                string normalizedText = DocumentAuditIndexBuilder.NormalizeForMatching(text);
                string nodeId = $"Comment:{commentId}:{paragraphIndex}";
                // GlobalOrder is offset plus segmentOrder; with an offset of 120, the third
                // emitted comment segment gets 122. Sibling indexes stay -1 in the locator but
                // become null on the segment.
                yield return new EntityTextSegment
                {
                    Text = text,
                    SourceType = EntityTextSourceType.Comment,
                    DocumentLocation = new DocumentLocator
                    {
                        NodeId = nodeId,
                        SourcePart = "Comments",
                        PartRelationshipId = relationshipId,
                        ElementType = "Paragraph",
                        StructuralPath = structuralPath,
                        GlobalOrder = globalOrderOffset + segmentOrder,
                        ParagraphIndex = paragraphIndex,
                        TableIndex = tableIndex ?? -1,
                        RowIndex = GetSiblingIndex(row),
                        CellIndex = GetSiblingIndex(cell),
                        CharacterStart = 0,
                        CharacterLength = text.Length,
                        OriginalText = text,
                        NormalizedText = normalizedText,
                        VisibleText = text,
                        AnchorText = MakeAnchor(text),
                        TextHash = DocumentAuditIndexBuilder.ComputeHash(normalizedText),
                        AnchorTextHash = DocumentAuditIndexBuilder.ComputeHash(
                            DocumentAuditIndexBuilder.NormalizeForMatching(MakeAnchor(text))),
                        Confidence = LocationConfidence.High
                    },
                    PageIndex = null,
                    TableIndex = tableIndex,
                    RowIndex = ToNullableIndex(GetSiblingIndex(row)),
                    ColumnIndex = ToNullableIndex(GetSiblingIndex(cell)),
                    Confidence = EntityConfidence.High
                };
                // These counters advance only when the consumer requests the next segment, because
                // they follow the yield.
                paragraphIndex++;
                segmentOrder++;
            }

            commentIndex++;
        }
    }

    private static string GetRelationshipId(MainDocumentPart mainDocumentPart, OpenXmlPart part)
    {
        try
        {
            return mainDocumentPart.GetIdOfPart(part);
        }
        catch (ArgumentOutOfRangeException)
        {
            // GetIdOfPart throws ArgumentOutOfRangeException for an unrelated part; that case maps
            // to an empty id.
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns the element's position among same-type siblings under its parent, for example 2 for
    /// the third row of a table. It returns -1 for a null or parentless element.
    /// </summary>
    private static int GetSiblingIndex<T>(T? element) where T : OpenXmlElement
    {
        if (element?.Parent is null)
        {
            return -1;
        }

        int index = 0;
        foreach (T candidate in element.Parent.Elements<T>())
        {
            if (ReferenceEquals(candidate, element))
            {
                return index;
            }

            index++;
        }

        return -1;
    }

    private static int? ToNullableIndex(int value)
    {
        return value < 0 ? null : value;
    }

    private static string MakeAnchor(string text)
    {
        // Applies the same 80-character cut as the image anchor, so comment and OCR anchors are
        // built the same way.
        return text.Length <= 80 ? text : text[..80];
    }
}
