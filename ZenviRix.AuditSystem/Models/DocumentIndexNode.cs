/*
 * Describes one indexed element of a Word document: its identifiers and source part, its place in
 * the structure (paragraph, heading, table, row, cell and run positions), its text in original,
 * normalized and visible forms, region and content flags, and the live OpenXML element. Index
 * positions default to -1 until a position is assigned, while HeadingLevel, NestedTableLevel and
 * CharacterLength default to 0. Most properties are init-only; the anchor, prefix and suffix
 * texts, the anchor hash and TextRanges have internal setters so code in the same assembly can
 * fill them after the node is created.
 */
using DocumentFormat.OpenXml;

namespace ZenviRix.AuditSystem.Models;

public sealed class DocumentIndexNode
{
    public string NodeId { get; init; } = string.Empty;

    public string SourcePart { get; init; } = string.Empty;

    public string PartRelationshipId { get; init; } = string.Empty;

    public string ElementType { get; init; } = string.Empty;

    public string ParentNodeId { get; init; } = string.Empty;

    public string StructuralPath { get; init; } = string.Empty;

    public string ParagraphId { get; init; } = string.Empty;

    public string TextId { get; init; } = string.Empty;

    /// <summary>
    /// -1 here and on the other index properties means no position has been assigned for that axis.
    /// </summary>
    public int GlobalOrder { get; init; } = -1;

    public int ParagraphIndex { get; init; } = -1;

    public int BodyParagraphIndex { get; init; } = -1;

    public int VisibleBodyParagraphIndex { get; init; } = -1;

    public int HeadingLevel { get; init; }

    public int HeadingSequence { get; init; } = -1;

    public string HeadingText { get; init; } = string.Empty;

    public int TableIndex { get; init; } = -1;

    public int NestedTableLevel { get; init; }

    public string ParentTableNodeId { get; init; } = string.Empty;

    public string ParentCellNodeId { get; init; } = string.Empty;

    public string TablePath { get; init; } = string.Empty;

    public int RowIndex { get; init; } = -1;

    public int CellIndex { get; init; } = -1;

    public int CellParagraphIndex { get; init; } = -1;

    public int RunIndex { get; init; } = -1;

    /// <summary>
    /// Together with CharacterLength this gives the node's range inside its paragraph, which the
    /// snapshot builder uses to build run locators.
    /// </summary>
    public int CharacterStart { get; init; } = -1;

    public int CharacterLength { get; init; }

    public string OriginalText { get; init; } = string.Empty;

    public string NormalizedText { get; init; } = string.Empty;

    public string VisibleText { get; init; } = string.Empty;

    /// <summary>
    /// Internal setter: this value can be filled in after construction, unlike the init-only text
    /// fields above.
    /// </summary>
    public string AnchorText { get; internal set; } = string.Empty;

    public string PrefixText { get; internal set; } = string.Empty;

    public string SuffixText { get; internal set; } = string.Empty;

    public string TextHash { get; init; } = string.Empty;

    public string AnchorTextHash { get; internal set; } = string.Empty;

    public bool IsInTable { get; init; }

    public bool IsInToc { get; init; }

    public DocumentRegionType RegionType { get; init; }

    public bool IsTocEntry { get; init; }

    public int TocLevel { get; init; }

    public bool IsInsideTocField { get; init; }

    public bool IsInsideTocContentControl { get; init; }

    public bool HasPagerefStructure { get; init; }

    public bool IsInHeader { get; init; }

    public bool IsInFooter { get; init; }

    public bool IsInTextBox { get; init; }

    public bool IsBlankParagraph { get; init; }

    public bool IsStructuralBlankParagraph { get; init; }

    public BlankParagraphKind BlankParagraphKind { get; init; }

    public string BlankParagraphReason { get; init; } = string.Empty;

    public bool HasSectionProperties { get; init; }

    public bool HasPageBreak { get; init; }

    public bool HasImage { get; init; }

    public bool HasFieldCode { get; init; }

    public string StyleId { get; init; } = string.Empty;

    public string StyleName { get; init; } = string.Empty;

    public bool HasVisibleText { get; init; }

    /// <summary>
    /// Defaults to an empty List exposed as a read-only list; the internal setter lets the whole
    /// list be replaced later.
    /// </summary>
    public IReadOnlyList<DocumentTextRange> TextRanges { get; internal set; } = new List<DocumentTextRange>();

    /// <summary>
    /// The null-forgiving default leaves this null unless an initializer supplies it; the snapshot
    /// builder type-checks it with pattern matching before use.
    /// </summary>
    public OpenXmlElement Element { get; init; } = null!;
}
