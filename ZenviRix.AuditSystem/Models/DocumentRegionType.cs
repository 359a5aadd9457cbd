/*
 * Body is zero, so a region left unset counts as body rather than a table-of-contents part.
 */
namespace ZenviRix.AuditSystem.Models;

/// <summary>文档主体或目录区域类型。</summary>
public enum DocumentRegionType
{
    Body,
    TocRegion,
    TocEntry,
    TocField,
    TocContentControl
}
