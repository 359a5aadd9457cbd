/*
 * Cleans up a finished audit run's issue list in place. Each issue has its text fields flattened
 * and its highlight and character ranges filled from one another. If no target type is set, a
 * target type and indices are parsed from the leading pattern of its Location text. Each issue
 * then gets an anchor text, a location key and a duplicate key; the duplicate key decides whether
 * it folds into an earlier issue with the same key. The kept issues are sorted by document part,
 * locator position, table coordinates, character offset, rule and severity, then renumbered from 1
 * and put back into the run's issue collection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZenviRix.AuditSystem.Audit;
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// 审核结果后处理服务。
/// </summary>
/// <summary><para>负责审核结果后处理，包括重复合并。</para></summary>
public static class AuditResultPostProcessor
{
    /// <summary>
    /// Any run of whitespace; NormalizeSingleLine turns line breaks into spaces first and then
    /// collapses each run to a single space.
    /// </summary>
    private static readonly Regex MultipleWhitespaceRegex = new(
        pattern: @"\s+",
        options: RegexOptions.Compiled);

    /// <summary>
    /// Matches a leading paragraph range such as "正文第3至5段", giving start 3 and end 5. The digits
    /// must be followed by the range marker, so a single-paragraph location like "正文第3段" does not
    /// match here.
    /// </summary>
    private static readonly Regex ParagraphRangeRegex = new(
        pattern: @"^(?:正文|文档)第(?<start>\d+)至(?<end>\d+)段",
        options: RegexOptions.Compiled);

    private static readonly Regex ParagraphRegex = new(
        pattern: @"^(?:正文|文档)第(?<index>\d+)段",
        options: RegexOptions.Compiled);

    private static readonly Regex SectionRegex = new(
        pattern: @"^第(?<index>\d+)节",
        options: RegexOptions.Compiled);

    /// <summary>
    /// The heading level is one of four Chinese numerals, which ConvertHeadingLevel turns into 1 to
    /// 4; "二级标题第4处" yields Heading2 with index 4.
    /// </summary>
    private static readonly Regex HeadingRegex = new(
        pattern: @"^(?<level>[一二三四])级标题第(?<index>\d+)处",
        options: RegexOptions.Compiled);

    private static readonly Regex TableRegex = new(
        pattern: @"^第(?<index>\d+)个表格",
        options: RegexOptions.Compiled);

    private static readonly Regex ImageRegex = new(
        pattern: @"^(?<area>正文|页眉|页脚)第(?<index>\d+)张图片",
        options: RegexOptions.Compiled);

    /// <summary>
    /// A header paragraph carries two numbers: "页眉1第2段" gives area index 1 and paragraph index 2.
    /// The footer pattern below has the same shape.
    /// </summary>
    private static readonly Regex HeaderParagraphRegex = new(
        pattern: @"^页眉(?<areaIndex>\d+)第(?<paragraphIndex>\d+)段",
        options: RegexOptions.Compiled);

    private static readonly Regex FooterParagraphRegex = new(
        pattern: @"^页脚(?<areaIndex>\d+)第(?<paragraphIndex>\d+)段",
        options: RegexOptions.Compiled);

    private static readonly Regex FootnoteParagraphRegex = new(
        pattern: @"^脚注第(?<index>\d+)段",
        options: RegexOptions.Compiled);

    private static readonly Regex EndnoteParagraphRegex = new(
        pattern: @"^尾注第(?<index>\d+)段",
        options: RegexOptions.Compiled);

    private static readonly Regex LocalPathRegex = new(
        pattern: @"^本地路径第(?<index>\d+)处",
        options: RegexOptions.Compiled);

    private static readonly Regex BlankPageRegex = new(
        pattern: @"^疑似空白页（分页区段(?<index>\d+)）",
        options: RegexOptions.Compiled);

    /// <summary>
    /// The longest anchor text built from fallback fields before it is cut and marked with an
    /// ellipsis.
    /// </summary>
    private const int MaximumAnchorLength = 100;

    /// <summary>
    /// 对审核结果进行合并、定位补全、排序和序号重建。
    /// </summary>
    /// <param name="result">审核结果</param>
    /// <param name="deduplicationSet">可选的去重集合</param>
    public static void Process(
        AuditRunResult result,
        ISet<string>? deduplicationSet = null)
    {
        ArgumentNullException.ThrowIfNull(result);

        // The caller's set is emptied first, so after the call it holds only the duplicate keys of
        // this run.
        if (deduplicationSet is not null)
        {
            deduplicationSet.Clear();
        }

        // Copies the issues first, because result.Issues is cleared and refilled at the end.
        var enrichedIssues = result.Issues.ToList();

        // Keyed by duplicate key. The first issue seen for a key is kept, and later ones only add
        // to its count and fill its blank fields.
        var mergedIssues = new Dictionary<string, AuditIssue>(StringComparer.OrdinalIgnoreCase);

        foreach (var issue in enrichedIssues)
        {
            // The steps run in this order because each feeds the next. The normalized Location is
            // what InferLocationData parses, and the target type, indices and text set here are
            // what the anchor, location and duplicate keys are built from.
            NormalizeIssue(issue);
            RuleDefinitionCatalog.AssignIdentity(issue);
            InferLocationData(issue);

            if (string.IsNullOrWhiteSpace(issue.AnchorText))
            {
                // Only a blank anchor is replaced; an anchor already supplied is kept in its
                // normalized form.
                issue.AnchorText = BuildAnchorText(issue);
            }

            // An issue with a node id takes its key from its locator. Otherwise the key comes from
            // the target type and indices inferred above.
            issue.LocationKey = string.IsNullOrWhiteSpace(issue.NodeId)
                ? BuildLocationKey(issue)
                : issue.Locator.BuildLocationKey();
            string duplicateKey = BuildDuplicateKey(issue);
            // Runs for every issue, so the set also receives keys whose issues end up merged; a
            // key already in the set is not added again.
            deduplicationSet?.Add(duplicateKey);

            if (mergedIssues.TryGetValue(duplicateKey, out AuditIssue? existingIssue))
            {
                // A duplicate passes on its own count, and a count below 1 still counts as one.
                // Example: a kept issue at 2 plus a duplicate at 3 gives 5.
                existingIssue.DuplicateCount += Math.Max(1, issue.DuplicateCount);
                MergeIssueInformation(existingIssue, issue);
            }
            else
            {
                // A count here is normally already at least 1 from NormalizeIssue; this guards the
                // first issue stored for a key.
                if (issue.DuplicateCount <= 0)
                {
                    issue.DuplicateCount = 1;
                }

                mergedIssues.Add(duplicateKey, issue);
            }
        }


        // Missing or negative positions sort as int.MaxValue, so issues without a locator, table
        // coordinate or offset come after located ones in the same part. Rule id is compared
        // case-insensitively, and severity breaks the final tie.
        List<AuditIssue> orderedIssues = mergedIssues.Values
            .OrderBy(issue => GetSourcePartOrder(issue.SourcePart))
            .ThenBy(issue => issue.Locator?.GlobalOrder ?? int.MaxValue)
            .ThenBy(issue => issue.Locator?.TableIndex is >= 0 ? issue.Locator.TableIndex : int.MaxValue)
            .ThenBy(issue => issue.Locator?.RowIndex is >= 0 ? issue.Locator.RowIndex : int.MaxValue)
            .ThenBy(issue => issue.Locator?.CellIndex is >= 0 ? issue.Locator.CellIndex : int.MaxValue)
            .ThenBy(issue => issue.CharacterStart >= 0 ? issue.CharacterStart : int.MaxValue)
            .ThenBy(issue => issue.RuleId, StringComparer.OrdinalIgnoreCase)
            .ThenBy(issue => GetSeverityOrder(issue.Severity))
            .ToList();

        for (int index = 0; index < orderedIssues.Count; index++)
        {
            // Sequence starts at 1 and follows the sorted order, so merged duplicates leave no
            // gaps in the numbering.
            orderedIssues[index].Sequence = index + 1;
        }

        // The existing collection is refilled rather than replaced, so anything holding a
        // reference to result.Issues sees the processed list.
        result.Issues.Clear();
        foreach (AuditIssue issue in orderedIssues)
        {
            result.Issues.Add(issue);
        }
    }

    /// <summary>
    /// Every text field goes through one of two normalizers, so keys built later compare equal
    /// regardless of line breaks.
    /// </summary>
    private static void NormalizeIssue(AuditIssue issue)
    {
        issue.Category = NormalizeSingleLine(issue.Category);
        issue.Location = NormalizeSingleLine(issue.Location);
        issue.Message = NormalizeSingleLine(issue.Message);
        issue.Expected = NormalizeSingleLine(issue.Expected);
        issue.Actual = NormalizeSingleLine(issue.Actual);
        issue.SourceText = NormalizeSingleLine(issue.SourceText);
        issue.TargetType = NormalizeSingleLine(issue.TargetType);
        issue.AnchorText = NormalizeLocatorText(issue.AnchorText);
        issue.HighlightText = NormalizeLocatorText(issue.HighlightText);
        issue.LocationKey = NormalizeSingleLine(issue.LocationKey);
        issue.RuleId = NormalizeSingleLine(issue.RuleId);
        issue.IssueCode = NormalizeSingleLine(issue.IssueCode);
        // These locator-related fields are normalized only when a Locator object is present.
        if (issue.Locator is not null)
        {
            issue.SourcePart = NormalizeSingleLine(issue.SourcePart);
            issue.PrefixText = NormalizeLocatorText(issue.PrefixText);
            issue.SuffixText = NormalizeLocatorText(issue.SuffixText);
            issue.AnchorTextHash = NormalizeSingleLine(issue.AnchorTextHash);
            issue.LocationFailureReason = NormalizeSingleLine(issue.LocationFailureReason);
        }

        // The two range pairs fill each other; a missing start is negative and a missing length is
        // 0 or less. Example: CharacterStart -1 with HighlightStart 12 becomes 12, and the later
        // check then leaves HighlightStart as it is.
        if (issue.CharacterStart < 0 && issue.HighlightStart >= 0)
        {
            issue.CharacterStart = issue.HighlightStart;
        }

        if (issue.CharacterLength <= 0 && issue.HighlightLength > 0)
        {
            issue.CharacterLength = issue.HighlightLength;
        }

        if (issue.HighlightStart < 0 && issue.CharacterStart >= 0)
        {
            issue.HighlightStart = issue.CharacterStart;
        }

        if (issue.HighlightLength <= 0 && issue.CharacterLength > 0)
        {
            issue.HighlightLength = issue.CharacterLength;
        }

        // Blank category, location and message get fixed defaults, so later key building and
        // sorting have non-empty values to work with.
        if (string.IsNullOrWhiteSpace(issue.Category))
        {
            issue.Category = "其他问题";
        }

        if (string.IsNullOrWhiteSpace(issue.Location))
        {
            issue.Location = "文档";
        }

        if (string.IsNullOrWhiteSpace(issue.Message))
        {
            issue.Message = "发现审核问题。";
        }

        if (issue.DuplicateCount <= 0)
        {
            issue.DuplicateCount = 1;
        }
    }

    /// <summary>
    /// Null or whitespace-only input returns an empty string. Otherwise line breaks become spaces,
    /// the ends are trimmed and inner runs of whitespace collapse to one space, so a, a line break,
    /// two spaces, b becomes "a b".
    /// </summary>
    private static string NormalizeSingleLine(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = value
            .Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal)
            .Trim();

        return MultipleWhitespaceRegex.Replace(normalized, " ");
    }

    /// <summary>
    /// 规范化带有正文范围语义的文本而不压缩内部空格。
    /// </summary>
    /// <param name="value">锚文本、高亮文本或前后上下文</param>
    /// <returns>只移除换行符并保留内部空格的文本</returns>
    private static string NormalizeLocatorText(string? value)
    {
        // Only null or empty input becomes empty, so whitespace-only text survives, unlike in
        // NormalizeSingleLine. Line breaks are removed without adding a space, so a, a line break,
        // b becomes "ab".
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        return value.Replace("\r", string.Empty).Replace("\n", string.Empty);
    }

    /// <summary>
    /// A target type that is already present is left untouched. Otherwise the patterns are tried
    /// against the start of Location in a fixed order, and the first match sets TargetType and its
    /// indices. Substring checks come last, and "Document" is the fallback.
    /// </summary>
    private static void InferLocationData(AuditIssue issue)
    {
        if (!string.IsNullOrWhiteSpace(issue.TargetType))
        {
            return;
        }

        string location = issue.Location;

        Match paragraphRangeMatch = ParagraphRangeRegex.Match(location);

        if (paragraphRangeMatch.Success)
        {
            issue.TargetType = "ParagraphRange";
            issue.TargetIndex = ParseGroupNumber(paragraphRangeMatch, "start");
            issue.TargetSubIndex = ParseGroupNumber(paragraphRangeMatch, "end");
            return;
        }

        Match paragraphMatch = ParagraphRegex.Match(location);

        if (paragraphMatch.Success)
        {
            issue.TargetType = "Paragraph";
            issue.TargetIndex = ParseGroupNumber(paragraphMatch, "index");
            return;
        }

        Match sectionMatch = SectionRegex.Match(location);

        if (sectionMatch.Success)
        {
            issue.TargetType = "Section";
            issue.TargetIndex = ParseGroupNumber(sectionMatch, "index");
            return;
        }

        Match headingMatch = HeadingRegex.Match(location);

        if (headingMatch.Success)
        {
            int level = ConvertHeadingLevel(headingMatch.Groups["level"].Value);

            issue.TargetType = $"Heading{level}";
            issue.TargetIndex = ParseGroupNumber(headingMatch, "index");
            return;
        }

        Match tableMatch = TableRegex.Match(location);

        if (tableMatch.Success)
        {
            issue.TargetType = "Table";
            issue.TargetIndex = ParseGroupNumber(tableMatch, "index");
            return;
        }

        Match imageMatch = ImageRegex.Match(location);

        if (imageMatch.Success)
        {
            string area = imageMatch.Groups["area"].Value;

            issue.TargetType = area switch
            {
                "页眉" => "HeaderImage",
                "页脚" => "FooterImage",
                _ => "BodyImage"
            };

            issue.TargetIndex = ParseGroupNumber(imageMatch, "index");
            return;
        }

        Match headerParagraphMatch = HeaderParagraphRegex.Match(location);

        if (headerParagraphMatch.Success)
        {
            issue.TargetType = "HeaderParagraph";
            issue.TargetIndex = ParseGroupNumber(headerParagraphMatch, "areaIndex");
            issue.TargetSubIndex = ParseGroupNumber(headerParagraphMatch, "paragraphIndex");
            return;
        }

        Match footerParagraphMatch = FooterParagraphRegex.Match(location);

        if (footerParagraphMatch.Success)
        {
            issue.TargetType = "FooterParagraph";
            issue.TargetIndex = ParseGroupNumber(footerParagraphMatch, "areaIndex");
            issue.TargetSubIndex = ParseGroupNumber(footerParagraphMatch, "paragraphIndex");
            return;
        }

        Match footnoteParagraphMatch = FootnoteParagraphRegex.Match(location);

        if (footnoteParagraphMatch.Success)
        {
            issue.TargetType = "FootnoteParagraph";
            issue.TargetIndex = ParseGroupNumber(footnoteParagraphMatch, "index");
            return;
        }

        Match endnoteParagraphMatch = EndnoteParagraphRegex.Match(location);

        if (endnoteParagraphMatch.Success)
        {
            issue.TargetType = "EndnoteParagraph";
            issue.TargetIndex = ParseGroupNumber(endnoteParagraphMatch, "index");
            return;
        }

        Match localPathMatch = LocalPathRegex.Match(location);

        if (localPathMatch.Success)
        {
            issue.TargetType = "LocalPath";
            issue.TargetIndex = ParseGroupNumber(localPathMatch, "index");
            return;
        }

        Match blankPageMatch = BlankPageRegex.Match(location);

        if (blankPageMatch.Success)
        {
            issue.TargetType = "BlankPageSegment";
            issue.TargetIndex = ParseGroupNumber(blankPageMatch, "index");
            return;
        }

        // These substring checks are case-insensitive and can match anywhere in Location, unlike
        // the anchored patterns above.
        if (location.Contains("文档属性", StringComparison.OrdinalIgnoreCase))
        {
            issue.TargetType = "DocumentProperties";
            return;
        }

        if (location.Contains("书签", StringComparison.OrdinalIgnoreCase))
        {
            issue.TargetType = "Bookmark";
            return;
        }

        // Reached only after the header paragraph and header image patterns have failed, so
        // "页眉1第2段" is already classified and this catches other locations that mention the header.
        if (location.Contains("页眉", StringComparison.OrdinalIgnoreCase))
        {
            issue.TargetType = "Header";
            return;
        }

        if (location.Contains("页脚", StringComparison.OrdinalIgnoreCase))
        {
            issue.TargetType = "Footer";
            return;
        }

        issue.TargetType = "Document";
    }

    /// <summary>
    /// Returns 0 when the group is empty or the digits overflow int; BuildLocationKey treats 0 as
    /// no index.
    /// </summary>
    private static int ParseGroupNumber(
        Match match,
        string groupName)
    {
        return int.TryParse(
            match.Groups[groupName].Value,
            out int result)
            ? result
            : 0;
    }

    /// <summary>
    /// Any other value gives 0, though the heading pattern admits only these four numerals.
    /// </summary>
    private static int ConvertHeadingLevel(string value)
    {
        return value switch
        {
            "一" => 1,
            "二" => 2,
            "三" => 3,
            "四" => 4,
            _ => 0
        };
    }

    /// <summary>
    /// Takes the first non-blank value of SourceText, Actual and Message, flattens it to one line
    /// and caps its length. A 150-character value becomes its first 100 characters plus "…", 101
    /// characters in all.
    /// </summary>
    private static string BuildAnchorText(AuditIssue issue)
    {
        string value = !string.IsNullOrWhiteSpace(issue.SourceText)
            ? issue.SourceText
            : !string.IsNullOrWhiteSpace(issue.Actual)
                ? issue.Actual
                : issue.Message;

        value = NormalizeSingleLine(value);

        if (value.Length <= MaximumAnchorLength)
        {
            return value;
        }

        return value[..MaximumAnchorLength] + "…";
    }

    /// <summary>
    /// Builds the key from the type and only those indices above 0. ParagraphRange with 3 and 5
    /// gives "ParagraphRange:3:5", and Paragraph with 3 gives "Paragraph:3". With no index, the key
    /// falls back to the type plus the normalized, uppercased Location text.
    /// </summary>
    private static string BuildLocationKey(AuditIssue issue)
    {
        string targetType = string.IsNullOrWhiteSpace(issue.TargetType)
            ? "Document"
            : issue.TargetType;

        if (issue.TargetIndex > 0 && issue.TargetSubIndex > 0)
        {
            return $"{targetType}:{issue.TargetIndex}:{issue.TargetSubIndex}";
        }

        if (issue.TargetIndex > 0)
        {
            return $"{targetType}:{issue.TargetIndex}";
        }

        return targetType + ":" + NormalizeKeyText(issue.Location);
    }

    /// <summary>
    /// Produces one of three key shapes: a table key prefixed "TABLE", a node key for issues with a
    /// node id, or a general key built from severity, category, location key and texts. The
    /// highlight range, e.g. "12:4", joins the table and general keys only when both its start and
    /// length are set.
    /// </summary>
    private static string BuildDuplicateKey(AuditIssue issue)
    {
        string characterRange = issue.HighlightStart >= 0 && issue.HighlightLength > 0
            ? $"{issue.HighlightStart}:{issue.HighlightLength}"
            : string.Empty;
        if (IsTableIssue(issue))
        {
            // Without a locator, each of its four coordinates contributes -1 to the key.
            DocumentLocator? tableLocator = issue.Locator;
            return string.Join(
                "|",
                "TABLE",
                NormalizeKeyText(issue.RuleId),
                NormalizeKeyText(issue.IssueCode),
                issue.TableIndex,
                issue.RowIndex,
                issue.CellIndex,
                issue.ParagraphIndex,
                tableLocator?.TableIndex ?? -1,
                tableLocator?.RowIndex ?? -1,
                tableLocator?.CellIndex ?? -1,
                tableLocator?.CellParagraphIndex ?? -1,
                NormalizeKeyText(issue.LocationKey),
                NormalizeKeyText(issue.Expected),
                NormalizeKeyText(issue.Actual),
                characterRange);
        }
        // Node-based issues are told apart by rule, part, node, exact character span and issue
        // code; message, expected and actual text play no part.
        if (!string.IsNullOrWhiteSpace(issue.NodeId))
        {
            return string.Join(
                "|",
                NormalizeKeyText(issue.RuleId),
                NormalizeKeyText(issue.SourcePart),
                NormalizeKeyText(issue.NodeId),
                issue.CharacterStart,
                issue.CharacterLength,
                NormalizeKeyText(issue.IssueCode));
        }

        return string.Join(
            "|",
            GetSeverityOrder(issue.Severity),
            NormalizeKeyText(issue.Category),
            NormalizeKeyText(issue.LocationKey),
            NormalizeKeyText(issue.Message),
            NormalizeKeyText(issue.Expected),
            NormalizeKeyText(issue.Actual),
            characterRange);
    }

    /// <summary>
    /// True if any one of three signals points to a table: a positive TableIndex, a target type
    /// starting with "Table", or a locator table index of 0 or more. A null locator fails the last
    /// test.
    /// </summary>
    private static bool IsTableIssue(AuditIssue issue)
    {
        return issue.TableIndex > 0 ||
            issue.TargetType.StartsWith("Table", StringComparison.OrdinalIgnoreCase) ||
            issue.Locator?.TableIndex >= 0;
    }

    /// <summary>
    /// Compared after uppercasing, so "MainDocument" and "MAINDOCUMENT" both give 0; null or any
    /// other part gives 9 and sorts last.
    /// </summary>
    private static int GetSourcePartOrder(string? sourcePart)
    {
        return sourcePart?.ToUpperInvariant() switch
        {
            "MAINDOCUMENT" => 0,
            "HEADER" => 1,
            "FOOTER" => 2,
            "FOOTNOTES" => 3,
            "ENDNOTES" => 4,
            _ => 9
        };
    }

    /// <summary>
    /// Applies NormalizeSingleLine, then strips trailing Chinese and Western sentence punctuation
    /// and uppercases the result, so "Font too small。" and "font too small" give the same key text.
    /// </summary>
    private static string NormalizeKeyText(string? value)
    {
        return NormalizeSingleLine(value)
            .Trim()
            .TrimEnd('。', '；', ';', '，', ',', '！', '!', '？', '?')
            .ToUpperInvariant();
    }

    /// <summary>
    /// Fills only fields that are blank on the kept issue. Values already present are not
    /// overwritten, and location, category and ranges are not merged.
    /// </summary>
    private static void MergeIssueInformation(
        AuditIssue existingIssue,
        AuditIssue duplicateIssue)
    {
        if (string.IsNullOrWhiteSpace(existingIssue.SourceText) &&
            !string.IsNullOrWhiteSpace(duplicateIssue.SourceText))
        {
            existingIssue.SourceText = duplicateIssue.SourceText;
        }

        if (string.IsNullOrWhiteSpace(existingIssue.AnchorText) &&
            !string.IsNullOrWhiteSpace(duplicateIssue.AnchorText))
        {
            existingIssue.AnchorText = duplicateIssue.AnchorText;
        }

        if (string.IsNullOrWhiteSpace(existingIssue.HighlightText) &&
            !string.IsNullOrWhiteSpace(duplicateIssue.HighlightText))
        {
            existingIssue.HighlightText = duplicateIssue.HighlightText;
        }

        if (string.IsNullOrWhiteSpace(existingIssue.Expected) &&
            !string.IsNullOrWhiteSpace(duplicateIssue.Expected))
        {
            existingIssue.Expected = duplicateIssue.Expected;
        }

        if (string.IsNullOrWhiteSpace(existingIssue.Actual) &&
            !string.IsNullOrWhiteSpace(duplicateIssue.Actual))
        {
            existingIssue.Actual = duplicateIssue.Actual;
        }
    }

    /// <summary>
    /// Lower numbers sort first; any severity other than the three listed gives 9.
    /// </summary>
    private static int GetSeverityOrder(AuditIssueSeverity severity)
    {
        return severity switch
        {
            AuditIssueSeverity.Serious => 0,
            AuditIssueSeverity.Format => 1,
            AuditIssueSeverity.Tip => 2,
            _ => 9
        };
    }

    private static int GetCategoryOrder(string category)
    {
        string value = category ?? string.Empty;

        if (value.Contains("基本要求"))
        {
            return 0;
        }

        if (value.Contains("页面设置"))
        {
            return 1;
        }

        if (value.Contains("正文格式"))
        {
            return 2;
        }

        if (value.Contains("标题格式"))
        {
            return 3;
        }

        if (value.Contains("表格格式"))
        {
            return 4;
        }

        if (value.Contains("图片要求"))
        {
            return 5;
        }

        if (value.Contains("页眉") ||
            value.Contains("页脚") ||
            value.Contains("页码"))
        {
            return 6;
        }

        if (value.Contains("其他要求"))
        {
            return 7;
        }

        return 20;
    }

    private static int GetTargetTypeOrder(string targetType)
    {
        return targetType switch
        {
            "Document" => 0,
            "DocumentProperties" => 1,

            "Section" => 2,

            "Header" => 3,
            "HeaderParagraph" => 4,
            "HeaderImage" => 5,

            "Footer" => 6,
            "FooterParagraph" => 7,
            "FooterImage" => 8,

            "Heading1" => 10,
            "Heading2" => 11,
            "Heading3" => 12,
            "Heading4" => 13,

            "Paragraph" => 20,
            "ParagraphRange" => 21,
            "DocumentParagraph" => 22,
            "BlankParagraph" => 23,

            "Table" => 30,
            "TableParagraph" => 31,

            "BodyImage" => 40,

            "FootnoteParagraph" => 50,
            "EndnoteParagraph" => 51,

            "BlankPageSegment" => 60,

            "Bookmark" => 70,
            "LocalPath" => 71,

            _ => 99
        };
    }
}
