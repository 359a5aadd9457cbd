/*
 * Maps ranges in normalized text back to the original text through an ordered list of span pairs.
 */
using System.Collections.Generic;
using ZenviRix.AuditSystem.Services;

using System;
using System.Linq;

namespace ZenviRix.AuditSystem.Models;

/// <summary>归一化文本与原文之间的索引映射。</summary>
public sealed class OriginalIndexMapping
{
    public int NormalizedStart { get; init; }
    public int NormalizedLength { get; init; }
    public int OriginalStart { get; init; }
    public int OriginalLength { get; init; }
}

/// <summary>归一化文本及其原文映射。</summary>
public sealed class NormalizedTextResult
{
    public string OriginalText { get; init; } = string.Empty;
    public string NormalizedText { get; init; } = string.Empty;
    public IReadOnlyList<OriginalIndexMapping> IndexMappings { get; init; } = [];

    /// <summary>
    /// Takes every mapping whose normalized span overlaps [start, start+length) and spans from the
    /// first match's original start to the last match's original end, which relies on IndexMappings
    /// being in ascending order. Example: mappings (0,1→0,1), (1,1→1,2), (2,1→3,1) with range 1..3
    /// match the last two, giving OriginalStart 1 and OriginalLength 3.
    /// </summary>
    public OriginalIndexMapping MapNormalizedRange(int start, int length)
    {
        // The checked sum throws OverflowException near int.MaxValue. A negative length counts as
        // zero, so only a span that begins before start and ends after it can match.
        var end = checked(start + Math.Max(0, length));
        var matched = IndexMappings.Where(item => item.NormalizedStart + item.NormalizedLength > start && item.NormalizedStart < end).ToList();
        if (matched.Count == 0)
        {
            // When nothing overlaps, OriginalStart -1 with length 0 marks the range as unmapped.
            return new OriginalIndexMapping { NormalizedStart = start, NormalizedLength = length, OriginalStart = -1, OriginalLength = 0 };
        }
        var originalStart = matched[0].OriginalStart;
        var last = matched[^1];
        var originalEnd = last.OriginalStart + last.OriginalLength;
        return new OriginalIndexMapping { NormalizedStart = start, NormalizedLength = length, OriginalStart = originalStart, OriginalLength = originalEnd - originalStart };
    }
}
