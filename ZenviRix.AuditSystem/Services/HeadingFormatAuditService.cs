/*
 * Checks the heading paragraphs of a Word body against per-level formatting rules and appends one
 * AuditIssue per failed check to the shared result. Audit walks every paragraph and asks
 * HeadingClassificationService for its level. It reports unresolved heading candidates as tips and
 * numbers the remaining headings per level. It then hands each heading to AuditHeadingParagraph,
 * which runs character checks (font, size, colour, bold) before paragraph checks (line spacing,
 * alignment, spacing, indents). Property values come from EffectiveFormattingResolver when one is
 * found for the styles; otherwise the code walks direct properties, the basedOn style chain and
 * document defaults, and the first source that defines a value wins.
 */
using ZenviRix.AuditSystem.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Globalization;
using System.Text.RegularExpressions;
using OpenXmlParagraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;
using OpenXmlRun = DocumentFormat.OpenXml.Wordprocessing.Run;
using OpenXmlText = DocumentFormat.OpenXml.Wordprocessing.Text;

namespace ZenviRix.AuditSystem.Services;

public static class HeadingFormatAuditService
{
    /// <summary>
    /// Absolute tolerance used by NearlyEquals for every numeric comparison here: points, line
    /// multiples, lines and character indents. For example, 1.04 lines matches 1 line, but 1.06
    /// does not.
    /// </summary>
    private const double NumberTolerance = 0.05;
    private static readonly Regex ChapterHeadingRegex = new("^第[一二三四五六七八九十百千万0-9]+章", RegexOptions.Compiled);
    private static readonly Regex SectionHeadingRegex = new("^第[一二三四五六七八九十百千万0-9]+节", RegexOptions.Compiled);
    private static readonly Regex ArticleHeadingRegex = new("^第[一二三四五六七八九十百千万0-9]+条", RegexOptions.Compiled);
    private static readonly Regex ChineseListHeadingRegex = new("^[一二三四五六七八九十百千万]+[、．.]", RegexOptions.Compiled);
    private static readonly Regex ParenthesizedChineseHeadingRegex = new("^[（(][一二三四五六七八九十百千万]+[）)]", RegexOptions.Compiled);
    private static readonly Regex DecimalHeadingRegex = new("^(?<number>[0-9]+(?:\\.[0-9]+)+)(?:[.、\\s]|$)", RegexOptions.Compiled);

    public static void Audit(
        MainDocumentPart mainPart,
        Body body,
        HeadingRuleSettings settings,
        AuditRunResult result,
        CancellationToken cancellationToken,
        DocumentAuditIndex? documentIndex = null,
        bool allowNearBlackTextColor = false)
    {
        // mainPart, body, settings and result must be non-null; documentIndex is optional and only
        // enables issue location attachment.
        ArgumentNullException.ThrowIfNull(mainPart);
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(result);

        var styles = mainPart.StyleDefinitionsPart?.Styles;
        var themeFontResolver = EffectiveFormattingResolver.GetOrCreate(mainPart);
        // With no index the locator stays null, so the ?. calls below simply skip attaching
        // locations to new issues.
        var locatorService = documentIndex is null ? null : new IssueLocatorService(documentIndex);
        var targets = BuildHeadingTargets(settings);
        var classificationService = new HeadingClassificationService(mainPart, settings);
        // Occurrence counters are keyed by heading level number, so numbering restarts per level:
        // a sequence of level 1, level 2, level 1 headings yields locations 第1处, 第1处 and 第2处 for
        // their respective display names.
        var counters = new Dictionary<int, int>();

        // Descendants visits paragraphs at any depth in the body, not only its direct children, in
        // document order.
        foreach (var paragraph in body.Descendants<OpenXmlParagraph>())
        {
            // Cancellation is checked once per paragraph, so an abort takes effect between
            // paragraphs and leaves issues already added in the result.
            cancellationToken.ThrowIfCancellationRequested();
            var paragraphText = GetParagraphText(paragraph);
            // Whitespace-only paragraphs are dropped before classification, so they are never
            // reported as candidates and never advance a counter.
            if (string.IsNullOrWhiteSpace(paragraphText))
            {
                continue;
            }

            var classification = classificationService.Classify(paragraph);
            // Unknown candidates become tips only when the recognition setting asks for it;
            // otherwise the paragraph falls through to the IsHeading test like any other.
            if (classification.Classification == HeadingParagraphClassification.UnknownHeadingCandidate &&
                settings.RecognitionSettings.ReportUnknownHeadingCandidates)
            {
                // Recording the issue count before adding lets AttachNewIssues touch only the
                // issues created for this paragraph.
                var issueStartIndex = result.Issues.Count;
                result.Issues.Add(new AuditIssue
                {
                    Severity = AuditIssueSeverity.Tip,
                    Category = "标题格式",
                    Location = "疑似标题",
                    Message = "检测到疑似标题，但尚未映射标题级别，请在标题设置中确认。",
                    Expected = "映射到明确的标题级别，或确认按正文审核",
                    Actual = classification.RecognitionDetail,
                    SourceText = MakePreview(paragraphText),
                    TargetType = "UnknownHeadingCandidate"
                });
                locatorService?.AttachNewIssues(result, issueStartIndex, paragraph);
                // A reported candidate is not audited for formatting and does not advance any
                // level counter.
                continue;
            }

            if (!classification.IsHeading)
            {
                continue;
            }

            // Each level appears at most once in targets, so FirstOrDefault picks that level's
            // rules; a level that is disabled has no target.
            var target = targets.FirstOrDefault(item => item.LevelNumber == classification.HeadingLevel);
            if (target is null)
            {
                // Headings of a disabled level are skipped entirely and are not counted, so
                // numbering for enabled levels is unaffected.
                continue;
            }

            var occurrence = counters.TryGetValue(target.LevelNumber, out var currentCount)
                ? currentCount + 1
                : 1;
            counters[target.LevelNumber] = occurrence;

            var location = $"{target.DisplayName}第{occurrence}处";
            var sourceText = MakePreview(paragraphText);
            // Same start-index technique as above: every issue AuditHeadingParagraph adds lies at
            // or after this index and receives this paragraph's location.
            var issueStart = result.Issues.Count;
            AuditHeadingParagraph(paragraph, styles, themeFontResolver, target, result, location, sourceText, documentIndex, allowNearBlackTextColor);
            locatorService?.AttachNewIssues(result, issueStart, paragraph);
        }
    }

    /// <summary>
    /// Builds the list in fixed level order 1 to 6 and includes only enabled levels, so it holds
    /// between zero and six targets with distinct level numbers.
    /// </summary>
    private static List<HeadingLevelTarget> BuildHeadingTargets(HeadingRuleSettings settings)
    {
        var targets = new List<HeadingLevelTarget>();
        AddTarget(targets, settings.Level1, 1, "一级标题");
        AddTarget(targets, settings.Level2, 2, "二级标题");
        AddTarget(targets, settings.Level3, 3, "三级标题");
        AddTarget(targets, settings.Level4, 4, "四级标题");
        AddTarget(targets, settings.Level5, 5, "五级标题");
        AddTarget(targets, settings.Level6, 6, "六级标题");
        return targets;
    }

    private static void AddTarget(
        ICollection<HeadingLevelTarget> targets,
        HeadingLevelRuleSettings levelSettings,
        int levelNumber,
        string defaultDisplayName)
    {
        // A disabled level contributes no target, which makes Audit ignore headings classified at
        // that level.
        if (!levelSettings.IsEnabled)
        {
            return;
        }

        // A blank configured display name falls back to the built-in Chinese level name, and null
        // recognition text becomes empty so later Trim calls cannot fail.
        targets.Add(new HeadingLevelTarget
        {
            LevelNumber = levelNumber,
            DisplayName = string.IsNullOrWhiteSpace(levelSettings.DisplayName) ? defaultDisplayName : levelSettings.DisplayName,
            RecognitionMode = levelSettings.RecognitionMode ?? string.Empty,
            RecognitionValue = levelSettings.RecognitionValue ?? string.Empty,
            Settings = levelSettings
        });
    }

    private static HeadingLevelTarget? FindMatchingTarget(
        OpenXmlParagraph paragraph,
        string paragraphText,
        Styles? styles,
        IEnumerable<HeadingLevelTarget> targets)
    {
        var styleInfo = GetParagraphStyleInfo(paragraph, styles);
        var orderedTargets = targets.ToList();

        foreach (var target in orderedTargets)
        {
            if (MatchesHeadingTarget(styleInfo, target))
            {
                return target;
            }
        }

        if (!styleInfo.OutlineLevel.HasValue)
        {
            return null;
        }

        var semanticLevel = InferSemanticHeadingLevel(paragraphText);
        return semanticLevel.HasValue
            ? orderedTargets.FirstOrDefault(target => target.LevelNumber == semanticLevel.Value)
            : null;
    }

    private static int? InferSemanticHeadingLevel(string paragraphText)
    {
        var text = (paragraphText ?? string.Empty).TrimStart();
        if (text.Length == 0)
        {
            return null;
        }

        if (ChapterHeadingRegex.IsMatch(text))
        {
            return 1;
        }

        if (SectionHeadingRegex.IsMatch(text) || ChineseListHeadingRegex.IsMatch(text))
        {
            return 2;
        }

        if (ArticleHeadingRegex.IsMatch(text) || ParenthesizedChineseHeadingRegex.IsMatch(text))
        {
            return 3;
        }

        var decimalMatch = DecimalHeadingRegex.Match(text);
        if (decimalMatch.Success)
        {
            var dotCount = decimalMatch.Groups["number"].Value.Count(character => character == '.');
            return Math.Clamp(dotCount + 1, 1, 4);
        }

        return null;
    }

    private static bool MatchesHeadingTarget(ParagraphStyleInfo styleInfo, HeadingLevelTarget target)
    {
        var mode = target.RecognitionMode.Trim();
        var value = target.RecognitionValue.Trim();
        var useStyle = mode.Contains("样式", StringComparison.OrdinalIgnoreCase) ||
                       mode.Contains("Style", StringComparison.OrdinalIgnoreCase);
        var useOutline = mode.Contains("大纲", StringComparison.OrdinalIgnoreCase) ||
                         mode.Contains("级别", StringComparison.OrdinalIgnoreCase) ||
                         mode.Contains("Outline", StringComparison.OrdinalIgnoreCase);

        if (useStyle)
        {
            if (MatchesStyle(styleInfo, value))
            {
                return true;
            }

            return IsBuiltInHeadingStyleReference(value, target.LevelNumber) &&
                   styleInfo.OutlineLevel == target.LevelNumber;
        }

        if (useOutline)
        {
            return MatchesOutlineLevel(styleInfo, value, target.LevelNumber);
        }

        return MatchesStyle(styleInfo, value) || MatchesOutlineLevel(styleInfo, value, target.LevelNumber);
    }

    private static bool MatchesStyle(ParagraphStyleInfo styleInfo, string recognitionValue)
    {
        if (string.IsNullOrWhiteSpace(recognitionValue))
        {
            return false;
        }

        var expected = NormalizeStyleText(recognitionValue);
        var candidates = new[] { styleInfo.StyleId, styleInfo.StyleName }
            .Concat(styleInfo.Aliases)
            .Where(value => !string.IsNullOrWhiteSpace(value));

        return candidates.Any(candidate => string.Equals(
            NormalizeStyleText(candidate),
            expected,
            StringComparison.OrdinalIgnoreCase));
    }

    private static bool MatchesOutlineLevel(
        ParagraphStyleInfo styleInfo,
        string recognitionValue,
        int defaultLevelNumber)
    {
        var expectedLevel = TryExtractHeadingLevel(recognitionValue, out var parsedLevel)
            ? parsedLevel
            : defaultLevelNumber;

        return styleInfo.OutlineLevel == expectedLevel;
    }

    private static ParagraphStyleInfo GetParagraphStyleInfo(OpenXmlParagraph paragraph, Styles? styles)
    {
        var styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value ?? string.Empty;
        var style = FindStyle(styles, styleId);
        var aliases = new List<string>();
        var aliasText = style?.Aliases?.Val?.Value ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(aliasText))
        {
            aliases.AddRange(aliasText.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
        }

        return new ParagraphStyleInfo
        {
            StyleId = styleId,
            StyleName = style?.StyleName?.Val?.Value ?? string.Empty,
            Aliases = aliases,
            OutlineLevel = ResolveOutlineLevel(paragraph, styles, styleId)
        };
    }

    private static int? ResolveOutlineLevel(OpenXmlParagraph paragraph, Styles? styles, string styleId)
    {
        var directLevel = ConvertOutlineLevel(paragraph.ParagraphProperties?.OutlineLevel);
        if (directLevel.HasValue)
        {
            return directLevel;
        }

        foreach (var style in GetStyleChain(styles, styleId))
        {
            var inheritedLevel = ConvertOutlineLevel(style.StyleParagraphProperties?.OutlineLevel);
            if (inheritedLevel.HasValue)
            {
                return inheritedLevel;
            }
        }

        var styleText = styleId + " " + FindStyle(styles, styleId)?.StyleName?.Val?.Value;
        return IsHeadingStyleText(styleText) && TryExtractHeadingLevel(styleText, out var level) ? level : null;
    }

    private static int? ConvertOutlineLevel(OutlineLevel? outlineLevel)
    {
        if (outlineLevel?.Val == null)
        {
            return null;
        }

        var rawLevel = outlineLevel.Val.Value;
        return rawLevel is >= 0 and < 9 ? rawLevel + 1 : null;
    }

    private static bool IsTableOfContentsParagraph(OpenXmlParagraph paragraph, Styles? styles)
    {
        var styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value ?? string.Empty;
        var style = FindStyle(styles, styleId);
        var styleText = styleId + " " + style?.StyleName?.Val?.Value;
        if (styleText.Contains("TOC", StringComparison.OrdinalIgnoreCase) ||
            styleText.Contains("目录", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return paragraph.Descendants<FieldCode>()
            .Any(fieldCode => (fieldCode.Text ?? string.Empty).Contains("PAGEREF", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsHeadingStyleText(string? styleText)
    {
        var text = styleText ?? string.Empty;
        return text.Contains("Heading", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("标题", StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryExtractHeadingLevel(string? text, out int level)
    {
        level = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        foreach (var character in text)
        {
            if (character is >= '1' and <= '9')
            {
                level = character - '0';
                return true;
            }
        }

        var numberMap = new Dictionary<string, int>
        {
            ["一级"] = 1,
            ["一"] = 1,
            ["二级"] = 2,
            ["二"] = 2,
            ["三级"] = 3,
            ["三"] = 3,
            ["四级"] = 4,
            ["四"] = 4
        };

        foreach (var pair in numberMap)
        {
            if (text.Contains(pair.Key, StringComparison.OrdinalIgnoreCase))
            {
                level = pair.Value;
                return true;
            }
        }

        return false;
    }

    private static string NormalizeStyleText(string? value)
    {
        var text = value ?? string.Empty;
        var normalized = text
            .Replace(" ", string.Empty)
            .Replace("_", string.Empty)
            .Replace("-", string.Empty)
            .Trim()
            .ToLowerInvariant();

        if (TryExtractHeadingLevel(text, out var level) &&
            (normalized.Contains("heading", StringComparison.OrdinalIgnoreCase) ||
             normalized.Contains("标题", StringComparison.OrdinalIgnoreCase)))
        {
            return $"heading{level}";
        }

        return normalized;
    }

    private static bool IsBuiltInHeadingStyleReference(string recognitionValue, int expectedLevel)
    {
        if (!TryExtractHeadingLevel(recognitionValue, out var level) || level != expectedLevel)
        {
            return false;
        }

        return recognitionValue.Contains("标题", StringComparison.OrdinalIgnoreCase) ||
               recognitionValue.Contains("Heading", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Audits one heading paragraph against its level's rules; issues are appended in a fixed
    /// order: all character checks first, then paragraph checks.
    /// </summary>
    private static void AuditHeadingParagraph(
        OpenXmlParagraph paragraph,
        Styles? styles,
        EffectiveFormattingResolver themeFontResolver,
        HeadingLevelTarget target,
        AuditRunResult result,
        string location,
        string sourceText,
        DocumentAuditIndex? documentIndex,
        bool allowNearBlackTextColor)
    {
        // Only runs the resolver considers visibly textual take part in the checks.
        var textRuns = paragraph.Descendants<OpenXmlRun>()
            .Where(HasVisibleText)
            .ToList();
        if (textRuns.Count == 0)
        {
            // A paragraph whose text lies only in runs without visible text yields no issues at
            // all, even though Audit saw non-blank text in it.
            return;
        }

        var settings = target.Settings;
        AuditRunFormatting(paragraph, textRuns, styles, themeFontResolver, settings, result, location, sourceText, documentIndex, allowNearBlackTextColor);
        AuditParagraphFormatting(paragraph, textRuns, styles, themeFontResolver, settings, result, location, sourceText);
    }

    private static void AuditRunFormatting(
        OpenXmlParagraph paragraph,
        IReadOnlyCollection<OpenXmlRun> textRuns,
        Styles? styles,
        EffectiveFormattingResolver themeFontResolver,
        HeadingLevelRuleSettings settings,
        AuditRunResult result,
        string location,
        string sourceText,
        DocumentAuditIndex? documentIndex,
        bool allowNearBlackTextColor)
    {
        // Per-character effective formatting is resolved once and shared by the font name, font
        // size and bold checks; the colour check instead works run by run.
        var characters = themeFontResolver.ResolveVisibleCharacterFormatting(paragraph, default, documentIndex);

        if (settings.CheckFontName)
        {
            var expectedFontName = settings.FontName;
            // Only characters whose font is confirmed and differs from the expected one are
            // reported, so characters with an unresolved font never raise a font issue. Adjacent
            // mismatches with the same font become one issue, and the raw font name is shown when
            // present.
            foreach (var range in GroupCharacterRanges(characters, item => item.HasConfirmedFont && !EffectiveFormattingResolver.FontNamesEqual(item.FontName, expectedFontName), item => string.IsNullOrWhiteSpace(item.RawFontName) ? item.FontName : item.RawFontName))
            {
                AddIssue(result, location, $"要求标题{expectedFontName}，字符“{range.Text}”当前为{range.Value}。", expectedFontName, range.Value, sourceText, range.Text);
                // result.Issues[^1] is the issue AddIssue has just appended, which receives the
                // range's character position.
                ApplyCharacterRange(result.Issues[^1], range);
            }
        }

        if (settings.CheckFontSize)
        {
            var expectedFontSize = settings.FontSize;
            // An expected size that is neither a Chinese size name nor a number produces a single
            // configuration issue, and the per-character size check is skipped.
            if (!TryGetFontSizePoints(expectedFontSize, out var expectedPoints))
            {
                AddIssue(result, location, "标题字号规则无法识别。", expectedFontSize, "无法执行字号检查", sourceText);
            }
            else
            {
                // A character with no resolved size counts as a mismatch, so undefined sizes are
                // reported rather than silently accepted.
                foreach (var range in GroupCharacterRanges(characters, item => !item.FontSizePoints.HasValue || !NearlyEquals(item.FontSizePoints.Value, expectedPoints), item => EffectiveFormattingResolver.FormatFontSize(item.FontSizePoints)))
                {
                    AddIssue(result, location, $"要求标题字号为{expectedFontSize}，字符“{range.Text}”当前为{range.Value}。", expectedFontSize, range.Value, sourceText, range.Text);
                    ApplyCharacterRange(result.Issues[^1], range);
                }
            }
        }

        if (settings.CheckFontColor)
        {
            var expectedFontColor = settings.FontColor;
            // Each run's effective colour is resolved, and duplicates are removed
            // case-insensitively to build the actual-value text.
            var actualColors = textRuns
                .Select(run => ResolveFontColor(run, paragraph, styles))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Colour mismatches produce at most one issue per paragraph, unlike the per-range
            // issues above.
            if (!actualColors.All(actualColor =>
                ColorMatches(expectedFontColor, actualColor, allowNearBlackTextColor)))
            {
                var actualText = BuildMixedText(actualColors.Select(FormatColor).ToList(), "混合颜色");
                // The highlight is the longest stretch of consecutive runs whose own colour fails
                // the comparison.
                var highlightText = BuildHighlightText(textRuns, run =>
                    !ColorMatches(expectedFontColor, ResolveFontColor(run, paragraph, styles), allowNearBlackTextColor));

                AddIssue(result, location, $"要求标题字体颜色为{expectedFontColor}，当前为{actualText}。", expectedFontColor, actualText, sourceText, highlightText);
            }
        }

        if (settings.CheckBold)
        {
            var requirement = settings.BoldRequirement;
            // Because "不加粗" also contains "加粗", the second test is needed: a requirement of "加粗"
            // expects bold, "不加粗" expects not bold, and any text without "加粗" expects not bold.
            var expectedBold = requirement.Contains("加粗", StringComparison.OrdinalIgnoreCase) &&
                               !requirement.Contains("不加粗", StringComparison.OrdinalIgnoreCase);
            var expectedText = expectedBold ? "加粗" : "不加粗";

            foreach (var range in GroupCharacterRanges(characters, item => item.Bold != expectedBold, item => item.Bold ? "加粗" : "不加粗"))
            {
                AddIssue(result, location, $"要求标题{expectedText}，字符“{range.Text}”当前为{range.Value}。", expectedText, range.Value, sourceText, range.Text);
                ApplyCharacterRange(result.Issues[^1], range);
            }
        }
    }

    private static void AuditParagraphFormatting(
        OpenXmlParagraph paragraph,
        IReadOnlyCollection<OpenXmlRun> textRuns,
        Styles? styles,
        EffectiveFormattingResolver formattingResolver,
        HeadingLevelRuleSettings settings,
        AuditRunResult result,
        string location,
        string sourceText)
    {
        // Ordered paragraph property sources shared by the line spacing, alignment and spacing
        // lookups; the first source that defines a value wins.
        var paragraphSources = BuildParagraphPropertySources(paragraph, styles);
        // The first run with a resolvable size sets the reference size, defaulting to 12 points;
        // it converts point-based paragraph spacing into lines.
        var referenceFontSize = textRuns
            .Select(run => ResolveFontSizePoints(run, paragraph, styles))
            .FirstOrDefault(value => value.HasValue) ?? 12d;

        if (settings.CheckLineSpacing)
        {
            var expectedType = settings.LineSpacingType;
            var expectedValue = settings.LineSpacingValue;
            var actual = ResolveLineSpacing(paragraphSources);
            if (!LineSpacingMatches(expectedType, expectedValue, actual))
            {
                var expectedText = BuildExpectedLineSpacingText(expectedType, expectedValue);
                AddIssue(result, location, $"要求标题{expectedText}，当前为{actual.DisplayText}。", expectedText, actual.DisplayText, sourceText);
            }
        }

        if (settings.CheckAlignment)
        {
            // Only "居中" is rewritten, to match the resolver's "居中对齐"; any other setting must
            // already equal one of the resolved labels (case-insensitively) to pass.
            var expectedAlignment = NormalizeAlignment(settings.Alignment);
            var actualAlignment = ResolveAlignment(paragraphSources);
            if (!string.Equals(expectedAlignment, actualAlignment, StringComparison.OrdinalIgnoreCase))
            {
                AddIssue(result, location, $"要求标题{expectedAlignment}，当前为{actualAlignment}。", expectedAlignment, actualAlignment, sourceText);
            }
        }

        // Spacing before is checked first, then spacing after; each call returns at once when its
        // check is disabled.
        AuditParagraphSpacing(settings, paragraphSources, result, location, sourceText, referenceFontSize, true);
        AuditParagraphSpacing(settings, paragraphSources, result, location, sourceText, referenceFontSize, false);

        // Left and right indents are read in characters from the resolver's effective paragraph
        // formatting.
        var effectiveFormatting = formattingResolver.ResolveParagraphFormatting(paragraph);
        AuditIndent(
            settings.CheckLeftIndent,
            settings.LeftIndent,
            effectiveFormatting.LeftIndentCharacters,
            "左缩进",
            result,
            location,
            sourceText);
        AuditIndent(
            settings.CheckRightIndent,
            settings.RightIndent,
            effectiveFormatting.RightIndentCharacters,
            "右缩进",
            result,
            location,
            sourceText);

        if (settings.CheckFirstLineIndent)
        {
            var expectedText = settings.FirstLineIndent;
            // The first-line indent is read from a second ResolveParagraphFormatting call and
            // compared in characters like the other indents.
            var actualValue = formattingResolver
                .ResolveParagraphFormatting(paragraph)
                .FirstLineIndentCharacters;
            if (!TryParseNumber(expectedText, out var expectedValue))
            {
                AddIssue(result, location, "标题首行缩进规则数值无效。", expectedText, "无法执行检查", sourceText);
            }
            else if (!NearlyEquals(expectedValue, actualValue))
            {
                var expectedFormatted = $"{expectedValue:0.00}字符";
                var actualFormatted = $"{actualValue:0.00}字符";
                AddIssue(result, location, $"要求标题首行缩进{expectedFormatted}，当前为{actualFormatted}。", expectedFormatted, actualFormatted, sourceText);
            }
        }
    }

    /// <summary>
    /// Shared by the left and right indent checks: disabled does nothing, an unparseable expected
    /// value produces one configuration issue, and otherwise values are compared in characters
    /// within the tolerance and shown with two decimals.
    /// </summary>
    private static void AuditIndent(
        bool enabled,
        string expectedText,
        double actualValue,
        string displayName,
        AuditRunResult result,
        string location,
        string sourceText)
    {
        if (!enabled)
        {
            return;
        }

        if (!TryParseNumber(expectedText, out var expectedValue))
        {
            AddIssue(result, location, $"标题{displayName}规则数值无效。", expectedText, "无法执行检查", sourceText);
            return;
        }

        if (!NearlyEquals(expectedValue, actualValue))
        {
            AddIssue(result, location, $"要求标题{displayName}{expectedValue:0.00}字符，当前为{actualValue:0.00}字符。", $"{expectedValue:0.00}字符", $"{actualValue:0.00}字符", sourceText);
        }
    }

    /// <summary>
    /// Checks spacing before (isBefore true) or after; the expected value is in lines, and the
    /// actual value is converted to lines by ResolveParagraphSpacing.
    /// </summary>
    private static void AuditParagraphSpacing(
        HeadingLevelRuleSettings settings,
        IReadOnlyCollection<OpenXmlElement> sources,
        AuditRunResult result,
        string location,
        string sourceText,
        double referenceFontSize,
        bool isBefore)
    {
        var enabled = isBefore ? settings.CheckSpaceBefore : settings.CheckSpaceAfter;
        if (!enabled)
        {
            return;
        }

        var expectedText = isBefore ? settings.SpaceBefore : settings.SpaceAfter;
        var displayName = isBefore ? "段前间距" : "段后间距";
        // An unparseable expected spacing yields a configuration issue rather than a comparison.
        if (!TryParseNumber(expectedText, out var expected))
        {
            AddIssue(result, location, $"标题{displayName}规则数值无效。", expectedText, "无法执行检查", sourceText);
            return;
        }

        var actual = ResolveParagraphSpacing(sources, isBefore, referenceFontSize);
        // A match within the tolerance ends the check; any other outcome adds a mismatch issue
        // with the expected value formatted as lines.
        if (actual.LineValue.HasValue && NearlyEquals(actual.LineValue.Value, expected))
        {
            return;
        }

        var expectedFormatted = $"{expected:0.00}行";
        AddIssue(result, location, $"要求标题{displayName}{expectedFormatted}，当前为{actual.DisplayText}。", expectedFormatted, actual.DisplayText, sourceText);
    }

    /// <summary>
    /// Uses the resolver when one exists for these styles. Otherwise it takes the first property
    /// source with a font size, preferring the normal size over the complex-script size in the same
    /// source, and halves it because the stored value is in half-points: "32" gives 16 points.
    /// </summary>
    private static double? ResolveFontSizePoints(OpenXmlRun run, OpenXmlParagraph paragraph, Styles? styles)
    {
        var resolver = EffectiveFormattingResolver.FindForStyles(styles);
        if (resolver is not null)
        {
            return resolver.ResolveRunFormatting(run, paragraph).FontSizePoints;
        }

        foreach (var source in BuildRunPropertySources(run, paragraph, styles))
        {
            var raw = source.GetFirstChild<FontSize>()?.Val?.Value ??
                      source.GetFirstChild<FontSizeComplexScript>()?.Val?.Value;
            if (double.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
            {
                return value / 2d;
            }
        }

        return null;
    }

    /// <summary>
    /// Resolver path returns its final RGB. The fallback returns the first explicit colour value
    /// found, upper-cased, or "AUTO" when no source sets one.
    /// </summary>
    private static string ResolveFontColor(OpenXmlRun run, OpenXmlParagraph paragraph, Styles? styles)
    {
        var resolver = EffectiveFormattingResolver.FindForStyles(styles);
        if (resolver is not null)
        {
            return resolver.ResolveRunFormatting(run, paragraph).Color.FinalRgb;
        }

        foreach (var source in BuildRunPropertySources(run, paragraph, styles))
        {
            var value = source.GetFirstChild<Color>()?.Val?.Value;
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim().ToUpperInvariant();
            }
        }

        return "AUTO";
    }

    private static bool ResolveBold(OpenXmlRun run, OpenXmlParagraph paragraph, Styles? styles)
    {
        var resolver = EffectiveFormattingResolver.FindForStyles(styles);
        if (resolver is not null)
        {
            return resolver.ResolveRunFormatting(run, paragraph).Bold;
        }

        foreach (var source in BuildRunPropertySources(run, paragraph, styles))
        {
            var bold = source.GetFirstChild<Bold>();
            if (bold is not null)
            {
                return bold.Val?.Value ?? true;
            }
        }

        return false;
    }

    /// <summary>
    /// The first source with a numeric line value decides. The raw lineRule attribute in the
    /// WordprocessingML namespace is read first, and only when it is absent does the typed
    /// LineRule's string form or "Auto" apply.
    /// </summary>
    private static LineSpacingInfo ResolveLineSpacing(IEnumerable<OpenXmlElement> sources)
    {
        foreach (var source in sources)
        {
            var spacing = source.GetFirstChild<SpacingBetweenLines>();
            if (spacing?.Line?.Value is null ||
                !double.TryParse(spacing.Line.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var rawLine))
            {
                continue;
            }

            var rule = spacing.GetAttributes()
                .FirstOrDefault(attribute =>
                    string.Equals(attribute.LocalName, "lineRule", StringComparison.Ordinal) &&
                    string.Equals(attribute.NamespaceUri, "http://schemas.openxmlformats.org/wordprocessingml/2006/main", StringComparison.Ordinal))
                .Value ?? string.Empty;
            if (string.IsNullOrWhiteSpace(rule))
            {
                rule = spacing.LineRule?.Value.ToString() ?? "Auto";
            }

            // Exact and at-least values are in twentieths of a point: line="360" with rule exact
            // gives 18 points.
            var points = rawLine / 20d;
            if (string.Equals(rule, "Exact", StringComparison.OrdinalIgnoreCase))
            {
                return new LineSpacingInfo
                {
                    Kind = "Exact",
                    Value = points,
                    DisplayText = $"固定值{points:0.00}磅"
                };
            }

            if (string.Equals(rule, "AtLeast", StringComparison.OrdinalIgnoreCase))
            {
                return new LineSpacingInfo
                {
                    Kind = "AtLeast",
                    Value = points,
                    DisplayText = $"最小值{points:0.00}磅"
                };
            }

            // Auto values are in 240ths of a line: line="360" gives a multiple of 1.5, shown as
            // "1.5倍行距".
            var multiple = rawLine / 240d;
            return new LineSpacingInfo
            {
                Kind = "Auto",
                Value = multiple,
                DisplayText = FormatMultipleLineSpacing(multiple)
            };
        }

        // No source defines line spacing, so single spacing is reported.
        return new LineSpacingInfo
        {
            Kind = "Auto",
            Value = 1d,
            DisplayText = "单倍行距"
        };
    }

    /// <summary>
    /// Finds the jc element by local name in each source and uses the first non-blank val; left
    /// alignment is the default when no source sets one.
    /// </summary>
    private static string ResolveAlignment(IEnumerable<OpenXmlElement> sources)
    {
        foreach (var source in sources)
        {
            var jc = source.ChildElements
                .FirstOrDefault(element => string.Equals(element.LocalName, "jc", StringComparison.OrdinalIgnoreCase));
            var value = jc?.GetAttributes()
                .FirstOrDefault(attribute => string.Equals(attribute.LocalName, "val", StringComparison.OrdinalIgnoreCase))
                .Value;
            if (!string.IsNullOrWhiteSpace(value))
            {
                return NormalizeResolvedAlignment(value);
            }
        }

        return "左对齐";
    }

    /// <summary>
    /// Maps OOXML justification values to the Chinese labels used in messages and comparisons;
    /// unrecognised values are treated as left-aligned.
    /// </summary>
    private static string NormalizeResolvedAlignment(string value)
        => value.Trim().ToLowerInvariant() switch
        {
            "center" => "居中对齐",
            "right" or "end" => "右对齐",
            "both" => "两端对齐",
            "distribute" or "thaidistribute" => "分散对齐",
            "start" or "left" => "左对齐",
            _ => "左对齐"
        };

    /// <summary>
    /// Runs two passes over the sources: any source with a line-based value (beforeLines or
    /// afterLines) wins over every point-based value, even one in an earlier source.
    /// </summary>
    private static ParagraphSpacingInfo ResolveParagraphSpacing(
        IEnumerable<OpenXmlElement> sources,
        bool isBefore,
        double referenceFontSize)
    {
        var sourceList = sources.ToList();
        foreach (var source in sourceList)
        {
            var spacing = source.GetFirstChild<SpacingBetweenLines>();
            var lines = isBefore ? spacing?.BeforeLines?.Value : spacing?.AfterLines?.Value;
            if (!lines.HasValue)
            {
                continue;
            }

            // Line-based spacing is stored in hundredths of a line, so beforeLines="50" gives 0.50
            // lines.
            var value = lines.Value / 100d;
            return new ParagraphSpacingInfo
            {
                LineValue = value,
                DisplayText = $"{value:0.00}行"
            };
        }

        foreach (var source in sourceList)
        {
            var spacing = source.GetFirstChild<SpacingBetweenLines>();
            var rawValue = isBefore ? spacing?.Before?.Value : spacing?.After?.Value;
            if (!double.TryParse(rawValue, NumberStyles.Number, CultureInfo.InvariantCulture, out var twips))
            {
                continue;
            }

            // Point-based spacing is in twips: before="240" is 12 points, which is 1.00 line at a
            // 12-point reference size, or 0.75 lines at 16 points.
            var points = twips / 20d;
            // A non-positive reference size yields 0 lines instead of a division by zero.
            var lineValue = referenceFontSize <= 0 ? 0 : points / referenceFontSize;
            return new ParagraphSpacingInfo
            {
                LineValue = lineValue,
                DisplayText = $"{lineValue:0.00}行"
            };
        }

        // With nothing set in any source, spacing is reported as zero lines.
        return new ParagraphSpacingInfo
        {
            LineValue = 0,
            DisplayText = "0.00行"
        };
    }

    /// <summary>
    /// Builds the run property lookup order used by the fallback resolvers: direct run properties,
    /// the run style chain, the paragraph style's run properties chain, then document defaults.
    /// Callers stop at the first source that defines a value, so this order sets precedence.
    /// </summary>
    private static List<OpenXmlElement> BuildRunPropertySources(OpenXmlRun run, OpenXmlParagraph paragraph, Styles? styles)
    {
        var resolver = EffectiveFormattingResolver.FindForStyles(styles);
        if (resolver is not null)
        {
            return resolver.GetRunPropertySources(run, paragraph).ToList();
        }

        var sources = new List<OpenXmlElement>();
        if (run.RunProperties is not null)
        {
            sources.Add(run.RunProperties);
        }

        var runStyleId = run.RunProperties?.RunStyle?.Val?.Value;
        foreach (var style in GetStyleChain(styles, runStyleId))
        {
            if (style.StyleRunProperties is not null)
            {
                sources.Add(style.StyleRunProperties);
            }
        }

        var paragraphStyleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
        foreach (var style in GetStyleChain(styles, paragraphStyleId))
        {
            if (style.StyleRunProperties is not null)
            {
                sources.Add(style.StyleRunProperties);
            }
        }

        var docDefaults = styles?.DocDefaults?.RunPropertiesDefault?.RunPropertiesBaseStyle;
        if (docDefaults is not null)
        {
            sources.Add(docDefaults);
        }

        return sources;
    }

    /// <summary>
    /// Builds the paragraph lookup order: direct paragraph properties, the paragraph style chain
    /// from the style itself up its basedOn ancestors, then document default paragraph properties.
    /// </summary>
    private static List<OpenXmlElement> BuildParagraphPropertySources(OpenXmlParagraph paragraph, Styles? styles)
    {
        var resolver = EffectiveFormattingResolver.FindForStyles(styles);
        if (resolver is not null)
        {
            return resolver.GetParagraphPropertySources(paragraph).ToList();
        }

        var sources = new List<OpenXmlElement>();
        if (paragraph.ParagraphProperties is not null)
        {
            sources.Add(paragraph.ParagraphProperties);
        }

        var styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
        foreach (var style in GetStyleChain(styles, styleId))
        {
            if (style.StyleParagraphProperties is not null)
            {
                sources.Add(style.StyleParagraphProperties);
            }
        }

        var docDefaults = styles?.DocDefaults?.ParagraphPropertiesDefault?.ParagraphPropertiesBaseStyle;
        if (docDefaults is not null)
        {
            sources.Add(docDefaults);
        }

        return sources;
    }

    /// <summary>
    /// Yields the style and then each basedOn ancestor in turn. The visited set ends the walk on a
    /// cycle: A based on B based on A yields A and B only. A missing style also ends the walk.
    /// </summary>
    private static IEnumerable<Style> GetStyleChain(Styles? styles, string? styleId)
    {
        if (styles is null || string.IsNullOrWhiteSpace(styleId))
        {
            yield break;
        }

        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var currentId = styleId;

        while (!string.IsNullOrWhiteSpace(currentId) && visited.Add(currentId))
        {
            var style = FindStyle(styles, currentId);
            if (style is null)
            {
                yield break;
            }

            yield return style;
            currentId = style.BasedOn?.Val?.Value;
        }
    }

    /// <summary>
    /// Linear, case-insensitive search of top-level style elements by id; a null styles part or
    /// blank id yields null.
    /// </summary>
    private static Style? FindStyle(Styles? styles, string? styleId)
    {
        if (styles is null || string.IsNullOrWhiteSpace(styleId))
        {
            return null;
        }

        return styles.Elements<Style>().FirstOrDefault(style =>
            string.Equals(style.StyleId?.Value, styleId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the longest contiguous text of mismatched runs; runs without text are skipped and
    /// neither extend nor break a stretch. Runs "A" (mismatch), "B" (match), "CD" (mismatch) give
    /// "CD"; on a tie the earlier stretch is kept, and no mismatches give an empty string.
    /// </summary>
    private static string BuildHighlightText(
        IEnumerable<OpenXmlRun> runs,
        Func<OpenXmlRun, bool> isMismatch)
    {
        ArgumentNullException.ThrowIfNull(runs);
        ArgumentNullException.ThrowIfNull(isMismatch);

        var current = new System.Text.StringBuilder();
        var longest = string.Empty;
        foreach (var run in runs)
        {
            var text = GetRunText(run);
            if (string.IsNullOrEmpty(text))
            {
                continue;
            }

            if (isMismatch(run))
            {
                current.Append(text);
            }
            else
            {
                if (current.Length > longest.Length)
                {
                    longest = current.ToString();
                }

                current.Clear();
            }
        }

        // The final stretch has no following matching run to close it, so it is compared here.
        if (current.Length > longest.Length)
        {
            longest = current.ToString();
        }

        return longest;
    }

    private static string GetRunText(OpenXmlRun run)
        => string.Concat(run.Descendants<OpenXmlText>().Select(text => text.Text));

    private static bool HasVisibleText(OpenXmlRun run)
        => EffectiveFormattingResolver.HasVisibleText(run);

    /// <summary>
    /// Concatenates every text element in the paragraph with no formatting filter, then trims, so
    /// this text can include runs the visibility check later excludes.
    /// </summary>
    private static string GetParagraphText(OpenXmlParagraph paragraph)
        => string.Concat(paragraph.Descendants<OpenXmlText>().Select(text => text.Text)).Trim();

    /// <summary>
    /// Line breaks become spaces, and previews longer than 60 characters are cut to 60 followed by
    /// an ellipsis.
    /// </summary>
    private static string MakePreview(string text)
    {
        var normalized = text.Replace("\r", " ").Replace("\n", " ").Trim();
        return normalized.Length <= 60 ? normalized : normalized[..60] + "…";
    }

    /// <summary>
    /// Describes a set of actual values: none gives "未明确设置", one gives that value, and several give
    /// the label followed by at most the first four values joined with "、".
    /// </summary>
    private static string BuildMixedText(IReadOnlyCollection<string> values, string mixedLabel)
    {
        if (values.Count == 0)
        {
            return "未明确设置";
        }

        if (values.Count == 1)
        {
            return values.First();
        }

        return mixedLabel + "：" + string.Join("、", values.Take(4));
    }

    /// <summary>
    /// Accepts a Chinese size name (case-insensitive lookup), for example "小四" is 12 points, or an
    /// invariant-culture number with an optional "磅" suffix such as "10.5磅". Text like "12pt"
    /// fails, and so does a null or blank value.
    /// </summary>
    private static bool TryGetFontSizePoints(string fontSize, out double points)
    {
        points = 0;
        var normalized = fontSize?.Trim() ?? string.Empty;
        var chineseMap = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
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
        if (chineseMap.TryGetValue(normalized, out points))
        {
            return true;
        }

        normalized = normalized.Replace("磅", string.Empty);
        return double.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out points);
    }

    private static string FormatFontSize(double? points)
    {
        if (!points.HasValue)
        {
            return "未明确设置";
        }

        var chineseMap = new Dictionary<double, string>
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
        foreach (var pair in chineseMap)
        {
            if (NearlyEquals(points.Value, pair.Key))
            {
                return pair.Value;
            }
        }

        return $"{points.Value:0.##}磅";
    }

    private static bool ColorMatches(string expectedColor, string actualColor, bool allowNearBlack = false)
        => EffectiveColorComparer.MatchesExpected(expectedColor, actualColor, allowNearBlack);

    /// <summary>
    /// Strips a leading '#' and upper-cases the code; a few common values get Chinese names, and
    /// every other value is shown as "#RRGGBB".
    /// </summary>
    private static string FormatColor(string colorCode)
    {
        var code = colorCode.Trim().TrimStart('#').ToUpperInvariant();
        return code switch
        {
            "AUTO" => "自动",
            "000000" => "黑色",
            "FF0000" => "红色",
            "0000FF" => "蓝色",
            "808080" or "7F7F7F" => "灰色",
            _ => "#" + code
        };
    }

    /// <summary>
    /// A type containing "固定" needs an exact actual spacing whose points equal the parsed expected
    /// value within the tolerance. Every other type needs auto spacing, so an at-least actual value
    /// never matches.
    /// </summary>
    private static bool LineSpacingMatches(string expectedType, string expectedValue, LineSpacingInfo actual)
    {
        var type = expectedType?.Trim() ?? string.Empty;
        if (type.Contains("固定", StringComparison.OrdinalIgnoreCase))
        {
            return actual.Kind == "Exact" &&
                   actual.Value.HasValue &&
                   TryParseNumber(expectedValue, out var exactExpected) &&
                   NearlyEquals(actual.Value.Value, exactExpected);
        }

        if (actual.Kind != "Auto" || !actual.Value.HasValue)
        {
            return false;
        }

        // For multiple spacing the expected value text is not used; the multiple comes from the
        // type text: "1.5" gives 1.5, "2倍" or "2.0" gives 2, and anything else such as "单倍行距"
        // gives 1.
        var expectedMultiple = type.Contains("1.5") ? 1.5 : type.Contains("2倍") || type.Contains("2.0") ? 2 : 1;
        return NearlyEquals(actual.Value.Value, expectedMultiple);
    }

    /// <summary>
    /// Non-fixed types are echoed as written; a fixed type with a numeric value reads, for example,
    /// "固定值18.00磅", and with an unparseable value just "固定值".
    /// </summary>
    private static string BuildExpectedLineSpacingText(string lineSpacingType, string lineSpacingValue)
    {
        var type = lineSpacingType?.Trim() ?? string.Empty;
        if (!type.Contains("固定", StringComparison.OrdinalIgnoreCase))
        {
            return type;
        }

        return TryParseNumber(lineSpacingValue, out var value) ? $"固定值{value:0.00}磅" : "固定值";
    }

    /// <summary>
    /// Named labels apply within the tolerance; any other multiple prints with up to two decimals,
    /// for example 1.25 becomes "1.25倍行距".
    /// </summary>
    private static string FormatMultipleLineSpacing(double multiple)
    {
        if (NearlyEquals(multiple, 1)) return "单倍行距";
        if (NearlyEquals(multiple, 1.5)) return "1.5倍行距";
        if (NearlyEquals(multiple, 2)) return "2倍行距";
        return $"{multiple:0.##}倍行距";
    }

    /// <summary>
    /// Null becomes empty, which never equals a resolved label, so the alignment check reports a
    /// mismatch.
    /// </summary>
    private static string NormalizeAlignment(string alignment)
        => alignment?.Trim() switch
        {
            "居中" => "居中对齐",
            "左对齐" => "左对齐",
            "右对齐" => "右对齐",
            "两端对齐" => "两端对齐",
            "分散对齐" => "分散对齐",
            var value => value ?? string.Empty
        };

    /// <summary>
    /// A comma is turned into a dot before invariant parsing, so "1,5" reads as 1.5; blank text
    /// fails and leaves 0.
    /// </summary>
    private static bool TryParseNumber(string? valueText, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(valueText))
        {
            return false;
        }

        return double.TryParse(valueText.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// The comparison is inclusive: a difference of exactly the tolerance still counts as equal.
    /// </summary>
    private static bool NearlyEquals(double left, double right)
        => Math.Abs(left - right) <= NumberTolerance;

    /// <summary>
    /// Lazily merges mismatched characters into ranges: a character joins the current range only
    /// when it starts exactly where the range ends and has the same value (case-insensitive). A
    /// matching character, a gap or a new value closes the range. Characters at 0, 1, 2 with values
    /// 宋体, 宋体, 黑体 give ranges (0, 2, 宋体) and (2, 1, 黑体).
    /// </summary>
    private static IEnumerable<CharacterFormattingRange> GroupCharacterRanges(
        IEnumerable<ResolvedVisibleCharacterFormatting> characters,
        Func<ResolvedVisibleCharacterFormatting, bool> isMismatch,
        Func<ResolvedVisibleCharacterFormatting, string> valueSelector)
    {
        CharacterFormattingRange? current = null;
        foreach (var character in characters)
        {
            if (!isMismatch(character))
            {
                if (current is not null)
                {
                    yield return current;
                }

                current = null;
                continue;
            }

            var value = valueSelector(character);
            if (current is not null &&
                current.Start + current.Length == character.CharacterStart &&
                string.Equals(current.Value, value, StringComparison.OrdinalIgnoreCase))
            {
                // The record is copied with extended text and length; Start and Value stay from
                // the range's first character.
                current = current with
                {
                    Text = current.Text + character.Character,
                    Length = current.Length + character.CharacterLength
                };
                continue;
            }

            if (current is not null)
            {
                yield return current;
            }

            current = new CharacterFormattingRange(
                character.Character,
                character.CharacterStart,
                character.CharacterLength,
                value);
        }

        if (current is not null)
        {
            yield return current;
        }
    }

    /// <summary>
    /// Character and highlight positions are set to the same range, and the mismatched text is
    /// stored as the original characters.
    /// </summary>
    private static void ApplyCharacterRange(AuditIssue issue, CharacterFormattingRange range)
    {
        issue.CharacterStart = range.Start;
        issue.CharacterLength = range.Length;
        issue.HighlightStart = range.Start;
        issue.HighlightLength = range.Length;
        issue.OriginalCharacter = range.Text;
    }

    /// <summary>
    /// Every formatting mismatch or configuration issue is added with Format severity and the
    /// heading category; highlightText stays empty unless a check supplies one.
    /// </summary>
    private static void AddIssue(
        AuditRunResult result,
        string location,
        string message,
        string expected,
        string actual,
        string sourceText,
        string highlightText = "")
    {
        result.Issues.Add(new AuditIssue
        {
            Severity = AuditIssueSeverity.Format,
            Category = "标题格式",
            Location = location,
            Message = message,
            Expected = expected,
            Actual = actual,
            SourceText = sourceText,
            HighlightText = highlightText
        });
    }

    /// <summary>
    /// One enabled heading level: its number for matching classifications, the display name used in
    /// location labels, and the rule settings that drive each check. AddTarget always assigns
    /// Settings.
    /// </summary>
    private sealed class HeadingLevelTarget
    {
        public int LevelNumber { get; init; }

        public string DisplayName { get; init; } = string.Empty;

        public string RecognitionMode { get; init; } = string.Empty;

        public string RecognitionValue { get; init; } = string.Empty;

        public HeadingLevelRuleSettings Settings { get; init; } = null!;
    }

    private sealed class ParagraphStyleInfo
    {
        public int? OutlineLevel { get; init; }

        public string StyleId { get; init; } = string.Empty;

        public string StyleName { get; init; } = string.Empty;

        public IReadOnlyCollection<string> Aliases { get; init; } = Array.Empty<string>();
    }

    /// <summary>
    /// Kind is "Exact", "AtLeast" or "Auto"; Value holds points for the first two and a line
    /// multiple for Auto.
    /// </summary>
    private sealed class LineSpacingInfo
    {
        public double? Value { get; init; }

        public string Kind { get; init; } = string.Empty;

        public string DisplayText { get; init; } = string.Empty;
    }

    /// <summary>
    /// LineValue is spacing expressed in lines, whether it came from line units or from points
    /// divided by the reference font size.
    /// </summary>
    private sealed class ParagraphSpacingInfo
    {
        public double? LineValue { get; init; }

        public string DisplayText { get; init; } = string.Empty;
    }

    /// <summary>
    /// A run of adjacent mismatched characters sharing one displayed actual value; Start and Length
    /// use the resolver's character positions.
    /// </summary>
    private sealed record CharacterFormattingRange(string Text, int Start, int Length, string Value);
}
