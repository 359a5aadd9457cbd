/*
 * Describes the output of a per-character scan. Each scanned character becomes one item carrying
 * its code point, original and normalized form, category, position and locator. The result holds
 * the items, counts, duration and per-paragraph normalized text. References into the document
 * index are marked JsonIgnore, so serializing a result writes only the flat data.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using ZenviRix.AuditSystem.Services;
/// <summary>
/// 文档逐字扫描结果模型。
/// </summary>

using System;

namespace ZenviRix.AuditSystem.Models;

public sealed class CharacterScanItem
{
    public int CodePoint { get; init; }
    public int OriginalCodePoint => CodePoint;
    public string OriginalCharacter { get; init; } = string.Empty;
    public string NormalizedCharacter { get; init; } = string.Empty;
    /// <summary>
    /// Four hex digits up to 0xFFFF, six above it: 0x4E2D gives "U+4E2D", 0x1F600 gives "U+01F600".
    /// </summary>
    public string UnicodeCodePoint => CodePoint > 0xFFFF ? $"U+{CodePoint:X6}" : $"U+{CodePoint:X4}";
    public int OriginalIndex { get; init; }
    public int Utf16Length { get; init; }
    public CharacterCategory Category { get; init; }
    public bool IsVisible { get; init; }
    public bool IsForbidden { get; internal set; }
    /// <summary>
    /// RuleId and MatchedRuleId share one stored value, so setting either changes both.
    /// </summary>
    public string RuleId { get => MatchedRuleId; internal set => MatchedRuleId = value; }
    public string MatchedRuleId { get; internal set; } = string.Empty;
    public string SourcePart { get; init; } = string.Empty;
    public string NodeId { get; init; } = string.Empty;
    public int CharacterStart { get; init; }
    public int CharacterLength { get; init; }
    public string AnchorText { get; init; } = string.Empty;
    public DocumentLocator Locator { get; init; }
    [JsonIgnore] public DocumentIndexNode? ParagraphNode { get; init; }
}

public sealed class CharacterScanResult
{
    public int ParagraphCount { get; init; }
    public int VisibleCharacterCount { get; init; }
    public TimeSpan ScanDuration { get; init; }
    public IReadOnlyList<CharacterScanItem> Characters { get; init; } = [];
    /// <summary>
    /// Paragraph keys are compared ignoring case; the default is an empty dictionary, so lookups
    /// work without a null check.
    /// </summary>
    [JsonIgnore] public IReadOnlyDictionary<string, NormalizedTextResult> NormalizedParagraphs { get; init; } = new Dictionary<string, NormalizedTextResult>(StringComparer.OrdinalIgnoreCase);
    [JsonIgnore] public DocumentAuditIndex? DocumentIndex { get; init; }
}

public sealed class SpecialCharacterDefinition
{
    public string RuleId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public IReadOnlyList<string> Characters { get; init; } = [];
    public CharacterCategory Category { get; init; }
}
