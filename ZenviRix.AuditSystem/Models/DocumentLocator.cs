/*
 * Pins a finding to a place in a document, mirroring the position and text fields of
 * DocumentIndexNode and adding page, image segment, location confidence and the rule, issue code
 * and failure reason. Unlike the index node, every property has a public setter, so a copy from
 * Clone can be adjusted without changing the original. BuildLocationKey turns the part, node,
 * image segment, character range and rule into one string key.
 */
namespace ZenviRix.AuditSystem.Models;

public sealed class DocumentLocator
{
    public string NodeId { get; set; } = string.Empty;

    public string SourcePart { get; set; } = string.Empty;

    public string PartRelationshipId { get; set; } = string.Empty;

    public string ElementType { get; set; } = string.Empty;

    public string StructuralPath { get; set; } = string.Empty;

    public string ParagraphId { get; set; } = string.Empty;

    public string TextId { get; set; } = string.Empty;

    public int GlobalOrder { get; set; } = -1;

    public int ParagraphIndex { get; set; } = -1;

    public int BodyParagraphIndex { get; set; } = -1;

    public int VisibleBodyParagraphIndex { get; set; } = -1;

    public int HeadingLevel { get; set; }

    public int HeadingSequence { get; set; } = -1;

    public string HeadingText { get; set; } = string.Empty;

    public int TableIndex { get; set; } = -1;

    public int NestedTableLevel { get; set; }

    public string ParentTableNodeId { get; set; } = string.Empty;

    public string ParentCellNodeId { get; set; } = string.Empty;

    public string TablePath { get; set; } = string.Empty;

    public int RowIndex { get; set; } = -1;

    public int CellIndex { get; set; } = -1;

    public int CellParagraphIndex { get; set; } = -1;

    public int PageNumber { get; set; } = -1;

    public int ImageIndex { get; set; } = -1;

    public string ImageTextSegmentId { get; set; } = string.Empty;

    public int RunIndex { get; set; } = -1;

    public int CharacterStart { get; set; } = -1;

    public int CharacterLength { get; set; }

    /// <summary>
    /// The IsPreciselyLocated check below depends on this value.
    /// </summary>
    public LocationConfidence Confidence { get; set; }

    public string OriginalText { get; set; } = string.Empty;

    public string NormalizedText { get; set; } = string.Empty;

    public string VisibleText { get; set; } = string.Empty;

    public string AnchorText { get; set; } = string.Empty;

    public string PrefixText { get; set; } = string.Empty;

    public string SuffixText { get; set; } = string.Empty;

    public string TextHash { get; set; } = string.Empty;

    public string AnchorTextHash { get; set; } = string.Empty;

    public string RuleId { get; set; } = string.Empty;

    public string IssueCode { get; set; } = string.Empty;

    public string FailureReason { get; set; } = string.Empty;

    /// <summary>
    /// Only Exact and High count as precise; any other confidence means the range may not point
    /// at the exact characters.
    /// </summary>
    public bool IsPreciselyLocated => Confidence is LocationConfidence.Exact or LocationConfidence.High;

    public string BuildLocationKey()
    {
        // A blank or whitespace RuleId becomes "UNSPECIFIED" and any other RuleId is trimmed, so "
        // R1 " and "R1" give the same key; SourcePart and NodeId are used as they are.
        var ruleKey = string.IsNullOrWhiteSpace(RuleId) ? "UNSPECIFIED" : RuleId.Trim();
        // Example: SourcePart "main", NodeId "n5", an empty image segment, start 3, length 4 and a
        // blank RuleId give "main|n5||3|4|UNSPECIFIED"; the same range under two different rules
        // gets two different keys.
        return string.Join(
            "|",
            SourcePart,
            NodeId,
            ImageTextSegmentId,
            CharacterStart,
            CharacterLength,
            ruleKey);
    }

    public DocumentLocator Clone()
    {
        // MemberwiseClone copies each property value into a new locator, and because strings are
        // immutable, setting a string on the copy leaves the original unchanged.
        return (DocumentLocator)MemberwiseClone();
    }
}
