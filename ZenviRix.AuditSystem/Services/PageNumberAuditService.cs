/*
 * Checks a Word document's page numbering against rule settings and adds format issues to a run
 * result. Audit collects each PAGE field instruction found in header and footer parts into
 * occurrence records that carry the part label, paragraph alignment, number format and effective
 * font, then compares them with the expected values. Section properties in the body supply the
 * cover and start-value checks. Formatting is read through EffectiveFormattingResolver when one
 * exists for the styles; otherwise the code walks direct properties, the style chain and document
 * defaults by hand. Issues added during one call are tracked from a starting index, so only those
 * get a location attached at the end.
 */
using System.Globalization;
using ZenviRix.AuditSystem.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZenviRix.AuditSystem.Services;
public static class PageNumberAuditService
{
    /// <summary>
    /// Runs the page-number checks in a fixed order and appends any failures to result.Issues. It
    /// returns early in three cases: a page number is required but none was found, page numbers are
    /// forbidden but some exist, or none exist and none are required. So the area, alignment,
    /// format, font, cover and start checks run only when page numbers are both required and
    /// present.
    /// </summary>
    public static void Audit(MainDocumentPart mainPart, Body body, BasicRuleSettings settings, AuditRunResult result, DocumentAuditIndex? documentIndex = null)
    {
        if (!settings.CheckPageNumberFormat)
        {
            return;
        }

        // Records the issue count before any check, so EnrichNewIssues attaches locations only to
        // issues this call added and leaves earlier ones untouched.
        var issueBaseline = result.Issues.Count;
        var styles = mainPart.StyleDefinitionsPart?.Styles;
        var fontResolver = EffectiveFormattingResolver.GetOrCreate(mainPart);
        var occurrences = CollectPageFields(mainPart, styles, fontResolver);
        if (settings.RequirePageNumber && occurrences.Count == 0)
        {
            AddIssue(result, "页码", "要求存在页码，当前未检测到PAGE页码域。", "存在页码", "无页码");
            EnrichNewIssues(documentIndex, result, issueBaseline, occurrences);
            return;
        }

        if (!settings.RequirePageNumber && occurrences.Count > 0)
        {
            AddIssue(result, "页码", $"要求不设置页码，当前发现{occurrences.Count}处PAGE页码域。", "无页码", $"{occurrences.Count}处页码");
            EnrichNewIssues(documentIndex, result, issueBaseline, occurrences);
            return;
        }

        if (occurrences.Count == 0)
        {
            return;
        }

        var expectedArea = settings.PageNumberArea.Trim();
        // Matching uses Contains because each occurrence's Area is a numbered label such as the
        // footer label plus 2, so an expected bare footer label matches every footer part. An
        // empty expected area trims to "", which every string contains, so no area issue is
        // raised.
        var wrongAreas = occurrences.Where(item => !item.Area.Contains(expectedArea, StringComparison.OrdinalIgnoreCase)).ToList();
        if (wrongAreas.Count > 0)
        {
            AddIssue(result, "页码位置", $"要求页码位于{expectedArea}，当前存在{wrongAreas.Count}处页码位于{string.Join("、", wrongAreas.Select(item => item.Area).Distinct())}。", expectedArea, string.Join("、", wrongAreas.Select(item => item.Area).Distinct()));
        }

        // Both sides are normalised: NormalizeAlignment maps either centre spelling in the
        // settings to the short form, and ResolveAlignment returns that same short form for
        // centred paragraphs.
        var expectedAlignment = NormalizeAlignment(settings.PageNumberAlignment);
        var wrongAlignments = occurrences
            .Where(item => !string.Equals(item.Alignment, expectedAlignment, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (wrongAlignments.Count > 0)
        {
            AddIssue(result, "页码对齐", $"要求页码{expectedAlignment}，当前为{string.Join("、", wrongAlignments.Select(item => item.Alignment).Distinct())}。", expectedAlignment, string.Join("、", wrongAlignments.Select(item => item.Alignment).Distinct()));
        }

        var expectedFormat = settings.PageNumberFormat.Trim();
        var wrongFormats = occurrences
            .Where(item => !string.Equals(item.NumberFormat, expectedFormat, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (wrongFormats.Count > 0)
        {
            AddIssue(result, "页码格式", $"要求页码使用{expectedFormat}，当前为{string.Join("、", wrongFormats.Select(item => item.NumberFormat).Distinct())}。", expectedFormat, string.Join("、", wrongFormats.Select(item => item.NumberFormat).Distinct()));
        }

        if (settings.CheckPageNumberFont)
        {
            // Only occurrences whose font came from a real source without a slot conflict are
            // judged. A fallback or conflicting font is never reported, even if its name differs.
            var wrongFonts = occurrences
                .Where(item => item.IsConfirmedFont && !EffectiveFormattingResolver.FontNamesEqual(item.FontName, settings.PageNumberFontName))
                .ToList();
            if (wrongFonts.Count > 0)
            {
                AddIssue(result, "页码字体", $"要求页码字体为{settings.PageNumberFontName}，当前为{string.Join("、", wrongFonts.Select(item => item.FontName).Distinct())}。", settings.PageNumberFontName, string.Join("、", wrongFonts.Select(item => item.FontName).Distinct()));
            }

            // The size check is skipped when the configured size parses neither as a named size
            // nor as a number. An occurrence with no resolved size counts as wrong and is shown
            // with the resolver's "not set" text.
            if (EffectiveFormattingResolver.TryGetFontSizePoints(settings.PageNumberFontSize, out var expectedPoints))
            {
                var wrongSizes = occurrences
                    .Where(item => !item.FontSize.HasValue || Math.Abs(item.FontSize.Value - expectedPoints) > EffectiveFormattingResolver.FontSizeTolerance)
                    .ToList();
                if (wrongSizes.Count > 0)
                {
                    var actual = string.Join("、", wrongSizes.Select(item => EffectiveFormattingResolver.FormatFontSize(item.FontSize)).Distinct());
                    AddIssue(result, "页码字号", $"要求页码字号为{settings.PageNumberFontSize}，当前为{actual}。", settings.PageNumberFontSize, actual);
                }
            }
        }

        if (settings.ExcludeCoverPageNumber && CoverLikelyShowsPageNumber(mainPart, body))
        {
            AddIssue(result, "封面页码", "要求封面不显示页码，当前首节未启用首页不同或首页页眉页脚中仍存在PAGE域。", "封面无页码", "封面可能显示页码");
        }

        if (settings.CheckPageNumberStart)
        {
            // A missing or non-numeric start setting falls back to 1, the value Word uses when no
            // section sets a start.
            var expectedStart = int.TryParse(settings.PageNumberStart, out var parsedStart) ? parsedStart : 1;
            // Gathers the explicit start value of every section that has one. For example, an
            // expected start of 1 with sections starting at 1 and 3 raises one issue listing
            // "1、3".
            var actualStarts = body.Descendants<SectionProperties>()
                .Select(properties => properties.GetFirstChild<PageNumberType>()?.Start?.Value)
                .Where(value => value.HasValue)
                .Select(value => value!.Value)
                .ToList();
            if (actualStarts.Count == 0)
            {
                if (expectedStart != 1)
                {
                    AddIssue(result, "页码起始值", $"要求页码从{expectedStart}开始，当前未设置起始值，Word默认从1开始。", expectedStart.ToString(), "默认1");
                }
            }
            else if (actualStarts.Any(value => value != expectedStart))
            {
                AddIssue(result, "页码起始值", $"要求页码从{expectedStart}开始，当前分节起始值为{string.Join("、", actualStarts.Distinct())}。", expectedStart.ToString(), string.Join("、", actualStarts.Distinct()));
            }
        }

        EnrichNewIssues(documentIndex, result, issueBaseline, occurrences);
    }

    /// <summary>
    /// Attaches a location to each issue from firstIssueIndex onward. Every one of them points at
    /// the paragraph of the first occurrence, or at document level when there is none, as happens
    /// when a required page number is missing. With no index supplied, issues are left without a
    /// location.
    /// </summary>
    private static void EnrichNewIssues(DocumentAuditIndex? documentIndex, AuditRunResult result, int firstIssueIndex, IReadOnlyList<PageFieldOccurrence> occurrences)
    {
        if (documentIndex == null)
        {
            return;
        }

        var locator = new IssueLocatorService(documentIndex);
        var paragraph = occurrences.FirstOrDefault()?.Paragraph;
        for (var issueIndex = firstIssueIndex; issueIndex < result.Issues.Count; issueIndex++)
        {
            if (paragraph != null)
            {
                locator.AttachToElement(result.Issues[issueIndex], paragraph);
            }
            else
            {
                locator.AttachDocumentLevel(result.Issues[issueIndex], "Document", 0, "MainDocument");
            }
        }
    }

    /// <summary>
    /// One PAGE field instruction found in a header or footer paragraph, with the formatting read
    /// from that paragraph. ParagraphIndex is 1-based and counts every descendant paragraph of the
    /// part's root, nested ones included.
    /// </summary>
    private sealed class PageFieldOccurrence
    {
        public string Area { get; init; } = string.Empty;
        public string Alignment { get; init; } = string.Empty;
        public string NumberFormat { get; init; } = string.Empty;
        public string FontName { get; init; } = string.Empty;
        public bool IsConfirmedFont { get; init; }
        public double? FontSize { get; init; }
        public Paragraph? Paragraph { get; init; }
        public int ParagraphIndex { get; init; }
    }

    /// <summary>
    /// Scans all header parts, then all footer parts. Each part with loaded content gets a label
    /// made of the part kind and a 1-based counter, and parts whose root is null do not advance the
    /// counter.
    /// </summary>
    private static List<PageFieldOccurrence> CollectPageFields(MainDocumentPart mainPart, Styles? styles, EffectiveFormattingResolver? fontResolver)
    {
        var result = new List<PageFieldOccurrence>();
        var headerIndex = 0;
        foreach (var headerPart in mainPart.HeaderParts)
        {
            if (headerPart.Header == null)
            {
                continue;
            }

            CollectFromRoot(headerPart.Header, $"页眉{++headerIndex}", styles, fontResolver, result);
        }

        var footerIndex = 0;
        foreach (var footerPart in mainPart.FooterParts)
        {
            if (footerPart.Footer == null)
            {
                continue;
            }

            CollectFromRoot(footerPart.Footer, $"页脚{++footerIndex}", styles, fontResolver, result);
        }

        return result;
    }

    private static void CollectFromRoot(OpenXmlElement root, string area, Styles? styles, EffectiveFormattingResolver? fontResolver, ICollection<PageFieldOccurrence> output)
    {
        var paragraphIndex = 0;
        foreach (var paragraph in root.Descendants<Paragraph>())
        {
            paragraphIndex++;
            // A paragraph's descendants can include nested paragraphs, such as those in text
            // boxes. Keeping only codes whose nearest paragraph ancestor is this one stops a
            // nested field from being counted again under the outer paragraph. Both complex field
            // codes and simple field instructions are read, and NUMPAGES and PAGEREF are dropped
            // even though they contain PAGE.
            var codes = paragraph.Descendants<FieldCode>().Where(code => code.Ancestors<Paragraph>().FirstOrDefault() == paragraph).Select(code => code.Text ?? string.Empty)
                .Concat(paragraph.Descendants<SimpleField>().Where(field => field.Ancestors<Paragraph>().FirstOrDefault() == paragraph).Select(field => field.Instruction?.Value ?? string.Empty))
                .Where(code => code.Contains("PAGE", StringComparison.OrdinalIgnoreCase)
                    && !code.Contains("NUMPAGES", StringComparison.OrdinalIgnoreCase)
                    && !code.Contains("PAGEREF", StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (codes.Count == 0)
            {
                continue;
            }

            var runs = paragraph.Descendants<Run>()
                .Where(run => run.Descendants<Text>().Any() || run.Descendants<FieldCode>().Any())
                .ToList();
            // Formatting is sampled from the first run with visible text, or, if there is none,
            // from the first run that has text or a field code. When the paragraph has several
            // matching codes, every occurrence gets the same font data.
            var titleRun = runs.FirstOrDefault(run => run.Descendants<Text>().Any(text => !string.IsNullOrWhiteSpace(text.Text))) ?? runs.FirstOrDefault();
            foreach (var code in codes)
            {
                // Without a run or a resolver, the font name falls back to the "not set" label and
                // IsConfirmedFont is false, so the font-name check ignores that occurrence.
                var effective = titleRun == null ? null : fontResolver?.ResolveRunFormatting(titleRun, paragraph);
                output.Add(new PageFieldOccurrence
                {
                    Area = area,
                    Paragraph = paragraph,
                    ParagraphIndex = paragraphIndex,
                    Alignment = ResolveAlignment(paragraph, styles),
                    NumberFormat = ResolveNumberFormat(code),
                    FontName = effective?.Font.EffectiveFontName ?? "未明确设置",
                    IsConfirmedFont = effective != null && !effective.Font.FontSource.IsFallback && !effective.Font.HasSlotConflict,
                    FontSize = titleRun == null ? null : ResolveFontSize(titleRun, paragraph, styles)
                });
            }
        }
    }


    /// <summary>
    /// Reports whether the cover may show a page number, using only the first section found in
    /// document order. It returns true when there is no section, or when the section lacks the
    /// title-page flag and so shows its normal header and footer on the first page. Otherwise it
    /// returns true only if a first-page header or footer part contains a PAGE field.
    /// </summary>
    private static bool CoverLikelyShowsPageNumber(MainDocumentPart mainPart, Body body)
    {
        var section = body.Descendants<SectionProperties>().FirstOrDefault();
        if (section == null)
        {
            return true;
        }


        if (section.GetFirstChild<TitlePage>() == null)
        {
            return true;
        }

        // Only references of type First are checked. A title page with no first-page references
        // counts as having no cover page number.
        var firstHeaders = section.Elements<HeaderReference>().Where(reference => reference.Type?.Value == HeaderFooterValues.First);
        var firstFooters = section.Elements<FooterReference>().Where(reference => reference.Type?.Value == HeaderFooterValues.First);

        foreach (var headerReference in firstHeaders)
        {
            var relationshipId = headerReference.Id?.Value;
            if (relationshipId == null)
            {
                continue;
            }

            if (TryGetPart(mainPart, relationshipId) is HeaderPart headerPart && headerPart.Header != null && ContainsPageField(headerPart.Header))
            {
                return true;
            }
        }

        foreach (var footerReference in firstFooters)
        {
            var relationshipId = footerReference.Id?.Value;
            if (relationshipId == null)
            {
                continue;
            }

            if (TryGetPart(mainPart, relationshipId) is FooterPart footerPart && footerPart.Footer != null && ContainsPageField(footerPart.Footer))
            {
                return true;
            }
        }

        return false;
    }


    /// <summary>
    /// Turns a relationship id that cannot be resolved into null instead of an exception, so a
    /// broken reference is skipped like a missing part.
    /// </summary>
    private static OpenXmlPart? TryGetPart(MainDocumentPart mainPart, string relationshipId)
    {
        try
        {
            return mainPart.GetPartById(relationshipId);
        }
        catch
        {
            return null;
        }
    }

    private static bool ContainsPageField(OpenXmlElement root)
    {
        return root.Descendants<FieldCode>().Any(code => IsPageCode(code.Text))
            || root.Descendants<SimpleField>().Any(field => IsPageCode(field.Instruction?.Value));
    }

    /// <summary>
    /// Applies the same filter as the one in CollectFromRoot. A null code is treated as empty and
    /// so never matches.
    /// </summary>
    private static bool IsPageCode(string? code)
    {
        var value = code ?? string.Empty;
        return value.Contains("PAGE", StringComparison.OrdinalIgnoreCase)
            && !value.Contains("NUMPAGES", StringComparison.OrdinalIgnoreCase)
            && !value.Contains("PAGEREF", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps a field's format switch to a display label. The Roman and alphabetic tests are
    /// case-sensitive because the upper-case and lower-case switches mean different formats, and
    /// they are checked first, so a code with both kinds of switch takes the earlier label. Any
    /// other code, including one with no switch, is reported as Arabic numerals.
    /// </summary>
    private static string ResolveNumberFormat(string code)
    {
        if (code.Contains("ROMAN", StringComparison.Ordinal)) return "大写罗马数字";
        if (code.Contains("roman", StringComparison.Ordinal)) return "小写罗马数字";
        if (code.Contains("ALPHABETIC", StringComparison.Ordinal)) return "大写英文字母";
        if (code.Contains("alphabetic", StringComparison.Ordinal)) return "小写英文字母";
        if (code.Contains("CHINESENUM", StringComparison.OrdinalIgnoreCase) || code.Contains("DBNUM", StringComparison.OrdinalIgnoreCase)) return "中文数字";
        return "阿拉伯数字";
    }

    /// <summary>
    /// Prefers the shared resolver and maps its centred label to the short form used by
    /// NormalizeAlignment. Otherwise it takes the first source, from most to least specific, that
    /// sets a justification. Values other than centre, right, both and distribute, and a paragraph
    /// where no source sets one, are all reported as left aligned.
    /// </summary>
    private static string ResolveAlignment(Paragraph paragraph, Styles? styles)
    {
        var fontResolver = EffectiveFormattingResolver.FindForStyles(styles);
        if (fontResolver != null)
        {
            var alignment = fontResolver.ResolveParagraphFormatting(paragraph).Alignment;
            return alignment == "居中对齐" ? "居中" : alignment;
        }

        foreach (var source in BuildParagraphSources(paragraph, styles))
        {
            if (source.GetFirstChild<Justification>() is { } justification && justification.Val?.Value is JustificationValues value)
            {
                if (value.Equals(JustificationValues.Center)) return "居中";
                if (value.Equals(JustificationValues.Right)) return "右对齐";
                if (value.Equals(JustificationValues.Both)) return "两端对齐";
                if (value.Equals(JustificationValues.Distribute)) return "分散对齐";
                return "左对齐";
            }
        }

        return "左对齐";
    }

    /// <summary>
    /// Without a resolver, it returns the first size found along the run's sources. Each source is
    /// checked for the ordinary size before the complex-script size. The stored value is in
    /// half-points, so "21" gives 10.5. It returns null when no source sets a size.
    /// </summary>
    private static double? ResolveFontSize(Run run, Paragraph paragraph, Styles? styles)
    {
        var fontResolver = EffectiveFormattingResolver.FindForStyles(styles);
        if (fontResolver != null)
        {
            return fontResolver.ResolveRunFormatting(run, paragraph).FontSizePoints;
        }

        foreach (var source in BuildRunSources(run, paragraph, styles))
        {
            var valueText = source.GetFirstChild<FontSize>()?.Val?.Value ?? source.GetFirstChild<FontSizeComplexScript>()?.Val?.Value;
            if (double.TryParse(valueText, NumberStyles.Number, CultureInfo.InvariantCulture, out var halfPoints))
            {
                return halfPoints / 2;
            }
        }

        return null;
    }


    /// <summary>
    /// Builds the run property sources from most to least specific: direct run properties, the
    /// character style chain, the run properties of the paragraph style chain, then the document
    /// default run properties.
    /// </summary>
    private static List<OpenXmlElement> BuildRunSources(Run run, Paragraph paragraph, Styles? styles)
    {
        var fontResolver = EffectiveFormattingResolver.FindForStyles(styles);
        if (fontResolver != null)
        {
            return fontResolver.GetRunPropertySources(run, paragraph).ToList();
        }

        // 保障：样式服务不可用时，保留原有逐项继承逻辑。
        var sources = new List<OpenXmlElement>();
        if (run.RunProperties != null)
        {
            sources.Add(run.RunProperties);
        }

        AddStyleRunSources(sources, styles, run.RunProperties?.RunStyle?.Val?.Value);
        AddStyleRunSources(sources, styles, paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value);
        if (styles?.DocDefaults?.RunPropertiesDefault?.RunPropertiesBaseStyle is { } baseStyle)
        {
            sources.Add(baseStyle);
        }

        return sources;
    }

    /// <summary>
    /// Builds the paragraph property sources from most to least specific: direct paragraph
    /// properties, then each style reached by following basedOn from the paragraph style, then the
    /// document defaults. The visited set stops the walk on a cycle, and a style id that is not
    /// found ends the chain.
    /// </summary>
    private static List<OpenXmlElement> BuildParagraphSources(Paragraph paragraph, Styles? styles)
    {
        var fontResolver = EffectiveFormattingResolver.FindForStyles(styles);
        if (fontResolver != null)
        {
            return fontResolver.GetParagraphPropertySources(paragraph).ToList();
        }

        var sources = new List<OpenXmlElement>();
        if (paragraph.ParagraphProperties != null)
        {
            sources.Add(paragraph.ParagraphProperties);
        }

        var styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
        if (styles != null && !string.IsNullOrWhiteSpace(styleId))
        {
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var current = styleId;
            while (!string.IsNullOrWhiteSpace(current) && visited.Add(current))
            {
                var style = styles.Elements<Style>().FirstOrDefault(item => string.Equals(item.StyleId?.Value, current, StringComparison.OrdinalIgnoreCase));
                if (style == null)
                {
                    break;
                }

                if (style.StyleParagraphProperties != null)
                {
                    sources.Add(style.StyleParagraphProperties);
                }

                current = style.BasedOn?.Val?.Value;
            }
        }

        if (styles?.DocDefaults?.ParagraphPropertiesDefault?.ParagraphPropertiesBaseStyle is { } baseStyle)
        {
            sources.Add(baseStyle);
        }

        return sources;
    }

    /// <summary>
    /// Walks a style and its basedOn ancestors and adds each one's run properties. It ends at a
    /// cycle, a missing style or an empty basedOn value, so a chain with A based on B and B based
    /// on A adds A and B once each.
    /// </summary>
    private static void AddStyleRunSources(ICollection<OpenXmlElement> sources, Styles? styles, string? styleId)
    {
        if (styles == null || string.IsNullOrWhiteSpace(styleId))
        {
            return;
        }

        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var current = styleId;
        while (!string.IsNullOrWhiteSpace(current) && visited.Add(current))
        {
            var style = styles.Elements<Style>().FirstOrDefault(item => string.Equals(item.StyleId?.Value, current, StringComparison.OrdinalIgnoreCase));
            if (style == null)
            {
                return;
            }

            if (style.StyleRunProperties != null)
            {
                sources.Add(style.StyleRunProperties);
            }

            current = style.BasedOn?.Val?.Value;
        }
    }

    /// <summary>
    /// Trims the setting and maps both centre spellings to the short form. Other values pass
    /// through trimmed, and a null value becomes empty, which matches no resolved alignment.
    /// </summary>
    private static string NormalizeAlignment(string value)
    {
        return (value ?? string.Empty).Trim() switch
        {
            "居中" or "居中对齐" => "居中",
            "左对齐" => "左对齐",
            "右对齐" => "右对齐",
            "两端对齐" => "两端对齐",
            "分散对齐" => "分散对齐",
            _ => (value ?? string.Empty).Trim()
        };
    }

    /// <summary>
    /// Looks up a named size first, case-insensitively after trimming, so the small-four name gives
    /// 12 points. Otherwise it parses the text as a number after removing the point-unit suffix, so
    /// "12磅" also gives 12.
    /// </summary>
    private static bool TryGetFontSizePoints(string value, out double points)
    {
        points = 0;
        var dictionary = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            ["初号"] = 42,
            ["小初"] = 36,
            ["一号"] = 26,
            ["小一"] = 24,
            ["二号"] = 22,
            ["小二"] = 18,
            ["三号"] = 16,
            ["小三"] = 15,
            ["四号"] = 14,
            ["小四"] = 12,
            ["五号"] = 10.5,
            ["小五"] = 9,
            ["六号"] = 7.5,
            ["小六"] = 6.5,
            ["七号"] = 5.5,
            ["八号"] = 5
        };
        var normalized = value?.Trim() ?? string.Empty;
        if (dictionary.TryGetValue(normalized, out points))
        {
            return true;
        }

        return double.TryParse(normalized.Replace("磅", string.Empty), NumberStyles.Number, CultureInfo.InvariantCulture, out points);
    }

    /// <summary>
    /// Returns the name of the first size within the resolver's tolerance of the value, or the
    /// number with up to two decimals plus the point unit, so 10.5 gives its size name and 11 gives
    /// "11磅". A null value gives the "not set" label.
    /// </summary>
    private static string FormatFontSize(double? points)
    {
        if (!points.HasValue)
        {
            return "未明确设置";
        }


        var names = new Dictionary<double, string>
        {
            [42] = "初号",
            [36] = "小初",
            [26] = "一号",
            [24] = "小一",
            [22] = "二号",
            [18] = "小二",
            [16] = "三号",
            [15] = "小三",
            [14] = "四号",
            [12] = "小四",
            [10.5] = "五号",
            [9] = "小五",
            [7.5] = "六号",
            [6.5] = "小六",
            [5.5] = "七号",
            [5] = "八号"
        };
        foreach (var item in names)
        {
            if (Math.Abs(points.Value - item.Key) <= EffectiveFormattingResolver.FontSizeTolerance)
            {
                return item.Value;
            }
        }

        return $"{points.Value:0.##}磅";
    }

    /// <summary>
    /// Every page-number issue gets the same severity, category and target type. Only the location
    /// label, message and expected and actual texts differ between checks.
    /// </summary>
    private static void AddIssue(AuditRunResult result, string location, string message, string expected, string actual)
    {
        result.Issues.Add(new AuditIssue
        {
            Severity = AuditIssueSeverity.Format,
            Category = "页码格式",
            Location = location,
            Message = message,
            Expected = expected,
            Actual = actual,
            TargetType = "FooterParagraph"
        });
    }
}
