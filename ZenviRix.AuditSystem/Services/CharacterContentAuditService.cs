/*
 * Turns a finished character scan into audit issues in two passes. The first pass adds one issue
 * per forbidden scan item. The second, when enabled, adds one issue per occurrence of each
 * configured sensitive term found in the normalized paragraph texts. Hits in the normalized text
 * are mapped back to offsets in the original paragraph, so highlights point at the text as
 * written. Issues are appended to the caller's result without any deduplication.
 */
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

public static class CharacterContentAuditService
{
    /// <summary>
    /// Expects a result from CharacterClassificationService.Scan. Settings steer only the
    /// sensitive-term pass, because forbidden characters were already decided during the scan.
    /// </summary>
    public static void Audit(
        CharacterScanResult scan,
        OtherRuleSettings settings,
        AuditRunResult result,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(scan);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(result);
        foreach (var item in scan.Characters)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // An item needs both the forbidden flag and a non-blank rule ID. Invisible items
            // matched by the custom list have a rule ID but are skipped.
            if (!item.IsForbidden || string.IsNullOrWhiteSpace(item.MatchedRuleId))
            {
                continue;
            }
            AddCharacterIssue(result, item);
        }
        AuditNormalizedSensitiveTerms(scan, settings, result, cancellationToken);
    }

    private static void AuditNormalizedSensitiveTerms(
        CharacterScanResult scan,
        OtherRuleSettings settings,
        AuditRunResult result,
        CancellationToken cancellationToken)
    {
        if (!settings.CheckSensitiveTerms)
        {
            return;
        }

        var normalizer = new TextNormalizationService();
        var normalizedTerms = RuleSettingsNormalizer.ParseSensitiveTerms(settings.SensitiveTermsText);
        if (normalizedTerms.Count == 0)
        {
            return;
        }

        // Paragraph nodes are recovered from the scan items, one per NodeId ignoring case. A
        // paragraph with empty text produced no items, so it has no entry and is skipped below.
        var paragraphNodes = scan.Characters
            .Where(item => item.ParagraphNode != null)
            .GroupBy(item => item.NodeId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().ParagraphNode!, StringComparer.OrdinalIgnoreCase);
        foreach (var (nodeId, normalized) in scan.NormalizedParagraphs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!paragraphNodes.TryGetValue(nodeId, out var paragraph))
            {
                continue;
            }

            foreach (var term in normalizedTerms)
            {
                // The term is normalized like the paragraph text so the case-insensitive search
                // compares like with like. A term that normalizes to nothing is skipped, which
                // also stops an empty string from matching at every position.
                var normalizedTerm = normalizer.NormalizeForMatching(term);
                if (normalizedTerm.Length == 0)
                {
                    continue;
                }

                var searchStart = 0;
                while (searchStart <= normalized.NormalizedText.Length - normalizedTerm.Length)
                {
                    var normalizedIndex = normalized.NormalizedText.IndexOf(
                        normalizedTerm,
                        searchStart,
                        StringComparison.OrdinalIgnoreCase);
                    if (normalizedIndex < 0)
                    {
                        break;
                    }

                    // Maps the hit back to the original text. A hit without a usable original
                    // range produces no issue, but the search still moves on.
                    var mapping = normalized.MapNormalizedRange(normalizedIndex, normalizedTerm.Length);
                    if (mapping.OriginalStart >= 0 && mapping.OriginalLength > 0)
                    {
                        // The issue reports the original substring, which can be written
                        // differently from the term; Message quotes the term as configured.
                        var actual = paragraph.OriginalText.Substring(mapping.OriginalStart, mapping.OriginalLength);
                        const string issueCode = "OTHER_SENSITIVE_TERMS_NORMALIZED_MATCH";
                        // Uses the local factory when the scan has no document index or when
                        // CreateLocator returns null.
                        var locator = scan.DocumentIndex?.CreateLocator(
                            paragraph,
                            mapping.OriginalStart,
                            mapping.OriginalLength,
                            "OTHER_SENSITIVE_TERMS",
                            issueCode,
                            LocationConfidence.Exact)
                            ?? new DocumentAuditIndexLocatorFactory(paragraph).Create(
                                mapping.OriginalStart,
                                mapping.OriginalLength,
                                "OTHER_SENSITIVE_TERMS",
                                issueCode);
                        result.Issues.Add(new AuditIssue
                        {
                            RuleId = "OTHER_SENSITIVE_TERMS",
                            IssueCode = issueCode,
                            Severity = AuditIssueSeverity.Serious,
                            Category = "其他要求",
                            Location = BuildLocation(paragraph),
                            Message = $"发现敏感词“{term}”。",
                            Expected = "不包含暗标敏感词",
                            Actual = actual,
                            SourceText = paragraph.OriginalText,
                            TargetType = ResolveTargetType(paragraph),
                            TargetIndex = paragraph.ParagraphIndex + 1,
                            AnchorText = actual,
                            HighlightText = actual,
                            HighlightStart = mapping.OriginalStart,
                            HighlightLength = mapping.OriginalLength,
                            OriginalCharacter = actual,
                            UnicodeCodePoint = FormatCodePoints(actual),
                            CharacterCategory = "NormalizedSensitiveTerm",
                            Locator = locator
                        });
                    }

                    // Skips past the whole match, so hits never overlap: in "aaaa" the term "aa"
                    // is reported at 0 and 2, not at 1.
                    searchStart = normalizedIndex + Math.Max(1, normalizedTerm.Length);
                }
            }
        }
    }

    /// <summary>
    /// The issue code adds the code point with '+' turned into '_', so OTHER_FULLWIDTH_DIGIT with
    /// "U+FF10" gives OTHER_FULLWIDTH_DIGIT_U_FF10. The item's locator is updated in place and then
    /// attached to the issue. Without a paragraph node, Location falls back to SourcePart and
    /// TargetIndex becomes 0.
    /// </summary>
    private static void AddCharacterIssue(AuditRunResult result, CharacterScanItem item)
    {
        var issueCode = item.MatchedRuleId + "_" + item.UnicodeCodePoint.Replace('+', '_');
        if (item.Locator != null)
        {
            item.Locator.RuleId = item.MatchedRuleId;
            item.Locator.IssueCode = issueCode;
        }
        var paragraph = item.ParagraphNode;
        result.Issues.Add(new AuditIssue
        {
            RuleId = item.MatchedRuleId,
            IssueCode = issueCode,
            Severity = AuditIssueSeverity.Serious,
            Category = "其他要求",
            Location = paragraph == null ? item.SourcePart : BuildLocation(paragraph),
            Message = $"发现{GetCategoryDisplayName(item.MatchedRuleId)}“{item.OriginalCharacter}”（{item.UnicodeCodePoint}）。",
            Expected = "不包含" + GetCategoryDisplayName(item.MatchedRuleId),
            Actual = item.OriginalCharacter,
            SourceText = paragraph?.OriginalText ?? item.OriginalCharacter,
            TargetType = paragraph == null ? "Paragraph" : ResolveTargetType(paragraph),
            TargetIndex = (paragraph?.ParagraphIndex ?? -1) + 1,
            AnchorText = item.OriginalCharacter,
            HighlightText = item.OriginalCharacter,
            HighlightStart = item.CharacterStart,
            HighlightLength = item.CharacterLength,
            OriginalCharacter = item.OriginalCharacter,
            UnicodeCodePoint = item.UnicodeCodePoint,
            CharacterCategory = item.Category.ToString(),
            Locator = item.Locator
        });
    }

    /// <summary>
    /// The keys here must match the rule IDs produced by ResolveEnabledRuleId; an unknown ID gets
    /// the generic label.
    /// </summary>
    private static string GetCategoryDisplayName(string ruleId) => ruleId switch
    {
        "OTHER_ENGLISH_PUNCTUATION" => "英文标点",
        "OTHER_ARABIC_DIGIT" => "阿拉伯数字",
        "OTHER_FULLWIDTH_LATIN_LETTER" => "全角英文字母",
        "OTHER_FULLWIDTH_DIGIT" => "全角数字",
        "OTHER_ARROW_SYMBOL" => "箭头符号",
        "OTHER_CIRCLED_NUMBER" => "带圈序号",
        "OTHER_ROMAN_NUMERAL" => "罗马数字",
        "OTHER_BULLET_SYMBOL" => "项目或标记符号",
        "OTHER_MATHEMATICAL_SYMBOL" => "数学或工程符号",
        "OTHER_CURRENCY_SYMBOL" => "货币符号",
        "OTHER_UNIT_SYMBOL" => "单位符号",
        "OTHER_CUSTOM_SPECIAL_CHARACTER" => "自定义特殊字符",
        _ => "特殊字符"
    };

    /// <summary>
    /// Indices are stored zero-based and shown one-based, so table 0, row 2, cell 1 is shown as
    /// table 1, row 3, column 2.
    /// </summary>
    private static string BuildLocation(DocumentIndexNode node)
        => node.IsInTable
            ? $"{node.SourcePart}表格{node.TableIndex + 1}行{node.RowIndex + 1}列{node.CellIndex + 1}"
            : $"{node.SourcePart}第{node.ParagraphIndex + 1}段";
    /// <summary>
    /// The table check comes first, so a table cell inside a header or footer is reported as
    /// TableCell.
    /// </summary>
    private static string ResolveTargetType(DocumentIndexNode node)
        => node.IsInTable ? "TableCell" : node.IsInHeader ? "HeaderParagraph" : node.IsInFooter ? "FooterParagraph" : "Paragraph";
    /// <summary>
    /// Code points up to 0xFFFF get four hex digits and larger ones get six: "a" followed by
    /// U+20000 gives "U+0061 U+020000".
    /// </summary>
    private static string FormatCodePoints(string text)
        => string.Join(" ", text.EnumerateRunes().Select(rune => rune.Value <= 0xFFFF ? $"U+{rune.Value:X4}" : $"U+{rune.Value:X6}"));

    private sealed class DocumentAuditIndexLocatorFactory
    {
        private readonly DocumentIndexNode _node;

        public DocumentAuditIndexLocatorFactory(DocumentIndexNode node) => _node = node;

        /// <summary>
        /// Copies the node's structural fields and sets the given range. The anchor text and its
        /// hash are cut from the original text at start and length, so the range has to fit inside
        /// that text.
        /// </summary>
        public DocumentLocator Create(int start, int length, string ruleId, string issueCode)
            => new()
            {
                NodeId = _node.NodeId,
                SourcePart = _node.SourcePart,
                PartRelationshipId = _node.PartRelationshipId,
                ElementType = _node.ElementType,
                StructuralPath = _node.StructuralPath,
                ParagraphId = _node.ParagraphId,
                TextId = _node.TextId,
                GlobalOrder = _node.GlobalOrder,
                ParagraphIndex = _node.ParagraphIndex,
                BodyParagraphIndex = _node.BodyParagraphIndex,
                VisibleBodyParagraphIndex = _node.VisibleBodyParagraphIndex,
                HeadingLevel = _node.HeadingLevel,
                HeadingSequence = _node.HeadingSequence,
                HeadingText = _node.HeadingText,
                TableIndex = _node.TableIndex,
                ParentTableNodeId = _node.ParentTableNodeId,
                ParentCellNodeId = _node.ParentCellNodeId,
                NestedTableLevel = _node.NestedTableLevel,
                TablePath = _node.TablePath,
                RowIndex = _node.RowIndex,
                CellIndex = _node.CellIndex,
                CellParagraphIndex = _node.CellParagraphIndex,
                RunIndex = _node.RunIndex,
                CharacterStart = start,
                CharacterLength = length,
                OriginalText = _node.OriginalText,
                NormalizedText = _node.NormalizedText,
                VisibleText = _node.VisibleText,
                AnchorText = _node.OriginalText.Substring(start, length),
                PrefixText = _node.PrefixText,
                SuffixText = _node.SuffixText,
                TextHash = _node.TextHash,
                AnchorTextHash = DocumentAuditIndexBuilder.ComputeHash(
                    DocumentAuditIndexBuilder.NormalizeForMatching(_node.OriginalText.Substring(start, length))),
                RuleId = ruleId,
                IssueCode = issueCode,
                Confidence = LocationConfidence.Exact
            };
    }
}
