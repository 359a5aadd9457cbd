namespace ZenviRix.AuditSystem.Models;

/// <summary>
/// Kinds of text node an entity can be found in; the names are the target types that
/// EntityDetectionService.GetTargetType gives.
/// </summary>
public enum DocumentNodeKind
{
    DocumentParagraph,
    TableCellParagraph,
    HeaderParagraph,
    FooterParagraph,
    FootnoteParagraph,
    EndnoteParagraph
}
