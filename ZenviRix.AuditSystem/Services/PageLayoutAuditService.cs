/*
 * Checks each document section's paper size and margins against configured rules and appends a
 * Format-severity issue for every mismatch or unreadable value. Sections come from
 * SectionLayoutResolver. For each section the issue count is recorded, both checks run, and only
 * issues added since then are tagged as targeting that section. When a document index is supplied,
 * a locator also ties each new issue to the section's start paragraph or to a document-level
 * position; without it, issues carry only their location text. Page values are read in twips and
 * compared in centimetres within fixed tolerances.
 */
using System.Globalization;
using ZenviRix.AuditSystem.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// 纸张和页边距是可量化的结构属性。
/// 这里读取 WordprocessingML 的节属性。
/// </summary>
public static class PageLayoutAuditService
{
    /// <summary>
    /// Paper tolerance of about 85 twips, much wider than the margin tolerance.
    /// </summary>
    private const double PaperSizeToleranceCm = 0.15;

    /// <summary>
    /// 0.02 cm is about 11 twips, so a margin that differs by a little more than that is reported.
    /// </summary>
    public const double MarginToleranceCm = 0.02;

    public static void Audit(Body body, PageRuleSettings settings, AuditRunResult result, DocumentAuditIndex? documentIndex = null)
    {
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(result);

        IssueLocatorService? locator = documentIndex is null ? null : new(documentIndex);
        IReadOnlyList<SectionLayoutInfo> sections = SectionLayoutResolver.Resolve(body, documentIndex);
        if (sections.Count == 0)
        {
            // A document with no resolvable section gets exactly one issue and no further checks.
            AddIssue(result, "文档页面", "页面设置", "无法读取文档页面设置。", "存在有效的页面设置", "未找到节属性");
            // [^1] is the issue added on the previous line.
            locator?.AttachDocumentLevel(result.Issues[^1], "Document", 0);
            return;
        }

        for (int index = 0; index < sections.Count; index++)
        {
            var sectionInfo = sections[index];
            SectionProperties section = sectionInfo.SectionProperties;
            string location = $"第{sectionInfo.SectionIndex}节，起始位置：{sectionInfo.StartParagraphPreview}";
            // Recorded so the loop below retargets only this section's new issues and leaves
            // earlier ones untouched.
            int issueCountBeforeSection = result.Issues.Count;
            AuditPaperSize(section, settings, result, location);
            AuditPageMargins(section, settings, result, location);
            if (locator is not null)
            {
                for (int issueOffset = issueCountBeforeSection; issueOffset < result.Issues.Count; issueOffset++)
                {
                    AuditIssue issue = result.Issues[issueOffset];
                    issue.TargetType = "Section";
                    issue.TargetIndex = sectionInfo.SectionIndex;
                    // Holds the section's end paragraph index, not its start.
                    issue.TargetSubIndex = sectionInfo.EndParagraphIndex;
                    if (sectionInfo.StartParagraph is not null
                        && !string.IsNullOrWhiteSpace(sectionInfo.StartParagraphNodeId))
                    {
                        locator.AttachToElement(issue, sectionInfo.StartParagraph);
                        // The targeting fields are set again after AttachToElement so the issue
                        // ends up pointing at the section whatever that call wrote.
                        issue.TargetType = "Section";
                        issue.TargetIndex = sectionInfo.SectionIndex;
                        issue.TargetSubIndex = sectionInfo.EndParagraphIndex;
                    }
                    else
                    {
                        // Passes the zero-based loop position here, not sectionInfo.SectionIndex.
                        locator.AttachDocumentLevel(issue, "Section", index);
                    }
                }
            }
        }
    }

    private static void AuditPaperSize(SectionProperties section, PageRuleSettings settings, AuditRunResult result, string location)
    {
        // Unlike margins, the whole paper check hangs on one switch, so nothing about PageSize is
        // reported when it is off.
        if (!settings.CheckPaperSize)
        {
            return;
        }

        PageSize? pageSize = section.GetFirstChild<PageSize>();
        if (pageSize is null)
        {
            AddIssue(result, location, "页面设置", $"要求{settings.PaperSize}纸张，当前无法读取纸张尺寸。", settings.PaperSize, "未读取到纸张尺寸");
            return;
        }

        double? width = TwipsToCentimeters(pageSize.Width);
        double? height = TwipsToCentimeters(pageSize.Height);
        // A PageSize element missing its width or height attribute is reported as an invalid size.
        if (width is null || height is null)
        {
            AddIssue(result, location, "页面设置", $"要求{settings.PaperSize}纸张，当前纸张尺寸无效。", settings.PaperSize, "纸张尺寸无效");
            return;
        }

        // An unrecognised paper name in the rules is reported once per section, since this runs
        // inside the section loop.
        if (!TryGetPaperSize(settings.PaperSize, out double expectedWidth, out double expectedHeight))
        {
            AddIssue(result, location, "页面设置", $"无法识别纸张类型“{settings.PaperSize}”。", settings.PaperSize, "规则纸张类型无效");
            return;
        }

        // Comparing short side with short side and long with long ignores orientation, so a
        // landscape A4 section of 29.70×21.00 cm passes an A4 rule.
        double actualShort = Math.Min(width.Value, height.Value);
        double actualLong = Math.Max(width.Value, height.Value);
        double expectedShort = Math.Min(expectedWidth, expectedHeight);
        double expectedLong = Math.Max(expectedWidth, expectedHeight);
        if (Math.Abs(actualShort - expectedShort) <= PaperSizeToleranceCm &&
            Math.Abs(actualLong - expectedLong) <= PaperSizeToleranceCm)
        {
            return;
        }

        string actual = $"{width.Value:0.00}×{height.Value:0.00}cm";
        AddIssue(result, location, "页面设置", $"要求{settings.PaperSize}纸张，当前为{actual}。", settings.PaperSize, actual);
    }

    private static void AuditPageMargins(SectionProperties section, PageRuleSettings settings, AuditRunResult result, string location)
    {
        PageMargin? margin = section.GetFirstChild<PageMargin>();
        // Without a PageMargin element, each enabled item reports an unreadable value instead of
        // being skipped.
        CheckMargin(settings.CheckTopMargin, "上边距", settings.TopMarginCm, margin is null ? null : TwipsToCentimeters(margin.Top), result, location);
        CheckMargin(settings.CheckBottomMargin, "下边距", settings.BottomMarginCm, margin is null ? null : TwipsToCentimeters(margin.Bottom), result, location);
        CheckMargin(settings.CheckLeftMargin, "左边距", settings.LeftMarginCm, margin is null ? null : TwipsToCentimeters(margin.Left), result, location);
        CheckMargin(settings.CheckRightMargin, "右边距", settings.RightMarginCm, margin is null ? null : TwipsToCentimeters(margin.Right), result, location);
        CheckMargin(settings.CheckHeaderDistance, "页眉距边界", settings.HeaderDistanceCm, margin is null ? null : TwipsToCentimeters(margin.Header), result, location);
        CheckMargin(settings.CheckFooterDistance, "页脚距边界", settings.FooterDistanceCm, margin is null ? null : TwipsToCentimeters(margin.Footer), result, location);
        CheckMargin(settings.CheckGutter, "装订线", settings.GutterCm, margin is null ? null : TwipsToCentimeters(margin.Gutter), result, location);
    }

    private static void CheckMargin(bool isEnabled, string itemName, string? expectedText, double? actualCm, AuditRunResult result, string location)
    {
        // A disabled item returns before its rule text is parsed, so an invalid value on a
        // disabled item raises nothing.
        if (!isEnabled)
        {
            return;
        }

        if (!TryParseCentimeters(expectedText, out double expectedCm))
        {
            AddIssue(result, location, "页面设置", $"{itemName}规则数值无效。", expectedText ?? "未填写", "无法执行检查");
            return;
        }

        if (actualCm is null)
        {
            AddIssue(result, location, "页面设置", $"要求{itemName}{expectedCm:0.00}cm，当前无法读取。", $"{expectedCm:0.00}cm", "未读取到设置");
            return;
        }

        // Example: 1440 twips is 2.54 cm, so a 2.54 rule passes, while 1418 twips (about 2.50 cm)
        // differs by about 0.039 cm and is reported.
        if (Math.Abs(actualCm.Value - expectedCm) <= MarginToleranceCm)
        {
            return;
        }

        string expected = $"{expectedCm:0.00}cm";
        string actual = $"{actualCm.Value:0.00}cm";
        AddIssue(result, location, "页面设置", $"要求{itemName}{expected}，当前为{actual}。", expected, actual);
    }

    private static bool TryParseCentimeters(string? valueText, out double value)
    {
        value = 0;
        // The comma becomes a dot before invariant parsing, so "2,54" reads as 2.54; null or blank
        // rule text fails.
        return !string.IsNullOrWhiteSpace(valueText)
               && double.TryParse(valueText.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }

    private static bool TryGetPaperSize(string paperName, out double widthCm, out double heightCm)
    {
        widthCm = 0;
        heightCm = 0;
        // Matching is case-insensitive after trimming, so " a4 " selects A4; a null name reaches
        // the default branch and returns false.
        string normalized = paperName?.Trim().ToUpperInvariant() ?? string.Empty;
        switch (normalized)
        {
            case "A3":
                widthCm = 29.7;
                heightCm = 42;
                return true;
            case "A4":
                widthCm = 21;
                heightCm = 29.7;
                return true;
            case "A5":
                widthCm = 14.8;
                heightCm = 21;
                return true;
            // Letter paper is accepted under either of two names.
            case "LETTER":
            case "信纸":
                widthCm = 21.59;
                heightCm = 27.94;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// 1440 twips make an inch and an inch is 2.54 cm, so an A4 width of 11906 twips gives 11906 /
    /// 1440 × 2.54 ≈ 21.00 cm.
    /// </summary>
    public static double? TwipsToCentimeters(UInt32Value? value) => value == null ? null : value.Value / 1440d * 2.54;

    /// <summary>
    /// Signed overload for attributes typed as Int32Value, such as the top and bottom margins; a
    /// negative value stays negative in centimetres.
    /// </summary>
    public static double? TwipsToCentimeters(Int32Value? value) => value == null ? null : value.Value / 1440d * 2.54;

    /// <summary>
    /// SourceText repeats the location string, because page issues have no quoted text of their
    /// own.
    /// </summary>
    private static void AddIssue(AuditRunResult result, string location, string category, string message, string expected, string actual) => result.Issues.Add(new AuditIssue
    {
        Severity = AuditIssueSeverity.Format,
        Category = category,
        Location = location,
        Message = message,
        Expected = expected,
        Actual = actual,
        SourceText = location
    });
}
