/*
 * Four export output kinds; CommentWord is zero and the default.
 */
namespace ZenviRix.AuditSystem.Models;

public enum ExportFileKind
{
    CommentWord,
    WordSummary,
    ExcelSummary,
    HtmlSummary
}
