/*
 * Marks an audit issue as coming from image OCR text, but only when the locator's ElementType is
 * exactly "ImageOcrText": Apply then sets source and target types, a readable location, page and
 * image numbers, confidence, and extends the detection source.
 */
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

internal static class ImageOcrIdentityIssueSupport
{
    public static bool IsImage(EntityTextSourceType sourceType)
    {
        return sourceType == EntityTextSourceType.Image;
    }

    public static void Apply(AuditIssue issue, DocumentLocator location, EntityConfidence ocrConfidence)
    {
        if (!IsImageSource(location))
        {
            return;
        }

        issue.SourceType = "Image";
        issue.TargetType = "ImageOcrText";
        issue.Location = BuildLocation(location);
        // Page and image numbers of zero or less are stored as null.
        issue.PageNumber = location.PageNumber > 0 ? location.PageNumber : null;
        issue.ImageIndex = location.ImageIndex > 0 ? location.ImageIndex : null;
        issue.OcrConfidence = ocrConfidence;
        // "Rule" becomes "Rule.ImageOcr"; a null or empty source becomes "EntityV2.ImageOcr".
        issue.DetectionSource = string.IsNullOrEmpty(issue.DetectionSource)
            ? "EntityV2.ImageOcr"
            : $"{issue.DetectionSource}.ImageOcr";
    }

    public static string BuildLocation(DocumentLocator location)
    {
        // Page 3, image 2 gives "第3页 第2张图片"; a page without a positive image index falls through
        // to "图片文字".
        if (location.PageNumber > 0 && location.ImageIndex > 0)
        {
            return $"第{location.PageNumber}页 第{location.ImageIndex}张图片";
        }

        if (location.ImageIndex > 0)
        {
            return $"第{location.ImageIndex}张图片";
        }

        return "图片文字";
    }

    private static bool IsImageSource(DocumentLocator location)
    {
        return string.Equals(location.ElementType, "ImageOcrText", StringComparison.Ordinal);
    }
}
