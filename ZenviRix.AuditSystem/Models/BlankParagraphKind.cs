/*
 * NotBlank is the zero default, so an unset kind reads as non-blank, and UnknownBlankParagraph
 * comes last.
 */
namespace ZenviRix.AuditSystem.Models;

/// <summary>空段落结构类型。</summary>
public enum BlankParagraphKind
{
    NotBlank, RealBlankParagraph, StructuralBlankParagraph, SectionBreakParagraph,
    PageBreakParagraph, ImageAnchorParagraph, FinalTableTrailingParagraph,
    CellStructuralParagraph, TableMergeContinuationParagraph, FinalCellParagraph,
    NestedTableStructuralParagraph, TechnicalAnchorParagraph, UnknownBlankParagraph
}
