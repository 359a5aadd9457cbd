/*
 * Runs the basic-requirement checks on a Word body and appends each finding to the result's issue
 * list. Audit runs the blank-line check first and then the space check. Each check returns at once
 * when its setting is off. When a DocumentAuditIndex is supplied, it supplies precise locations
 * and TOC context, and an IssueLocatorService attaches the issue just added to its paragraph.
 * AuditSuspectedBlankPages is a separate entry point that scans top-level elements for page
 * boundaries with no content between them. All three checks build their issues through AddIssue.
 */
#nullable enable
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services
{
    public static class BasicRequirementAuditService
    {
        /// <summary>
        /// Caps the number of space issues per run; once reached, one summary issue is added
        /// instead of the rest.
        /// </summary>
        private const int MaximumSpaceIssues = 200;
        /// <summary>
        /// Caps blank-page issues; segments found empty after this many issues are still counted as
        /// segments but not reported.
        /// </summary>
        private const int MaximumBlankPageIssues = 50;
        private static readonly Regex SpacesRegex = new Regex(@"[ \u00A0\u3000\t\u200B]+", RegexOptions.Compiled);

        public static void Audit(
            Body body,
            BasicRuleSettings settings,
            AuditRunResult result,
            CancellationToken cancellationToken,
            DocumentAuditIndex? documentIndex = null)
        {
            // Only these three are required; documentIndex may be null, and then locations fall
            // back to plain paragraph counting and no element is attached.
            ArgumentNullException.ThrowIfNull(body);
            ArgumentNullException.ThrowIfNull(settings);
            ArgumentNullException.ThrowIfNull(result);

            // Blank-line issues are appended before space issues, so the issue list keeps that
            // order.
            AuditBlankLines(body, settings, result, cancellationToken, documentIndex);
            AuditSpaces(body, settings, result, cancellationToken, documentIndex);
        }

        private static void AuditBlankLines(
            Body body,
            BasicRuleSettings settings,
            AuditRunResult result,
            CancellationToken cancellationToken,
            DocumentAuditIndex? documentIndex)
        {
            if (!settings.CheckContinuousBlankLines)
            {
                return;
            }

            // Descendants includes paragraphs nested in tables and content controls, so the loop
            // index counts those too and is only a fallback position.
            var paragraphs = body.Descendants<Paragraph>().ToList();
            var locatorService = documentIndex is null
                ? null
                : new IssueLocatorService(documentIndex);

            for (var index = 0; index < paragraphs.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var paragraph = paragraphs[index];
                // Only paragraphs the classifier calls real blank paragraphs are reported; there
                // is no cap here, and each such paragraph becomes its own issue.
                if (BlankParagraphClassifier.Classify(paragraph).Kind != BlankParagraphKind.RealBlankParagraph)
                {
                    continue;
                }

                AddBlankLineIssue(result, paragraph, index, documentIndex, locatorService);
            }
        }

        private static void AddBlankLineIssue(
            AuditRunResult result,
            Paragraph paragraph,
            int fallbackParagraphIndex,
            DocumentAuditIndex? documentIndex,
            IssueLocatorService? locatorService)
        {
            // The index node gives table coordinates and the body paragraph number; it is null
            // when there is no index or the paragraph is not found.
            var indexNode = documentIndex?.FindParagraph(paragraph);
            // A paragraph counts as in a table if either the index says so or it has a TableCell
            // ancestor. Table coordinates still need an index node, so a table paragraph without
            // one is reported with body numbering.
            var isInsideTable = indexNode?.IsInTable == true || paragraph.Ancestors<TableCell>().Any();

            string location;
            string targetType;
            int targetIndex;
            int targetSubIndex;
            string message;

            // Indexes are zero-based and shown one-based: table 0, row 2, cell 1, paragraph 0
            // gives table 1, row 3, column 2, paragraph 1.
            if (isInsideTable && indexNode is not null)
            {
                // Precise location: "表格1 第1行第1列第1段"
                location = $"表格{indexNode.TableIndex + 1} 第{indexNode.RowIndex + 1}行" +
                           $"第{indexNode.CellIndex + 1}列第{indexNode.CellParagraphIndex + 1}段";
                targetType = "TableCellParagraph";
                targetIndex = indexNode.TableIndex + 1;
                targetSubIndex = indexNode.CellParagraphIndex + 1;
                message = "表格内存在空白行，当前存在1个空段落。";
            }
            else
            {
                // A negative BodyParagraphIndex means the index has no body position, so the
                // Descendants position plus one is used; e.g. index 4 in the list becomes
                // paragraph 5.
                var paragraphNumber = indexNode is not null && indexNode.BodyParagraphIndex >= 0
                    ? indexNode.BodyParagraphIndex + 1
                    : fallbackParagraphIndex + 1;
                location = $"正文第{paragraphNumber}段";
                targetType = "BlankParagraph";
                targetIndex = paragraphNumber;
                // Body blank-line issues use the same paragraph number as both target index and
                // sub-index.
                targetSubIndex = paragraphNumber;
                message = "发现空行，当前存在1个空段落。";
            }

            AddIssue(
                result,
                location,
                message,
                "不允许存在空行",
                "1个空段落",
                location,
                targetType,
                targetIndex,
                targetSubIndex);

            if (locatorService is not null)
            {
                // Issues[^1] is the issue AddIssue just appended, so nothing may add an issue
                // between these two calls.
                locatorService.AttachToElement(result.Issues[^1], paragraph);
            }
        }

        /// <summary>
        /// 空格检查。
        /// </summary>
        private static void AuditSpaces(
            Body body,
            BasicRuleSettings settings,
            AuditRunResult result,
            CancellationToken cancellationToken,
            DocumentAuditIndex? documentIndex)
        {
            if (!settings.CheckContinuousSpaces)
            {
                return;
            }

            var paragraphs = body.Descendants<Paragraph>().ToList();
            var issueCount = 0;
            var locatorService = documentIndex is null
                ? null
                : new IssueLocatorService(documentIndex);
            // The classification lookup is keyed by paragraph element and built once for the whole
            // body; styles are passed when the body's parent document has a style part, otherwise
            // null.
            var classificationLookup = TocRegionClassifier.ClassifyAll(body, (body.Parent as Document)?.MainDocumentPart?.StyleDefinitionsPart?.Styles);

            for (var paragraphIndex = 0; paragraphIndex < paragraphs.Count; paragraphIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Checked per paragraph and again per match, so the scan stops as soon as the cap
                // is hit anywhere.
                if (issueCount >= MaximumSpaceIssues)
                {
                    break;
                }

                var paragraph = paragraphs[paragraphIndex];
                DocumentRegionClassification? paragraphClassification = null;
                paragraphClassification = classificationLookup.TryGetValue(paragraph, out var computedClassification)
                    ? computedClassification
                    : null;

                var paragraphNode = documentIndex?.FindParagraph(paragraph);
                // When the index marks the paragraph as in a TOC but the classifier did not, a
                // classification is built from the index node, so the layout-whitespace exclusion
                // below still sees it as TOC content.
                if (paragraphNode?.IsInToc == true && paragraphClassification?.IsInToc != true)
                {
                    paragraphClassification = new DocumentRegionClassification
                    {
                        RegionType = paragraphNode.RegionType,
                        IsTocEntry = paragraphNode.IsTocEntry,
                        TocLevel = paragraphNode.TocLevel,
                        StyleId = paragraphNode.StyleId,
                        StyleName = paragraphNode.StyleName,
                        IsInsideTocField = paragraphNode.IsInsideTocField,
                        IsInsideTocContentControl = paragraphNode.IsInsideTocContentControl,
                        HasPagerefStructure = paragraphNode.HasPagerefStructure,
                        RecognitionEvidence = "DocumentAuditIndex"
                    };
                }
                // Match offsets refer to this rebuilt string, so highlights and locator offsets
                // line up with it rather than with InnerText.
                var paragraphText = GetParagraphTextPreservingSpaces(paragraph);
                if (string.IsNullOrEmpty(paragraphText))
                {
                    continue;
                }

                var matches = SpacesRegex.Matches(paragraphText);
                if (matches.Count == 0)
                {
                    continue;
                }

                for (var matchIndex = 0; matchIndex < matches.Count; matchIndex++)
                {
                    if (issueCount >= MaximumSpaceIssues)
                    {
                        break;
                    }

                    var matchedSpaces = matches[matchIndex];
                    // Excluded matches are skipped without counting toward the cap, but they still
                    // advance matchIndex, so the "nth space" numbering counts them.
                    if (TocRegionClassifier.ShouldExcludeLayoutWhitespace(paragraphClassification, matchedSpaces.Value))
                    {
                        continue;
                    }

                    var spaceType = DescribeSpaceType(matchedSpaces.Value);
                    var count = matchedSpaces.Length;
                    // A single character gives the "1 space" wording and longer runs give the
                    // "consecutive N" wording; e.g. "A  B" yields count 2 of regular spaces.
                    var actual = count == 1
                        ? $"存在1个{spaceType}"
                        : $"连续存在{count}个{spaceType}";
                    var message = $"发现空格，{actual}。";
                    // paragraphIndex is the Descendants position, so table paragraphs are counted
                    // in this numbering as well.
                    var location = $"文档第{paragraphIndex + 1}段第{matchIndex + 1}处空格";
                    var matchedText = matchedSpaces.Value;
                    var preview = MakeSpacePreview(paragraphText, matchedSpaces.Index, matchedSpaces.Length);

                    AddIssue(
                        result,
                        location,
                        message,
                        "不允许存在空格",
                        actual,
                        preview,
                        "DocumentParagraph",
                        paragraphIndex + 1,
                        0,
                        anchorText: paragraphText,
                        highlightText: matchedText,
                        highlightStart: matchedSpaces.Index,
                        highlightLength: matchedSpaces.Length);

                    if (locatorService is not null)
                    {
                        locatorService.AttachToElement(
                            result.Issues[^1],
                            paragraph,
                            matchedSpaces.Index,
                            matchedSpaces.Length);
                    }

                    issueCount++;
                }
            }

            // The summary is added whenever the count reached the cap, including when exactly that
            // many runs existed.
            if (issueCount >= MaximumSpaceIssues)
            {
                AddIssue(
                    result,
                    "空格汇总",
                    $"空格问题超过{MaximumSpaceIssues}条，" +
                    "当前只列出前面的部分问题。",
                    "不允许存在空格",
                    $"至少{MaximumSpaceIssues}条",
                    string.Empty);
            }
        }

        /// <summary>
        /// Input is a non-empty regex match, so a run of one character kind gets that kind's name;
        /// any mix, such as space plus tab, falls to the mixed label.
        /// </summary>
        private static string DescribeSpaceType(string value)
        {
            if (value.All(character => character == '\u00A0'))
            {
                return "不间断空格";
            }

            if (value.All(character => character == '\u3000'))
            {
                return "全角空格";
            }

            if (value.All(character => character == ' '))
            {
                return "普通空格";
            }

            if (value.All(character => character == '\t'))
            {
                return "制表符";
            }

            if (value.All(character => character == '\u200B'))
            {
                return "零宽空格";
            }

            return "混合空格";
        }

        /// <summary>
        /// 获取段落文本，保留空格字符（不转换为空字符串）。
        /// </summary>
        private static string GetParagraphTextPreservingSpaces(Paragraph paragraph)
        {
            var builder = new StringBuilder();
            foreach (var element in paragraph.Descendants())
            {
                // Only Text and TabChar contribute; other run content adds nothing, so character
                // offsets skip it.
                if (element is DocumentFormat.OpenXml.Wordprocessing.Text text)
                {
                    builder.Append(text.Text);
                    continue;
                }

                if (element is TabChar)
                {
                    builder.Append('\t');
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Shows up to 10 characters either side of the run with the run replaced by a marker. E.g.
        /// text length 30, start 15, length 2: left 5, right 27, so the preview is "…" + chars 5–14
        /// + marker + chars 17–26 + "…".
        /// </summary>
        private static string MakeSpacePreview(string text, int start, int length)
        {
            // Out-of-range arguments fall back to an 80-character plain preview rather than
            // throwing from the slicing below.
            if (start < 0 || length <= 0 || start + length > text.Length)
            {
                return MakePreview(text, 80);
            }

            var left = Math.Max(0, start - 10);
            var right = Math.Min(text.Length, start + length + 10);
            var beforeSpaces = text[left..start];
            var spaces = text.Substring(start, length);
            var afterSpaces = text[(start + length)..right];
            var marker = BuildSpaceMarker(spaces);
            var prefix = left > 0 ? "…" : string.Empty;
            var suffix = right < text.Length ? "…" : string.Empty;
            return $"{prefix}{beforeSpaces}{marker}{afterSpaces}{suffix}";
        }

        /// <summary>
        /// Uses shorter labels than DescribeSpaceType (for example "Tab"), and appends ×N for runs
        /// longer than one, e.g. "[空格×3]".
        /// </summary>
        private static string BuildSpaceMarker(string value)
        {
            var spaceName = value.All(character => character == ' ')
                ? "空格"
                : value.All(character => character == '\u00A0')
                    ? "不间断空格"
                    : value.All(character => character == '\u3000')
                        ? "全角空格"
                        : value.All(character => character == '\t')
                            ? "Tab"
                            : value.All(character => character == '\u200B')
                                ? "零宽空格"
                                : "混合空白字符";
            return value.Length == 1
                ? $"[{spaceName}]"
                : $"[{spaceName}×{value.Length}]";
        }

        /// <summary>
        /// 分页块疑似空白页检查。
        ///
        /// 此处仅把“分页边界之间没有有效内容”识别为疑似空白页。
        /// </summary>
        internal static void AuditSuspectedBlankPages(
            Body body,
            BasicRuleSettings settings,
            AuditRunResult result,
            CancellationToken cancellationToken)
        {
            if (!settings.CheckBlankPages)
            {
                return;
            }

            // One state object is shared by the whole recursive walk; segments are numbered from
            // 1, and each boundary closes the current segment.
            var scanState = new BlankPageScanState();

            foreach (var element in body.ChildElements)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // A page-break-before on a top-level paragraph closes the previous segment before
                // that paragraph's own content is scanned.
                if (element is Paragraph paragraph && HasPageBreakBefore(paragraph))
                {
                    CompletePageSegment(scanState, result, "段前分页");
                }

                ProcessElementForPageBreaks(element, scanState, result, cancellationToken);
            }

            // Only reports a trailing empty segment if at least one boundary was seen, so a
            // document with no page breaks never produces this issue.
            if (scanState.HasEncounteredBoundary &&
                !scanState.CurrentSegmentHasContent &&
                scanState.GeneratedIssueCount < MaximumBlankPageIssues)
            {
                AddBlankPageIssue(scanState, result, "文档末尾分页符后无有效内容");
            }
        }

        private static void ProcessElementForPageBreaks(
            OpenXmlElement element,
            BlankPageScanState state,
            AuditRunResult result,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Checked first so that a page break closes the segment even when later text in the
            // same run follows it; the break itself is not recursed into.
            if (element is Break pageBreak && IsExplicitPageBreak(pageBreak))
            {
                CompletePageSegment(state, result, "显式分页符");
                return;
            }

            if (element is Text textElement)
            {
                // Whitespace-only text does not count as content.
                if (!string.IsNullOrWhiteSpace(textElement.Text))
                {
                    state.CurrentSegmentHasContent = true;
                }

                return;
            }

            if (IsVisualContentElement(element))
            {
                state.CurrentSegmentHasContent = true;
                return;
            }

            // Any other element is walked recursively, so text and pictures inside tables and
            // content controls also mark the segment as non-empty.
            foreach (var child in element.ChildElements)
            {
                ProcessElementForPageBreaks(child, state, result, cancellationToken);
            }
        }

        private static void CompletePageSegment(
            BlankPageScanState state,
            AuditRunResult result,
            string boundaryReason)
        {
            // Trace for "A", break, break, "B": the first break closes segment 1, which has
            // content, and no issue is added. The second break closes an empty segment 2 and
            // reports it. Segment 3 then gets "B".
            state.HasEncounteredBoundary = true;

            if (!state.CurrentSegmentHasContent &&
                state.GeneratedIssueCount < MaximumBlankPageIssues)
            {
                AddBlankPageIssue(state, result, boundaryReason);
            }

            // The counter advances even when no issue is added, so reported segment numbers stay
            // aligned with the document.
            state.SegmentNumber++;
            state.CurrentSegmentHasContent = false;
        }

        private static void AddBlankPageIssue(
            BlankPageScanState state,
            AuditRunResult result,
            string reason)
        {
            var location = $"疑似空白页（分页区段{state.SegmentNumber}）";
            AddIssue(
                result,
                location,
                "连续分页边界之间未发现有效文字、表格或图片，可能形成空白页。",
                "无空白页",
                reason,
                location);
            state.GeneratedIssueCount++;
        }

        private static bool IsExplicitPageBreak(Break pageBreak)
        {
            // Only breaks whose type is page count; a break with no type attribute yields null
            // here and is not a boundary.
            return pageBreak.Type?.Value == BreakValues.Page;
        }

        private static bool HasPageBreakBefore(Paragraph paragraph)
        {
            var pageBreakBefore = paragraph.ParagraphProperties?.PageBreakBefore;
            // An explicit value wins; a bare pageBreakBefore element with no value counts as true,
            // and an absent element gives false.
            return pageBreakBefore?.Val?.Value ?? pageBreakBefore is not null;
        }

        /// <summary>
        /// 判断元素是否包含有效内容（文字、表格、图片）。
        /// </summary>
        private static bool HasMeaningfulContent(DocumentFormat.OpenXml.OpenXmlElement element)
        {
            // 检查文本
            if (element.Descendants<Text>().Any(text => !string.IsNullOrWhiteSpace(text.Text)))
            {
                return true;
            }

            return ContainsVisualContent(element);
        }

        /// <summary>
        /// Depth-first, returning on the first visual element found.
        /// </summary>
        private static bool ContainsVisualContent(DocumentFormat.OpenXml.OpenXmlElement element)
        {
            if (IsVisualContentElement(element))
            {
                return true;
            }

            foreach (var child in element.ChildElements)
            {
                if (ContainsVisualContent(child))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsVisualContentElement(DocumentFormat.OpenXml.OpenXmlElement element)
        {
            // Matching is on the local name alone, lower-cased, so any namespace carrying one of
            // these names is treated as visual content.
            return element.LocalName.ToLowerInvariant() switch
            {
                "drawing" => true,
                "pict" => true,
                "object" => true,
                "graphic" => true,
                "imagedata" => true,
                "altchunk" => true,
                _ => false
            };
        }

        private static string MakePreview(string text, int maximumLength = 80)
        {
            // Line breaks become spaces before trimming; longer text is cut to the maximum length
            // plus an ellipsis.
            var singleLine = text.Replace("\r", " ").Replace("\n", " ").Trim();
            if (singleLine.Length > maximumLength)
            {
                return singleLine[..maximumLength] + "…";
            }

            return singleLine;
        }

        private sealed class BlankPageScanState
        {
            public bool CurrentSegmentHasContent { get; set; }

            public bool HasEncounteredBoundary { get; set; }

            public int GeneratedIssueCount { get; set; }

            public int SegmentNumber { get; set; } = 1;
        }

        /// <summary>
        /// Every issue from this service gets Format severity and the basic-requirement category;
        /// the highlight defaults of -1 start and 0 length are what callers without a highlight
        /// leave in place.
        /// </summary>
        private static void AddIssue(
            AuditRunResult result,
            string location,
            string message,
            string expected,
            string actual,
            string sourceText,
            string targetType = "",
            int targetIndex = 0,
            int targetSubIndex = 0,
            string anchorText = "",
            string highlightText = "",
            int highlightStart = -1,
            int highlightLength = 0)
        {
            result.Issues.Add(new AuditIssue
            {
                Severity = AuditIssueSeverity.Format,
                Category = "基本要求",
                Location = location,
                Message = message,
                Expected = expected,
                Actual = actual,
                SourceText = sourceText,
                TargetType = targetType,
                TargetIndex = targetIndex,
                TargetSubIndex = targetSubIndex,
                AnchorText = anchorText,
                HighlightText = highlightText,
                HighlightStart = highlightStart,
                HighlightLength = highlightLength
            });
        }
    }
}
