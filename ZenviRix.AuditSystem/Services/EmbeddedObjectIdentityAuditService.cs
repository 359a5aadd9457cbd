/*
 * Scans a Word package for identity markers outside the body text. It checks drawing name,
 * description and title attributes in the body, headers and footers, then each package part's file
 * name and embedded status, and searches image bytes for author, GPS or EXIF/XMP markers. Every
 * finding goes through Add, which drops repeats and gives it a package-level locator with no
 * character range. In Enhanced mode, a document with images but no image finding gets one
 * manual-review entry at the end.
 */
using System.Text;
using ZenviRix.AuditSystem.Models;
using DocumentFormat.OpenXml.Packaging;

namespace ZenviRix.AuditSystem.Services;

/// <summary>遍历文档部件中的对象/图片低置信度标识。</summary>
public static class EmbeddedObjectIdentityAuditService
{
    /// <summary>
    /// Matched as case-insensitive substrings, so a value containing several keywords still yields
    /// one finding per attribute or part.
    /// </summary>
    private static readonly string[] IdentityKeywords = ["有限公司", "集团", "公司", "company", "corp", "logo", "徽标", "标志", "单位"];

    public static IReadOnlyList<DetectedEntity> Detect(WordprocessingDocument document, EntityRuleSettings settings)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(settings);
        // Both switches must be on; otherwise an empty array is returned before the package is
        // read.
        if (!settings.EnableEntityDetection || !settings.CheckEmbeddedObjectMetadata)
            return Array.Empty<DetectedEntity>();

        var result = new List<DetectedEntity>();
        // Passed to Add as the dedup set; case-insensitive, so keys that differ only in letter
        // case count as one finding.
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Counts every image part, including ones whose stream fails to read; it is used only by
        // the Enhanced fallback.
        var imageCount = 0;

        foreach (var root in BuildRoots(document.MainDocumentPart))
        {
            var drawingTexts = root.Descendants()
                .Where(item => item.LocalName.Equals("docPr", StringComparison.OrdinalIgnoreCase)
                    || item.LocalName.Equals("cNvPr", StringComparison.OrdinalIgnoreCase)
                    || item.LocalName.Equals("shape", StringComparison.OrdinalIgnoreCase));
            foreach (var item in drawingTexts)
            {
                // OpenXML 保留图片名/替代文字，名称关键词只产生候选 Issue，不默认删除。
                foreach (var name in new[] { "name", "descr", "title", "alt" })
                {
                    // When the element lacks this attribute, FirstOrDefault gives a default
                    // attribute whose Value is null; it becomes an empty string and is skipped.
                    var attr = item.GetAttributes().FirstOrDefault(attribute => attribute.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase)).Value ?? string.Empty;
                    if (attr.Length > 0 && ContainsIdentityKeyword(attr))
                        Add(result, keys, EntityCategory.LogoText, attr, $"Drawing.{name}", "IDENTITY_IMAGE_LOGO_KEYWORD", EntityConfidence.High, false);
                }
            }
        }

        var parts = EnumerateParts(document).ToList();
        foreach (var part in parts)
        {
            // Unescaped so percent-encoded characters in a part name can match the keywords; the
            // embedded test below uses the raw URI instead.
            var uri = Uri.UnescapeDataString(part.Uri.ToString());
            var fileName = Path.GetFileName(uri);
            var isImage = part is ImagePart;
            // A part whose name also has a keyword yields two findings under different sources,
            // both kept.
            var isEmbedded = part.Uri.ToString().Contains("/embeddings/", StringComparison.OrdinalIgnoreCase)
                || part.GetType().Name.Contains("Embedded", StringComparison.OrdinalIgnoreCase);
            if (isImage) imageCount++;

            if (ContainsIdentityKeyword(fileName))
                Add(result, keys, isImage ? EntityCategory.LogoText : EntityCategory.OtherIdentityMarker, fileName, isImage ? "ImageFileName" : "RelationshipTargetFileName", isImage ? "IDENTITY_IMAGE_LOGO_KEYWORD" : "IDENTITY_EMBEDDED_OBJECT_NAME", EntityConfidence.High, false);
            if (isEmbedded)
                Add(result, keys, EntityCategory.OtherIdentityMarker, fileName, "EmbeddedObjectName", "IDENTITY_EMBEDDED_OBJECT_NAME", EntityConfidence.High, false);

            if (!isImage) continue;
            byte[] bytes;
            // Any failure to open or copy the stream skips the metadata check for that image
            // without reporting it.
            try { using var source = part.GetStream(FileMode.Open, FileAccess.Read); using var target = new MemoryStream(); source.CopyTo(target); bytes = target.ToArray(); }
            catch { continue; }
            // Latin1 maps each byte to one char, so ASCII marker names are found in any binary
            // image.
            var text = Encoding.Latin1.GetString(bytes);
            var author = ContainsAny(text, "Artist", "Author", "Creator", "Copyright", "dc:creator", "photoshop:AuthorsPosition");
            var gps = ContainsAny(text, "GPSLatitude", "GPSLongitude", "GPSInfo", "exif:GPS");
            var exif = ContainsAny(text, "xmpmeta", "XMP", "Exif");
            // The messages are fixed text, so dedup keeps at most one author finding and one GPS
            // finding per document, however many images carry them.
            if (author) Add(result, keys, EntityCategory.OtherIdentityMarker, "检测到作者或版权元数据", "ImageMetadata.Author", "IDENTITY_IMAGE_METADATA", EntityConfidence.High, false);
            if (gps) Add(result, keys, EntityCategory.OtherIdentityMarker, "检测到GPS元数据", "ImageMetadata.GPS", "IDENTITY_IMAGE_METADATA", EntityConfidence.High, false);
            // Reported only when neither specific finding fired for this image.
            if (exif && !author && !gps) Add(result, keys, EntityCategory.OtherIdentityMarker, "检测到EXIF/XMP元数据", "ImageMetadata", "IDENTITY_IMAGE_METADATA", EntityConfidence.High, false);
        }

        // Logo-keyword hits from drawing attributes also suppress this fallback.
        if (settings.DetectionMode == EntityDetectionMode.Enhanced && imageCount > 0 && !result.Any(item => item.MatchedRuleId is "IDENTITY_IMAGE_METADATA" or "IDENTITY_IMAGE_LOGO_KEYWORD"))
            Add(result, keys, EntityCategory.LogoText, "图片可能包含企业标识，建议人工核查。", "ImageVisualManualReview", "IDENTITY_SUSPECTED_ENTITY", EntityConfidence.Medium, true);
        return result;
    }

    /// <summary>
    /// The key joins rule, source and text with '|'. The same text from two sources is kept twice,
    /// but a second image named company_logo.png in another folder is dropped.
    /// </summary>
    private static void Add(ICollection<DetectedEntity> result, ISet<string> keys, EntityCategory category, string text, string source, string ruleId, EntityConfidence confidence, bool manual)
    {
        var key = string.Join('|', ruleId, source, text);
        if (!keys.Add(key)) return;
        result.Add(new DetectedEntity
        {
            Category = category,
            OriginalText = text,
            NormalizedText = text,
            SourcePart = source,
            NodeId = $"PACKAGE|{source.ToUpperInvariant()}",
            Locator = new DocumentLocator
            {
                NodeId = $"PACKAGE|{source.ToUpperInvariant()}",
                SourcePart = source,
                ElementType = "Document",
                StructuralPath = $"/package/objects/{source}",
                RuleId = ruleId,
                IssueCode = $"{ruleId}_DETECTED",
                Confidence = LocationConfidence.Exact,
                FailureReason = "对象元数据问题没有正文字符范围。"
            },
            Confidence = confidence,
            DetectionSource = source,
            MatchedRuleId = ruleId,
            ContextText = text,
            RequiresManualReview = manual,
            DisplayText = text,
            TargetType = "Document"
        });
    }

    /// <summary>
    /// Yields the body, then each header, then each footer; a null main part or null root yields
    /// nothing.
    /// </summary>
    private static IEnumerable<DocumentFormat.OpenXml.OpenXmlElement> BuildRoots(MainDocumentPart? mainPart)
    {
        if (mainPart?.Document is not null) yield return mainPart.Document;
        foreach (var part in mainPart?.HeaderParts ?? Enumerable.Empty<HeaderPart>())
            if (part.Header is not null) yield return part.Header;
        foreach (var part in mainPart?.FooterParts ?? Enumerable.Empty<FooterPart>())
            if (part.Footer is not null) yield return part.Footer;
    }

    private static IEnumerable<OpenXmlPart> EnumerateParts(WordprocessingDocument document)
    {
        var pending = new Queue<OpenXmlPart>(document.Parts.Select(pair => pair.OpenXmlPart));
        // Reference equality yields a part shared by several parents once and ends any cycle.
        var visited = new HashSet<OpenXmlPart>(ReferenceEqualityComparer.Instance);
        while (pending.Count > 0)
        {
            var part = pending.Dequeue();
            if (!visited.Add(part)) continue;
            yield return part;
            foreach (var child in part.Parts) pending.Enqueue(child.OpenXmlPart);
        }
    }

    private static bool ContainsIdentityKeyword(string value) => IdentityKeywords.Any(keyword => value.Contains(keyword, StringComparison.OrdinalIgnoreCase));
    private static bool ContainsAny(string value, params string[] terms) => terms.Any(term => value.Contains(term, StringComparison.OrdinalIgnoreCase));
}
