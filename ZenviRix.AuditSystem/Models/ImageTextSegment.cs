/*
 * An init-only record of one piece of text taken from an image. It defaults to Medium confidence,
 * the Image source type and an empty locator.
 */
namespace ZenviRix.AuditSystem.Models;

/// <summary>图片或 OCR 可能承载的文字片段。</summary>
public sealed class ImageTextSegment
{
    public string Id { get; init; } = string.Empty;
    public string Text { get; init; } = string.Empty;
    /// <summary>
    /// May be null, so the segment does not require a page number.
    /// </summary>
    public int? PageNumber { get; init; }
    public int ImageIndex { get; init; }
    public EntityConfidence Confidence { get; init; } = EntityConfidence.Medium;
    public EntityTextSourceType SourceType { get; init; } = EntityTextSourceType.Image;
    public DocumentLocator Locator { get; init; } = new();
}
