/*
 * Audits the pictures in a Word package against image rules and appends what it finds to a shared
 * result. Audit first gathers every picture from the body, then from each header part and each
 * footer part. It reads both DrawingML blips and VML imagedata into ImageOccurrence records,
 * numbered within each area. One document-level policy check runs on the whole list. Page geometry
 * is then computed once, and each picture goes through the color, overflow, link,
 * alternative-text, title, header/footer, logo-keyword and embedded-metadata checks in that order.
 * Every finding goes through AddIssue, and when an index is supplied only the issues added by this
 * call are given locations.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ZenviRix.AuditSystem.Models;
using DrawingElement = DocumentFormat.OpenXml.OpenXmlElement;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// 图片审核基础服务：识别Word文档中的图片，并执行格式规范中的图片要求。
/// </summary>
public static class ImageAuditService
{
    /// <summary>
    /// Twips to EMU: 914400 EMU per inch divided by 1440 twips per inch gives 635, so an 8306-twip
    /// text width becomes 5,274,310 EMU, about 14.65 cm.
    /// </summary>
    private const long EmuPerTwip = 635L;
    /// <summary>
    /// 914400 EMU per inch divided by 72 points per inch; it turns VML "pt" lengths into EMU.
    /// </summary>
    private const long EmuPerPoint = 12700L;
    /// <summary>
    /// Base for the inch, cm, mm and px conversions and for EmuToCentimeters.
    /// </summary>
    private const long EmuPerInch = 914400L;

    /// <summary>
    /// 将图片审核结果追加到审核结果集合。
    /// </summary>
    public static void Audit(
        MainDocumentPart mainPart,
        Body body,
        ImageRuleSettings settings,
        AuditRunResult result,
        CancellationToken cancellationToken,
        DocumentAuditIndex? documentIndex = null)
    {
        ArgumentNullException.ThrowIfNull(mainPart);
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(result);

        // Issues already in the result before this call are left alone; the later Skip(issueStart)
        // enriches only the issues this method appends, so issues added earlier by other code are
        // not located a second time.
        int issueStart = result.Issues.Count;
        // Collection finishes before any check runs, because the permission check needs the total
        // count of pictures.
        List<ImageOccurrence> images = CollectImages(mainPart, body, cancellationToken);
        AuditImagePermission(images, settings, result);

        // Computed once for the whole document rather than per picture's own section: usable and
        // page sizes are the smallest found in any section and margins the largest, so each
        // picture is measured against the tightest bounds in the document.
        PageGeometry pageSize = GetMinimumUsablePageSizeEmu(body);
        foreach (ImageOccurrence image in images)
        {
            // Cancellation is checked between pictures; a cancel leaves the issues from earlier
            // pictures already in the result.
            cancellationToken.ThrowIfCancellationRequested();
            // The order of these calls fixes the order in which each picture's issues appear in
            // the result.
            AuditImageColor(image, settings, result);
            AuditImageOverflow(image, pageSize, settings, result);
            AuditLinkedImage(image, settings, result);
            AuditAlternativeText(image, settings, result);
            AuditImageTitle(image, settings, result);
            AuditHeaderFooterImage(image, settings, result);
            AuditSuspectedLogo(image, settings, result);
            AuditImageMetadata(image, settings, result);
        }

        // Without an index, issues keep only their text locations such as 正文第2张图片.
        if (documentIndex is not null)
        {
            IssueLocatorService locator = new(documentIndex);
            foreach (var issue in result.Issues.Skip(issueStart))
            {
                // The policy issue from AuditImagePermission is the only one with this location;
                // it names no single picture, so it is attached to the main document instead of
                // being resolved from picture text.
                if (issue.Location == "文档图片")
                {
                    locator.AttachDocumentLevel(issue, "Document", 0, "MainDocument");
                }
                else
                {
                    // Every other issue carries a per-picture location and is handed to the
                    // locator as a one-element collection.
                    locator.EnrichLegacyIssues([issue]);
                }
            }
        }
    }

    /// <summary>
    /// 从正文、页眉和页脚中收集图片，并按所在区域分别编号。
    /// </summary>
    private static List<ImageOccurrence> CollectImages(
        MainDocumentPart mainPart,
        Body body,
        CancellationToken cancellationToken)
    {
        List<ImageOccurrence> images = [];
        // Counters are keyed by the area label, so the body, the headers and the footers each get
        // a sequence starting at 1; several header parts share the 页眉 counter and continue its
        // numbering.
        Dictionary<string, int> areaCounters = new(StringComparer.OrdinalIgnoreCase);

        // The body is read first, so body pictures lead the list and fill the first-five location
        // list of the permission issue before any header or footer picture.
        CollectImagesFromPart(mainPart, body, "正文", images, areaCounters, cancellationToken);

        foreach (HeaderPart headerPart in mainPart.HeaderParts)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A part whose root element is absent is skipped rather than failing.
            if (headerPart.Header is not null)
            {
                CollectImagesFromPart(headerPart, headerPart.Header, "页眉", images, areaCounters, cancellationToken);
            }
        }

        foreach (FooterPart footerPart in mainPart.FooterParts)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (footerPart.Footer is not null)
            {
                CollectImagesFromPart(footerPart, footerPart.Footer, "页脚", images, areaCounters, cancellationToken);
            }
        }

        return images;
    }

    /// <summary>
    /// 从单个文档Part中读取DrawingML图片和VML图片。
    /// </summary>
    private static void CollectImagesFromPart(
        OpenXmlPart ownerPart,
        OpenXmlElement root,
        string area,
        ICollection<ImageOccurrence> images,
        IDictionary<string, int> areaCounters,
        CancellationToken cancellationToken)
    {
        // Blips are handled before VML within each part, so in a part holding both kinds every
        // DrawingML picture gets a lower number than every VML one, whatever their order in the
        // document.
        foreach (Blip blip in root.Descendants<Blip>().Where(static blip => !IsInCompatibilityFallback(blip)))
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A blip may carry r:embed, r:link or both; a missing attribute becomes the empty
            // string, which the helpers below treat as no relationship.
            string embedId = blip.Embed?.Value ?? string.Empty;
            string linkId = blip.Link?.Value ?? string.Empty;
            // For a link-only blip imagePart stays null, so the color and metadata checks cannot
            // read its bytes.
            ImagePart? imagePart = TryGetImagePart(ownerPart, embedId);
            string external = GetExternalTarget(ownerPart, linkId);

            // The scope bounds the searches below, so the name, extent, position and crop read
            // belong to this picture and not to a neighbour.
            DrawingElement drawingScope = GetDrawingScope(blip);
            // Takes the first docPr or cNvPr in document order; inside an inline or anchor docPr
            // comes before the picture's own cNvPr, so its name, descr and title are the ones
            // used.
            DrawingElement? nonVisualProperties = drawingScope
                .Descendants()
                .FirstOrDefault(element => element.LocalName is "docPr" or "cNvPr");
            string name = GetAttributeValue(nonVisualProperties, "name");
            string description = GetAttributeValue(nonVisualProperties, "descr");
            string title = GetAttributeValue(nonVisualProperties, "title");
            // Reads the first element named extent within the scope, which for an inline or anchor
            // is wp:extent, the displayed size in EMU.
            long? width = GetDrawingDimensionEmu(drawingScope, "cx");
            long? height = GetDrawingDimensionEmu(drawingScope, "cy");
            // Only wp:anchor counts as floating; inline and graphicFrame scopes are treated as in
            // line with text.
            bool isFloating = string.Equals(drawingScope.LocalName, "anchor", StringComparison.OrdinalIgnoreCase);
            (string horizontalRelative, long? horizontalOffset) = GetDrawingPosition(drawingScope, "positionH");
            (string verticalRelative, long? verticalOffset) = GetDrawingPosition(drawingScope, "positionV");
            string cropDescription = GetDrawingCropDescription(drawingScope);

            // A blip counts as linked when it has an r:link id, even if that id cannot be
            // resolved. The target prefers the external URI and falls back to the embedded part's
            // URI.
            AddOccurrence(area, images, areaCounters, imagePart, !string.IsNullOrWhiteSpace(linkId), name, description, title,
                !string.IsNullOrWhiteSpace(external) ? external : imagePart?.Uri.ToString() ?? string.Empty,
                width, height, isFloating, horizontalRelative, horizontalOffset, verticalRelative, verticalOffset, cropDescription);
        }

        // VML images are found by local name only, so any element named "imagedata" in any
        // namespace is picked up unless it sits in a compatibility fallback.
        foreach (OpenXmlElement imageData in root.Descendants().Where(static element =>
            string.Equals(element.LocalName, "imagedata", StringComparison.OrdinalIgnoreCase) && !IsInCompatibilityFallback(element)))
        {
            cancellationToken.ThrowIfCancellationRequested();

            // VML uses one relationship id, which is tried both as an internal image part and as
            // an external relationship.
            string relationshipId = GetRelationshipId(imageData);
            ImagePart? imagePart = TryGetImagePart(ownerPart, relationshipId);
            string external = GetExternalTarget(ownerPart, relationshipId);
            // The nearest ancestor named shape holds the size, position and alternative text; when
            // there is none, imagedata itself stands in.
            OpenXmlElement vmlShape = imageData.Ancestors().FirstOrDefault(static element =>
                string.Equals(element.LocalName, "shape", StringComparison.OrdinalIgnoreCase)) ?? imageData;
            string name = GetAttributeValue(vmlShape, "id");
            string description = GetAttributeValue(vmlShape, "alt");

            // Alternative text on the shape wins; imagedata's own alt is read only when the shape
            // has none.
            if (string.IsNullOrWhiteSpace(description))
            {
                description = GetAttributeValue(imageData, "alt");
            }

            string title = GetAttributeValue(imageData, "title");
            long? width = GetVmlDimensionEmu(vmlShape, "width");
            long? height = GetVmlDimensionEmu(vmlShape, "height");
            string style = GetAttributeValue(vmlShape, "style");
            // Any style containing position:absolute or position:relative counts as floating;
            // every other VML picture is treated as inline.
            bool isFloating = style.Contains("position:absolute", StringComparison.OrdinalIgnoreCase)
                || style.Contains("position:relative", StringComparison.OrdinalIgnoreCase);
            // The left and top values may be negative, hence the signed reader.
            long? horizontalOffset = GetVmlSignedDimensionEmu(vmlShape, "left");
            long? verticalOffset = GetVmlSignedDimensionEmu(vmlShape, "top");

            // Unlike blips, a VML picture counts as linked only when its id resolves to an
            // external relationship. Both offsets are taken as page-relative and no crop is read,
            // so VML floats are measured against the page margins.
            AddOccurrence(area, images, areaCounters, imagePart, !string.IsNullOrWhiteSpace(external), name,
                description, title, !string.IsNullOrWhiteSpace(external) ? external : imagePart?.Uri.ToString() ?? string.Empty,
                width, height, isFloating, "page", horizontalOffset, "page", verticalOffset, string.Empty);
        }
    }

    /// <summary>
    /// 添加一个图片出现记录，并生成面向用户的图片定位。
    /// </summary>
    private static void AddOccurrence(
        string area,
        ICollection<ImageOccurrence> images,
        IDictionary<string, int> areaCounters,
        ImagePart? imagePart,
        bool isLinked,
        string name,
        string description,
        string title,
        string target,
        long? widthEmu,
        long? heightEmu,
        bool isFloating,
        string horizontalRelativeFrom,
        long? horizontalOffsetEmu,
        string verticalRelativeFrom,
        long? verticalOffsetEmu,
        string cropDescription)
    {
        // Example: the third body picture finds 2 stored under 正文, takes 3 and gets the location
        // 正文第3张图片.
        int number = areaCounters.TryGetValue(area, out int current) ? current + 1 : 1;
        areaCounters[area] = number;

        // Location and SearchText are what every check later passes to AddIssue to identify the
        // picture.
        images.Add(new ImageOccurrence
        {
            Area = area,
            Location = $"{area}第{number}张图片",
            ImagePart = imagePart,
            IsLinked = isLinked,
            Name = name,
            Description = description,
            Title = title,
            Target = target,
            WidthEmu = widthEmu,
            HeightEmu = heightEmu,
            IsFloating = isFloating,
            HorizontalRelativeFrom = horizontalRelativeFrom,
            HorizontalOffsetEmu = horizontalOffsetEmu,
            VerticalRelativeFrom = verticalRelativeFrom,
            VerticalOffsetEmu = verticalOffsetEmu,
            CropDescription = cropDescription
        });
    }

    /// <summary>
    /// 获取与Blip相关的Drawing、inline或anchor对象。
    /// </summary>
    private static DrawingElement GetDrawingScope(DrawingElement element)
    {
        // Search order: the nearest ancestor named inline, anchor or graphicFrame, otherwise the
        // element's parent; an element with no parent is its own scope, so callers always get a
        // non-null element.
        return element.Ancestors().FirstOrDefault(static ancestor => ancestor.LocalName is "inline" or "anchor" or "graphicFrame")
            ?? element.Parent
            ?? element;
    }

    /// <summary>
    /// 判断元素是否位于兼容性内容的Fallback分支中，该分支重复Choice中的内容。
    /// </summary>
    private static bool IsInCompatibilityFallback(DrawingElement element)
    {
        // Only the Fallback branch is excluded; content inside a Choice branch is kept.
        return element.Ancestors().Any(static ancestor => ancestor is AlternateContentFallback);
    }

    /// <summary>
    /// 按关系ID获取嵌入的图片Part，无法获取时返回空。
    /// </summary>
    private static ImagePart? TryGetImagePart(OpenXmlPart ownerPart, string relationshipId)
    {
        // A blank id skips the lookup entirely.
        if (string.IsNullOrWhiteSpace(relationshipId))
        {
            return null;
        }

        try
        {
            // GetPartById throws for an unknown id, which is caught below; a relationship to a
            // non-image part becomes null through the as cast, so only image parts reach the pixel
            // and metadata checks.
            return ownerPart.GetPartById(relationshipId) as ImagePart;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 按关系ID读取外部链接目标。
    /// </summary>
    private static string GetExternalTarget(OpenXmlPart ownerPart, string relationshipId)
    {
        if (string.IsNullOrWhiteSpace(relationshipId))
        {
            return string.Empty;
        }

        try
        {
            // Ids are compared ignoring case; the first match wins, and a relationship without a
            // URI yields the empty string.
            return ownerPart.ExternalRelationships
                .FirstOrDefault(relationship => string.Equals(relationship.Id, relationshipId, StringComparison.OrdinalIgnoreCase))
                ?.Uri?.ToString() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// 读取元素上关系命名空间中的id属性。
    /// </summary>
    private static string GetRelationshipId(OpenXmlElement element)
    {
        foreach (OpenXmlAttribute attribute in element.GetAttributes())
        {
            // Accepts any namespace whose URI contains "relationships", so r:id is found without
            // naming the namespace exactly; the first such attribute wins.
            if (attribute.NamespaceUri.Contains("relationships", StringComparison.OrdinalIgnoreCase)
                && string.Equals(attribute.LocalName, "id", StringComparison.OrdinalIgnoreCase))
            {
                return attribute.Value ?? string.Empty;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// 按本地名称读取属性值，忽略命名空间。
    /// </summary>
    private static string GetAttributeValue(OpenXmlElement? element, string localName)
    {
        if (element is null)
        {
            return string.Empty;
        }

        // Returns the first attribute whose local name matches ignoring case, whatever its prefix;
        // a null element or a missing attribute gives the empty string.
        foreach (OpenXmlAttribute attribute in element.GetAttributes())
        {
            if (string.Equals(attribute.LocalName, localName, StringComparison.OrdinalIgnoreCase))
            {
                return attribute.Value ?? string.Empty;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// 汇总全文档各节的最小正文可用区域、最小页面尺寸和最大页边距，单位为EMU。
    /// </summary>
    private static PageGeometry GetMinimumUsablePageSizeEmu(Body body)
    {
        List<long> physicalWidths = [];
        List<long> physicalHeights = [];
        // Every sectPr under the body counts, both those inside paragraph properties and the final
        // one of the body.
        foreach (SectionProperties sectionProperties in body.Descendants<SectionProperties>())
        {
            OpenXmlElement section = sectionProperties;
            PageSize? pageSize = section.GetFirstChild<PageSize>();
            PageMargin? pageMargin = section.GetFirstChild<PageMargin>();
            // A section missing width, height or the margin element adds nothing to the usable
            // sizes, though its page size and margins still feed the aggregates below.
            if (pageSize?.Width == null || pageSize.Height == null || pageMargin == null)
            {
                continue;
            }

            long pageWidth = Convert.ToInt64(pageSize.Width.Value);
            long pageHeight = Convert.ToInt64(pageSize.Height.Value);
            long left = pageMargin.Left == null ? 0L : Convert.ToInt64(pageMargin.Left.Value);
            long right = pageMargin.Right == null ? 0L : Convert.ToInt64(pageMargin.Right.Value);
            // Top and bottom are clamped at zero so a negative value cannot enlarge the usable
            // height; left and right are not clamped.
            long top = pageMargin.Top == null ? 0L : Math.Max(0L, Convert.ToInt64(pageMargin.Top.Value));
            long bottom = pageMargin.Bottom == null ? 0L : Math.Max(0L, Convert.ToInt64(pageMargin.Bottom.Value));
            // 页脚下缘通常由 FooterDistance 给出，不能把它计入正文下边距。
            long gutter = pageMargin.Gutter == null ? 0L : Convert.ToInt64(pageMargin.Gutter.Value);
            // Example: an A4 width of 11906 twips with 1800-twip left and right margins and no
            // gutter leaves 8306 twips, stored as 5,274,310 EMU.
            long usableWidth = pageWidth - left - right - gutter;
            long usableHeight = pageHeight - top - bottom;
            // Sections whose margins leave no positive space are dropped; if none remain, that
            // dimension is null and the size check for that axis is skipped.
            if (usableWidth > 0)
            {
                physicalWidths.Add(usableWidth * EmuPerTwip);
            }

            if (usableHeight > 0)
            {
                physicalHeights.Add(usableHeight * EmuPerTwip);
            }
        }

        // These aggregates mix sections: the smallest page width may come from one section and the
        // largest left margin from another, which gives the narrowest page-relative band for the
        // floating checks.
        List<SectionProperties> allSections = body.Descendants<SectionProperties>().ToList();
        long minimumPageWidth = allSections
            .Select(static section => section.GetFirstChild<PageSize>()?.Width?.Value)
            .Where(static value => value.HasValue)
            .Select(static value => Convert.ToInt64(value!.Value) * EmuPerTwip)
            .DefaultIfEmpty(0L)
            .Min();
        long minimumPageHeight = allSections
            .Select(static section => section.GetFirstChild<PageSize>()?.Height?.Value)
            .Where(static value => value.HasValue)
            .Select(static value => Convert.ToInt64(value!.Value) * EmuPerTwip)
            .DefaultIfEmpty(0L)
            .Min();
        long maximumLeftMargin = allSections
            .Select(static section => section.GetFirstChild<PageMargin>()?.Left?.Value)
            .Where(static value => value.HasValue)
            .Select(static value => Convert.ToInt64(value!.Value) * EmuPerTwip)
            .DefaultIfEmpty(0L)
            .Max();
        long maximumRightMargin = allSections
            .Select(static section => section.GetFirstChild<PageMargin>()?.Right?.Value)
            .Where(static value => value.HasValue)
            .Select(static value => Convert.ToInt64(value!.Value) * EmuPerTwip)
            .DefaultIfEmpty(0L)
            .Max();
        long maximumTopMargin = allSections
            .Select(static section => section.GetFirstChild<PageMargin>()?.Top?.Value)
            .Where(static value => value.HasValue)
            .Select(static value => Math.Max(0L, Convert.ToInt64(value!.Value)) * EmuPerTwip)
            .DefaultIfEmpty(0L)
            .Max();
        long maximumBottomMargin = allSections
            .Select(static section => section.GetFirstChild<PageMargin>()?.Bottom?.Value)
            .Where(static value => value.HasValue)
            .Select(static value => Math.Max(0L, Convert.ToInt64(value!.Value)) * EmuPerTwip)
            .DefaultIfEmpty(0L)
            .Max();
        // A zero minimum page size, meaning no section declares one, becomes null, which makes
        // AddFloatingAxisOverflow skip page-relative checks; margins default to 0.
        return new PageGeometry(
            physicalWidths.Count == 0 ? null : physicalWidths.Min(),
            physicalHeights.Count == 0 ? null : physicalHeights.Min(),
            minimumPageWidth > 0 ? minimumPageWidth : null,
            minimumPageHeight > 0 ? minimumPageHeight : null,
            maximumLeftMargin,
            maximumRightMargin,
            maximumTopMargin,
            maximumBottomMargin);
    }

    /// <summary>
    /// 页面尺寸和页边距的EMU值。
    /// </summary>
    private sealed record PageGeometry(
        long? WidthEmu,
        long? HeightEmu,
        long? PageWidthEmu,
        long? PageHeightEmu,
        long LeftMarginEmu,
        long RightMarginEmu,
        long TopMarginEmu,
        long BottomMarginEmu);

    /// <summary>
    /// 读取DrawingML图片尺寸，单位EMU。
    /// </summary>
    private static long? GetDrawingDimensionEmu(OpenXmlElement scope, string attributeName)
    {
        // Only elements named extent whose requested attribute is non-blank qualify; a zero,
        // negative or unparsable value gives null, which turns off the size check for that axis.
        OpenXmlElement? extent = scope.Descendants()
            .FirstOrDefault(element => string.Equals(element.LocalName, "extent", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(GetAttributeValue(element, attributeName)));

        string rawValue = GetAttributeValue(extent, attributeName);
        return long.TryParse(rawValue, out long value) && value > 0 ? value : null;
    }

    /// <summary>
    /// 读取浮动DrawingML图片的相对起点，positionH/positionV。
    /// </summary>
    private static (string RelativeFrom, long? Offset) GetDrawingPosition(OpenXmlElement scope, string positionElementName)
    {
        // Elements() looks at direct children only, so positionH and positionV are found on
        // wp:anchor; inline scopes have none and return an empty origin with no offset.
        OpenXmlElement? position = scope.Elements().FirstOrDefault(element =>
            string.Equals(element.LocalName, positionElementName, StringComparison.OrdinalIgnoreCase));
        if (position is null)
        {
            return (string.Empty, null);
        }

        string relativeFrom = GetAttributeValue(position, "relativeFrom");
        // A position given by alignment instead of posOffset leaves the offset null, so that axis
        // gets no floating overflow check.
        OpenXmlElement? offset = position.Descendants().FirstOrDefault(element =>
            string.Equals(element.LocalName, "posOffset", StringComparison.OrdinalIgnoreCase));
        string rawValue = offset?.InnerText?.Trim() ?? string.Empty;
        return long.TryParse(rawValue, out long value) ? (relativeFrom, value) : (relativeFrom, null);
    }

    /// <summary>
    /// 读取DrawingML图片裁剪比例。
    /// </summary>
    private static string GetDrawingCropDescription(OpenXmlElement scope)
    {
        OpenXmlElement? sourceRectangle = scope.Descendants().FirstOrDefault(element =>
            string.Equals(element.LocalName, "srcRect", StringComparison.OrdinalIgnoreCase));
        if (sourceRectangle is null)
        {
            return string.Empty;
        }

        // Sides are listed left, top, right, bottom; zero or missing sides are omitted, so an
        // uncropped srcRect yields an empty description and no crop finding.
        List<string> parts = [];
        AddCropPart(parts, sourceRectangle, "l", "左");
        AddCropPart(parts, sourceRectangle, "t", "上");
        AddCropPart(parts, sourceRectangle, "r", "右");
        AddCropPart(parts, sourceRectangle, "b", "下");
        return string.Join("、", parts);
    }

    /// <summary>
    /// 将srcRect裁剪比例转为可读文本。
    /// </summary>
    private static void AddCropPart(ICollection<string> parts, OpenXmlElement sourceRectangle, string attributeName, string displayName)
    {
        // Values are thousandths of a percent: l="12500" becomes 左12.5%. A negative value is shown
        // by its magnitude.
        if (int.TryParse(GetAttributeValue(sourceRectangle, attributeName), out int value) && value != 0)
        {
            parts.Add($"{displayName}{Math.Abs(value) / 1000d:0.##}%");
        }
    }

    /// <summary>
    /// 获取VML图片的有符号水平或垂直偏移，单位为EMU。
    /// </summary>
    private static long? GetVmlSignedDimensionEmu(OpenXmlElement shape, string dimensionName)
    {
        string style = GetAttributeValue(shape, "style");
        if (string.IsNullOrWhiteSpace(style))
        {
            return null;
        }

        // The name must start the style or follow a semicolon, so "left" does not match inside
        // "margin-left". A value with no unit, or a unit outside pt, in, cm, mm and px, does not
        // match and gives null.
        Match match = Regex.Match(style, @"(?:^|;)\s*" + Regex.Escape(dimensionName) + @"\s*:\s*(?<value>-?[0-9.]+)\s*(?<unit>pt|in|cm|mm|px)", RegexOptions.IgnoreCase);
        if (!match.Success || !double.TryParse(match.Groups["value"].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out double value))
        {
            return null;
        }

        string unit = match.Groups["unit"].Value.ToLowerInvariant();
        // px is taken at 96 per inch. Example: left:-18pt gives -228,600 EMU and left:1in gives
        // 914,400.
        double emu = unit switch
        {
            "pt" => value * EmuPerPoint,
            "in" => value * EmuPerInch,
            "cm" => value / 2.54 * EmuPerInch,
            "mm" => value / 25.4 * EmuPerInch,
            "px" => value / 96d * EmuPerInch,
            _ => 0d
        };

        // Magnitudes of half an EMU or less collapse to 0; larger values are truncated toward zero
        // by the cast.
        return Math.Abs(emu) > 0.5 ? (long)emu : 0L;
    }

    /// <summary>
    /// 读取VML图片宽度或高度，单位EMU。
    /// </summary>
    private static long? GetVmlDimensionEmu(OpenXmlElement? shape, string dimensionName)
    {
        string style = GetAttributeValue(shape, "style");
        if (string.IsNullOrWhiteSpace(style))
        {
            return null;
        }

        // Unlike the signed reader, no minus sign is accepted, so a negative width does not match
        // and gives null.
        Match match = Regex.Match(style, @"(?:^|;)\s*" + Regex.Escape(dimensionName) + @"\s*:\s*(?<value>[0-9.]+)\s*(?<unit>pt|in|cm|mm|px)", RegexOptions.IgnoreCase);
        if (!match.Success || !double.TryParse(match.Groups["value"].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out double value))
        {
            return null;
        }

        string unit = match.Groups["unit"].Value.ToLowerInvariant();
        double emu = unit switch
        {
            "pt" => value * EmuPerPoint,
            "in" => value * EmuPerInch,
            "cm" => value / 2.54 * EmuPerInch,
            "mm" => value / 25.4 * EmuPerInch,
            "px" => value / 96d * EmuPerInch,
            _ => 0d
        };

        // Example: width:150pt gives 1,905,000 EMU, about 5.29 cm; a zero result becomes null, so
        // the overflow check skips that axis.
        return emu > 0 ? (long)emu : null;
    }

    /// <summary>
    /// 将EMU尺寸换算为厘米。
    /// </summary>
    private static double EmuToCentimeters(long emu) => emu / (double)EmuPerInch * 2.54;

    /// <summary>
    /// 检查本地图片是否应该嵌入而不是链接。
    /// </summary>
    private static void AuditLinkedImage(ImageOccurrence image, ImageRuleSettings settings, AuditRunResult result)
    {
        // Only pictures flagged IsLinked during collection are reported; a purely embedded picture
        // never reaches the issue below.
        if (!settings.CheckLinkedImages || !image.IsLinked)
        {
            return;
        }

        // When the link target could not be resolved, a fixed phrase stands in for the empty
        // target in the actual value.
        string actual = string.IsNullOrWhiteSpace(image.Target) ? "存在外部图片链接" : image.Target!;
        AddIssue(result, AuditIssueSeverity.Serious, image.Location,
            "图片使用外部链接，可能泄露文件来源或导致图片丢失。", "图片应嵌入文档", actual, image.SearchText);
    }

    /// <summary>
    /// 检查替代文字是否包含可能泄露身份、单位或路径的信息。
    /// </summary>
    private static void AuditAlternativeText(ImageOccurrence image, ImageRuleSettings settings, AuditRunResult result)
    {
        // Any non-blank alternative text raises a tip; its wording is not inspected, and the
        // judgement is left to the reader of the report.
        if (!settings.CheckAlternativeText || string.IsNullOrWhiteSpace(image.Description))
        {
            return;
        }

        AddIssue(result, AuditIssueSeverity.Tip, image.Location,
            "图片存在替代文字，需确认是否包含单位、人员或来源信息。", "无敏感替代文字", image.Description!, image.SearchText);
    }

    /// <summary>
    /// 检查图片隐藏标题。
    /// </summary>
    private static void AuditImageTitle(ImageOccurrence image, ImageRuleSettings settings, AuditRunResult result)
    {
        // As with alternative text, any non-blank title raises a tip whatever it says.
        if (!settings.CheckImageTitle || string.IsNullOrWhiteSpace(image.Title))
        {
            return;
        }

        AddIssue(result, AuditIssueSeverity.Tip, image.Location,
            "图片存在隐藏标题，需确认是否包含暗标敏感信息。", "无敏感图片标题", image.Title!, image.SearchText);
    }

    /// <summary>
    /// 检查页眉/页脚图片。
    /// </summary>
    private static void AuditHeaderFooterImage(ImageOccurrence image, ImageRuleSettings settings, AuditRunResult result)
    {
        // Once enabled, every header or footer picture is reported as serious; nothing about the
        // picture itself is examined.
        if (!settings.CheckHeaderFooterImages || string.Equals(image.Area, "正文", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        AddIssue(result, AuditIssueSeverity.Serious, image.Location,
            $"{image.Area}中存在图片，需确认是否包含Logo、单位标识或其他暗标信息。",
            $"{image.Area}中无敏感图片", "存在图片", image.SearchText);
    }

    /// <summary>
    /// 基于图片名称和隐藏文本识别疑似企业标识。
    /// 该检查只能做关键词提示，不能替代人工判断。
    /// </summary>
    private static void AuditSuspectedLogo(ImageOccurrence image, ImageRuleSettings settings, AuditRunResult result)
    {
        if (!settings.CheckPossibleLogo)
        {
            return;
        }

        // Only the name, alternative text, title and target are searched, never pixel data. The
        // first keyword in array order that occurs is reported, so a name such as "集团logo.png"
        // reports logo.
        string searchableText = image.SearchText.ToLowerInvariant();
        string[] keywords = ["logo", "徽标", "标志", "企业标识", "单位标识", "公司", "集团", "company", "corporation", "brand"];
        string matchedKeyword = keywords.FirstOrDefault(keyword => searchableText.Contains(keyword, StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
        if (string.IsNullOrWhiteSpace(matchedKeyword))
        {
            return;
        }

        AddIssue(result, AuditIssueSeverity.Tip, image.Location,
            $"图片名称或隐藏信息中包含“{matchedKeyword}”，疑似企业Logo或单位标识。",
            "无企业识别信息", image.SearchText, image.SearchText);
    }

    /// <summary>
    /// 检查图片文件内部是否包含EXIF、XMP、DocProps等隐藏元数据。
    /// </summary>
    private static void AuditImageMetadata(ImageOccurrence image, ImageRuleSettings settings, AuditRunResult result)
    {
        // Linked pictures and unresolved ids have no part and are skipped.
        if (!settings.CheckImageMetadata || image.ImagePart is null)
        {
            return;
        }

        try
        {
            using Stream stream = image.ImagePart.GetStream(FileMode.Open, FileAccess.Read);
            // At most the first 2 MiB are read, so metadata stored later in a larger file is not
            // seen; the Math.Min bound keeps the value within int range.
            int length = (int)Math.Min(stream.Length, 2 * 1024 * 1024);
            byte[] buffer = new byte[length];
            int total = 0;
            // Read may return fewer bytes than asked for, so the loop runs until the buffer is
            // full or the stream ends; total then holds the bytes actually read.
            while (total < length)
            {
                int read = stream.Read(buffer, total, length - total);
                if (read <= 0)
                {
                    break;
                }

                total += read;
            }

            // The same bytes are decoded three ways. Latin1 maps each byte to one character, so
            // ASCII field names survive amid binary data. UTF-8 catches multi-byte text, and
            // UTF-16LE catches wide-character strings, for which the length is trimmed to an even
            // byte count.
            string ascii = Encoding.Latin1.GetString(buffer, 0, total);
            string utf8 = Encoding.UTF8.GetString(buffer, 0, total);
            string utf16 = total >= 2 ? Encoding.Unicode.GetString(buffer, 0, total - total % 2) : string.Empty;
            string searchable = ascii + "\n" + utf8 + "\n" + utf16;
            string[] keywords =
            [
                "Exif", "DateTimeOriginal", "GPSLatitude", "GPSLongitude", "Artist", "Copyright", "Software", "Photoshop",
                "Creator", "Author", "Company", "Make", "Model", "xmpmeta", "dc:creator", "photoshop:AuthorsPosition",
                "MicrosoftPhoto", "Comment", "Description"
            ];
            // Matching ignores case, and at most eight field names are listed.
            List<string> foundKeywords = keywords
                .Where(keyword => searchable.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(8)
                .ToList();
            Match pathMatch = Regex.Match(searchable, @"(?i)(?:[A-Z]:\\|file:///|\\\\)[^\x00\r\n]{3,180}");
            Match emailMatch = Regex.Match(searchable, @"(?i)[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}");
            // A picture is reported when any one of the three kinds of evidence is present;
            // otherwise nothing is added.
            if (foundKeywords.Count == 0 && (pathMatch?.Success != true) && (emailMatch?.Success != true))
            {
                return;
            }

            List<string> evidence = [];
            if (foundKeywords.Count > 0)
            {
                evidence.Add("元数据字段：" + string.Join("、", foundKeywords));
            }

            if (pathMatch?.Success == true)
            {
                evidence.Add("疑似本地路径：" + MakeMetadataPreview(pathMatch.Value));
            }

            if (emailMatch?.Success == true)
            {
                evidence.Add("疑似邮箱：" + emailMatch.Value);
            }

            // The evidence pieces, joined with a full-width semicolon, become the actual value.
            AddIssue(result, AuditIssueSeverity.Serious, image.Location,
                "图片内部存在EXIF、XMP、作者、设备、路径或版权等元数据，可能泄露来源和身份信息。",
                "图片内部无敏感元数据", string.Join("；", evidence), image.SearchText);
        }
        catch
        {
            // 图片文件读取失败时不阻断其他图片检查。
        }
    }

    /// <summary>
    /// 生成适合审核报告的元数据预览。
    /// </summary>
    private static string MakeMetadataPreview(string value)
    {
        // NULs are dropped and line breaks become spaces so the preview stays on one line.
        string clean = value.Replace("\0", string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
        // Example: a 150-character path keeps its first 120 characters followed by an ellipsis.
        return clean.Length <= 120 ? clean : clean[..120] + "…";
    }

    /// <summary>
    /// 添加图片类问题。
    /// </summary>
    private static void AddIssue(AuditRunResult result, AuditIssueSeverity severity, string location,
        string message, string expected, string actual, string sourceText = "")
    {
        // Every issue from this service gets the category 图片要求; the source text is empty when a
        // caller passes none.
        result.Issues.Add(new AuditIssue
        {
            Severity = severity,
            Category = "图片要求",
            Location = location,
            Message = message,
            Expected = expected,
            Actual = actual,
            SourceText = sourceText
        });
    }

    /// <summary>
    /// 检查图片是否属于被禁止提交的来源，例如链接图片。
    /// </summary>
    private static void AuditImagePermission(IReadOnlyCollection<ImageOccurrence> images, ImageRuleSettings settings, AuditRunResult result)
    {
        // With no pictures there is nothing to forbid, so no issue is raised even under a strict
        // policy.
        if (!settings.CheckImagePolicy || images.Count == 0)
        {
            return;
        }

        string policy = settings.ImagePolicy;
        // The policy is free text; it forbids pictures only if it contains 不允许, 禁止 or 无图片, and any
        // other wording passes.
        if (!policy.Contains("不允许", StringComparison.OrdinalIgnoreCase)
            && !policy.Contains("禁止", StringComparison.OrdinalIgnoreCase)
            && !policy.Contains("无图片", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // One issue covers the whole document under the location 文档图片, which Audit attaches at
        // document level; the source text lists at most the first five locations, such as
        // 正文第1张图片、正文第2张图片.
        AddIssue(result, AuditIssueSeverity.Serious, "文档图片",
            $"要求不允许图片，当前发现{images.Count}张图片。", "不允许图片",
            $"{images.Count}张图片", string.Join("、", images.Take(5).Select(image => image.Location)));
    }

    /// <summary>
    /// 检查图片颜色模式。若规则要求黑白图片，则检测图片是否包含彩色像素。
    /// </summary>
    private static void AuditImageColor(ImageOccurrence image, ImageRuleSettings settings, AuditRunResult result)
    {
        if (!settings.CheckColorMode)
        {
            return;
        }

        string expectedColorMode = settings.ColorMode;
        // The color rule only acts when the required mode mentions black-and-white, grayscale or
        // monochrome; other modes are not checked.
        if (!expectedColorMode.Contains("黑白", StringComparison.OrdinalIgnoreCase)
            && !expectedColorMode.Contains("灰度", StringComparison.OrdinalIgnoreCase)
            && !expectedColorMode.Contains("单色", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Without a part there are no pixels: linked pictures are skipped silently, and other
        // unreadable pictures get a tip.
        if (image.ImagePart == null)
        {
            if (!image.IsLinked)
            {
                AddIssue(result, AuditIssueSeverity.Tip, image.Location,
                    "图片数据无法读取，未能自动判断是否为黑白图片。", expectedColorMode, "无法读取图片数据", image.SearchText);
            }
            return;
        }

        // Three outcomes: false passes, true becomes a format issue, and null means the data could
        // not be analysed, which becomes a tip naming its content type.
        bool? colored = ContainsColorPixels(image.ImagePart);
        if (colored == false)
        {
            return;
        }

        if (colored == true)
        {
            AddIssue(result, AuditIssueSeverity.Format, image.Location,
                $"要求{expectedColorMode}，当前图片包含彩色像素。", expectedColorMode, "彩色图片", image.SearchText);
        }
        else
        {
            AddIssue(result, AuditIssueSeverity.Tip, image.Location,
                "当前图片格式无法自动判断是否为黑白图片。", expectedColorMode, image.ImagePart.ContentType, image.SearchText);
        }
    }

    /// <summary>
    /// 解码位图后扫描像素，检测是否存在明显饱和的RGB颜色。
    /// </summary>
    private static bool? ContainsColorPixels(ImagePart imagePart)
    {
        // BMP data is parsed directly first; a definite answer skips WPF decoding entirely.
        bool? bmpResult = TryContainsColorInBitmap(imagePart);
        if (bmpResult.HasValue)
        {
            return bmpResult;
        }

        try
        {
            using Stream stream = imagePart.GetStream(FileMode.Open, FileAccess.Read);
            // OnLoad makes the decoder read the image fully while the stream is open, before the
            // using disposes it; only the first frame is examined.
            BitmapDecoder decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count == 0)
            {
                return null;
            }

            BitmapSource source = decoder.Frames[0];
            // Example: a 4400×2200 image is scaled by 220/4400 = 0.05 to 220×110, so about 24,200
            // pixels are scanned instead of millions.
            const double maximumAnalysisEdge = 220d;
            double sampleBasisEdge = Math.Max(source.PixelWidth, source.PixelHeight);
            if (sampleBasisEdge > maximumAnalysisEdge)
            {
                double scale = maximumAnalysisEdge / sampleBasisEdge;
                source = new TransformedBitmap(source, new ScaleTransform(scale, scale));
            }

            // Converting to Bgra32 gives a fixed byte order of blue, green, red and alpha whatever
            // the source format, including indexed and grayscale ones.
            BitmapSource converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            int width = converted.PixelWidth;
            int height = converted.PixelHeight;
            if (width <= 0 || height <= 0)
            {
                return null;
            }

            // Bgra32 rows have four bytes per pixel and are copied without padding, so the stride
            // is exactly width × 4.
            int stride = width * 4;
            byte[] pixels = new byte[stride * height];
            converted.CopyPixels(pixels, stride, 0);

            for (int offset = 0; offset + 3 < pixels.Length; offset += 4)
            {
                byte blue = pixels[offset];
                byte green = pixels[offset + 1];
                byte red = pixels[offset + 2];
                byte alpha = pixels[offset + 3];
                // Nearly transparent pixels are ignored, so colored but invisible areas do not
                // count.
                if (alpha < 16)
                {
                    continue;
                }

                int maximum = Math.Max(red, Math.Max(green, blue));
                int minimum = Math.Min(red, Math.Min(green, blue));
                // A pixel is colored when its channel spread exceeds 12: (200, 190, 185) spreads
                // 15 and counts, while (128, 128, 120) spreads 8 and is treated as gray.
                if (maximum - minimum > 12)
                {
                    return true;
                }
            }

            // Reached only when every visible sampled pixel was near-gray.
            return false;
        }
        catch
        {
            // 无法由WPF解码的格式交给BMP读取兜底。
            return TryContainsColorInBitmap(imagePart);
        }
    }

    /// <summary>
    /// 直接读取常见BMP像素数据，用于WIC无法解码时的判断。
    /// </summary>
    private static bool? TryContainsColorInBitmap(ImagePart imagePart)
    {
        try
        {
            using Stream stream = imagePart.GetStream(FileMode.Open, FileAccess.Read);
            // Files under 58 bytes cannot hold the header fields read below, and files over 32 MiB
            // are not loaded; both give null.
            if (stream.Length is < 58 or > 32 * 1024 * 1024)
            {
                return null;
            }

            // The size bound above keeps this length within int range.
            byte[] bytes = new byte[(int)stream.Length];
            int total = 0;
            while (total < bytes.Length)
            {
                int read = stream.Read(bytes, total, bytes.Length - total);
                if (read <= 0)
                {
                    break;
                }

                total += read;
            }

            // The check repeats on the bytes actually read, then requires the BM signature.
            if (total < 58 || bytes[0] != (byte)'B' || bytes[1] != (byte)'M')
            {
                return null;
            }

            // Fixed offsets of the BMP file header and BITMAPINFOHEADER: pixel data start at 10,
            // width at 18, signed height at 22 (negative for top-down rows), bits per pixel at 28
            // and compression at 30.
            int pixelOffset = BitConverter.ToInt32(bytes, 10);
            int width = Math.Abs(BitConverter.ToInt32(bytes, 18));
            int signedHeight = BitConverter.ToInt32(bytes, 22);
            int height = Math.Abs(signedHeight);
            int bitsPerPixel = BitConverter.ToInt16(bytes, 28);
            int compression = BitConverter.ToInt32(bytes, 30);
            // Only uncompressed 24- or 32-bit pixels are read; palette, bitfield and compressed
            // bitmaps give null and are left to the WPF decoder or the caller.
            if (pixelOffset < 0 || width <= 0 || height <= 0 || bitsPerPixel is not (24 or 32) || compression != 0)
            {
                return null;
            }

            int bytesPerPixel = bitsPerPixel / 8;
            // Rows are padded to four bytes: a 10-pixel 24-bit row needs 30 bytes, and (240 + 31)
            // / 32 * 4 gives 32.
            int stride = ((width * bitsPerPixel + 31) / 32) * 4;
            // Rejects files whose declared rows run past the bytes read, so the indexing below
            // stays inside the array.
            if (pixelOffset + (long)stride * height > total)
            {
                return null;
            }

            // Aims at about 220 samples along the longer edge: a 1000×500 bitmap uses step 4, and
            // a 200×100 one uses step 1.
            int sampleStep = Math.Max(1, Math.Max(width, height) / 220);
            // Row order, bottom-up or top-down, does not matter because every sampled row is
            // tested in the same way.
            for (int y = 0; y < height; y += sampleStep)
            {
                int rowStart = pixelOffset + y * stride;
                for (int x = 0; x < width; x += sampleStep)
                {
                    int offset = rowStart + x * bytesPerPixel;
                    // BMP stores blue, green, red; the fourth byte of a 32-bit pixel is ignored,
                    // so unlike the WPF path transparency is not considered.
                    byte blue = bytes[offset];
                    byte green = bytes[offset + 1];
                    byte red = bytes[offset + 2];
                    int maximum = Math.Max(red, Math.Max(green, blue));
                    int minimum = Math.Min(red, Math.Min(green, blue));
                    if (maximum - minimum > 12)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
        catch
        {
            // Any parse or read failure gives null, meaning undecided.
            return null;
        }
    }

    /// <summary>
    /// 检查嵌入图片是否超出页面、正文宽度或浮动图片允许范围。
    /// </summary>
    private static void AuditImageOverflow(ImageOccurrence image, PageGeometry pageSize,
        ImageRuleSettings settings, AuditRunResult result)
    {
        // Only body pictures are measured; header and footer pictures are left out.
        if (!settings.CheckImageOverflow || !string.Equals(image.Area, "正文", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        List<string> actualParts = [];
        List<string> expectedParts = [];

        // DrawingML 尺寸为 EMU，VML 读取 CSS 后也会统一换算成 EMU。
        if (image.WidthEmu.HasValue && pageSize.WidthEmu.HasValue && image.WidthEmu.Value > pageSize.WidthEmu.Value * 1.02)
        {
            actualParts.Add($"宽度{EmuToCentimeters(image.WidthEmu.Value):0.00}cm");
            expectedParts.Add($"宽度不超过{EmuToCentimeters(pageSize.WidthEmu.Value):0.00}cm");
        }

        if (image.HeightEmu.HasValue && pageSize.HeightEmu.HasValue && image.HeightEmu.Value > pageSize.HeightEmu.Value * 1.02)
        {
            actualParts.Add($"高度{EmuToCentimeters(image.HeightEmu.Value):0.00}cm");
            expectedParts.Add($"高度不超过{EmuToCentimeters(pageSize.HeightEmu.Value):0.00}cm");
        }

        // Only floating pictures have their offsets checked.
        if (image.IsFloating)
        {
            // The horizontal axis uses the page width with the left and right margins; the
            // vertical axis uses the page height with the top and bottom margins.
            AddFloatingAxisOverflow(image.HorizontalRelativeFrom, image.HorizontalOffsetEmu, image.WidthEmu,
                pageSize.PageWidthEmu, pageSize.WidthEmu, pageSize.LeftMarginEmu, pageSize.RightMarginEmu, "水平",
                actualParts, expectedParts);
            AddFloatingAxisOverflow(image.VerticalRelativeFrom, image.VerticalOffsetEmu, image.HeightEmu,
                pageSize.PageHeightEmu, pageSize.HeightEmu, pageSize.TopMarginEmu, pageSize.BottomMarginEmu, "垂直",
                actualParts, expectedParts);
        }

        // A crop joins the same issue even though it is not a size excess, so a cropped picture
        // that fits within bounds is still reported.
        if (!string.IsNullOrWhiteSpace(image.CropDescription))
        {
            actualParts.Add("存在裁剪：" + image.CropDescription);
            expectedParts.Add("图片无意外裁剪");
        }

        if (actualParts.Count == 0)
        {
            return;
        }

        // All findings for one picture become one Format issue, joined with full-width semicolons
        // in the same order in the actual and expected values.
        string actual = string.Join("；", actualParts);
        string expected = string.Join("；", expectedParts);
        AddIssue(result, AuditIssueSeverity.Format, image.Location,
                $"图片尺寸（{actual}）超过页面正文可用区域，可能越出页边距或被裁切。", expected, actual, image.SearchText);
    }

    /// <summary>
    /// 检查浮动图片是否越过对应页面或边距边界。
    /// 相对页面时以页边距为界，相对页边距或栏时以正文可用区域为界。
    /// </summary>
    private static void AddFloatingAxisOverflow(string relativeFrom, long? offsetEmu, long? sizeEmu,
        long? pageDimensionEmu, long? usableDimensionEmu, long leadingMarginEmu, long trailingMarginEmu,
        string axisName, ICollection<string> actualParts, ICollection<string> expectedParts)
    {
        if (!offsetEmu.HasValue || !sizeEmu.HasValue)
        {
            return;
        }

        // relativeFrom is trimmed and lowered; values other than page, margin and column,
        // including empty ones, are not checked.
        string normalized = (relativeFrom ?? string.Empty).Trim().ToLowerInvariant();
        long minimum;
        long maximum;
        if (normalized == "page")
        {
            if (!pageDimensionEmu.HasValue)
            {
                return;
            }

            // Page-relative offsets count from the page edge, so the allowed band runs from the
            // leading margin to the page size minus the trailing margin.
            minimum = leadingMarginEmu;
            maximum = pageDimensionEmu.Value - trailingMarginEmu;
        }
        else if (normalized is "margin" or "column")
        {
            if (!usableDimensionEmu.HasValue)
            {
                return;
            }

            // Margin- or column-relative offsets count from the text area, so the band runs from 0
            // to the usable size.
            minimum = 0;
            maximum = usableDimensionEmu.Value;
        }
        else
        {
            return;
        }

        // Example: a 21 cm page with 3.17 cm margins allows 3.17 to 17.83 cm; a picture at 2 cm
        // that is 10 cm wide ends at 12 cm but starts before 3.17 cm, so it is reported.
        long end = offsetEmu.Value + sizeEmu.Value;
        if (offsetEmu.Value >= minimum && end <= maximum)
        {
            return;
        }

        actualParts.Add($"{axisName}浮动位置{EmuToCentimeters(offsetEmu.Value):0.00}cm，" +
            $"结束于{EmuToCentimeters(end):0.00}cm");
        expectedParts.Add($"{axisName}范围位于{EmuToCentimeters(minimum):0.00}cm至{EmuToCentimeters(maximum):0.00}cm之间");
    }

    /// <summary>
    /// 表示文档中的一张图片及其来源位置。
    /// </summary>
    private sealed class ImageOccurrence
    {
        /// <summary>
        /// Holds 正文, 页眉 or 页脚; the checks compare it with 正文 ignoring case.
        /// </summary>
        public string Area { get; init; } = string.Empty;

        public string Location { get; init; } = string.Empty;

        /// <summary>
        /// Null for linked pictures, unknown ids and relationships to non-image parts.
        /// </summary>
        public ImagePart? ImagePart { get; init; }

        /// <summary>
        /// For blips this is set by an r:link id; for VML it is set by an id that resolves to an
        /// external relationship.
        /// </summary>
        public bool IsLinked { get; init; }

        public string Name { get; init; } = string.Empty;

        public string Description { get; init; } = string.Empty;

        public string Title { get; init; } = string.Empty;

        /// <summary>
        /// The external URI when there is one, otherwise the image part's URI, otherwise empty.
        /// </summary>
        public string Target { get; init; } = string.Empty;

        /// <summary>
        /// Held in EMU; null when missing or not positive.
        /// </summary>
        public long? WidthEmu { get; init; }

        public long? HeightEmu { get; init; }

        public bool IsFloating { get; init; }

        /// <summary>
        /// Held in EMU and may be negative; null when no numeric offset was found.
        /// </summary>
        public long? HorizontalOffsetEmu { get; init; }

        public long? VerticalOffsetEmu { get; init; }

        /// <summary>
        /// Taken from relativeFrom for DrawingML anchors, empty for inline pictures, and always
        /// "page" for VML.
        /// </summary>
        public string HorizontalRelativeFrom { get; init; } = string.Empty;

        public string VerticalRelativeFrom { get; init; } = string.Empty;

        /// <summary>
        /// Empty when the picture is uncropped and for every VML picture.
        /// </summary>
        public string CropDescription { get; init; } = string.Empty;

        /// <summary>
        /// Recomputed on each access, with blank parts left out, so a picture with only a name
        /// yields just that name; it serves as the issue source text and as the text searched for
        /// logo keywords.
        /// </summary>
        public string SearchText => string.Join(" ", new[] { Name, Description, Title, Target }
            .Where(value => !string.IsNullOrWhiteSpace(value)));
    }
}
