/*
 * Contract for gathering text segments from image nodes of an open Word package, with the audit
 * index at hand. It returns a read-only list and takes a cancellation token.
 */
using ZenviRix.AuditSystem.Models;
using DocumentFormat.OpenXml.Packaging;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// 图片文字提供器。
/// </summary>
public interface IEntityImageOcrTextProvider
{
    IReadOnlyList<ImageTextSegment> Collect(
        WordprocessingDocument document,
        IReadOnlyList<DocumentIndexNode> imageNodes,
        DocumentAuditIndex documentIndex,
        CancellationToken cancellationToken);
}
