/*
 * Narrows an entity candidate's span within its context text to a cleaner boundary. Resolve finds
 * the span by the given offset, or else by searching for the raw text. It clamps the span to the
 * context, trims whitespace and punctuation, and cuts off a leading chapter number or context
 * phrase. It then returns an overlapping known policy term, or else cuts the span after the
 * longest entity suffix it contains. The static tables and regex are read by every call.
 */
using System.Text.RegularExpressions;

namespace ZenviRix.EntityRecognition.Core;

public sealed class EntityBoundaryResolver
{
    /// <summary>
    /// Matches a leading section number with an optional conjunction: for "3.1.2 " the repeated
    /// group takes "3.1.", the digits take "2" and the space follows, giving length 6.
    /// </summary>
    private static readonly Regex ChapterPrefix = new(
        @"^\s*(?:\d+\.)+\d*\s*(?:与|和)?\s*",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly string[] ContextPrefixes =
    {
        "项目位于", "坐落于", "地址为", "地址", "位于", "来自", "由", "在", "至", "到", "从"
    };

    private static readonly string[] BuiltInSuffixes =
    {
        "有限责任公司", "股份有限公司", "集团有限公司", "建设工程有限公司", "建筑工程有限公司",
        "工程咨询有限公司", "有限公司", "居民委员会", "派出所", "体育中心", "工业园", "人民医院",
        "学校", "社区", "街道", "大厦", "公园", "广场", "小区", "特别行政区", "自治区", "自治州",
        "自治县", "自治旗", "省", "市", "区", "县", "镇", "乡", "村", "旗"
    };

    public BoundaryResolution Resolve(EntityCandidate candidate, EntityRecognitionPolicy policy)
    {
        var context = candidate.ContextText ?? string.Empty;
        var originalText = candidate.RawText ?? string.Empty;
        // An out-of-range offset falls back to the first ordinal occurrence of the raw text; if
        // neither locates it, the raw text is returned with the flag set to false.
        var start = candidate.CharacterStart >= 0 && candidate.CharacterStart < context.Length
            ? candidate.CharacterStart
            : context.IndexOf(originalText, StringComparison.Ordinal);
        if (start < 0 || start >= context.Length)
        {
            return new BoundaryResolution(originalText, candidate.CharacterStart, originalText.Length, false);
        }

        // Uses the candidate's own length when it is positive, else the raw text's length, clamped
        // to the context: start 15 in a 20-character context with length 10 gives 5.
        var length = Math.Min(candidate.CharacterLength > 0 ? candidate.CharacterLength : originalText.Length, context.Length - start);
        var trimmed = Trim(context, start, length);
        start = trimmed.Start;
        length = trimmed.Length;
        if (length <= 0)
        {
            return new BoundaryResolution(string.Empty, start, 0, true);
        }

        var current = context.Substring(start, length);
        var contextPrefixLength = ContextPrefixLength(current);
        // The cut is skipped when it would use up the whole span, which only the chapter pattern
        // can cause.
        if (contextPrefixLength > 0 && contextPrefixLength < current.Length)
        {
            start += contextPrefixLength;
            length -= contextPrefixLength;
            current = context.Substring(start, length);
        }

        // A known term wins outright, even when its span reaches outside the candidate's span.
        var knownTerm = FindKnownTerm(context, start, length, policy);
        if (knownTerm is not null)
        {
            return knownTerm;
        }

        // Suffixes are tried longest first, and a suffix must first occur at index 2 or later, so
        // at least two characters come before it; the span is cut right after that occurrence.
        var suffix = policy.EntitySuffixes
            .Concat(BuiltInSuffixes)
            .Distinct(StringComparer.Ordinal)
            .OrderByDescending(item => item.Length)
            .Select(EntityRecognitionPolicy.Normalize)
            .FirstOrDefault(item => current.IndexOf(item, StringComparison.Ordinal) >= 2);
        if (!string.IsNullOrEmpty(suffix))
        {
            var end = current.IndexOf(suffix, StringComparison.Ordinal) + suffix.Length;
            return new BoundaryResolution(context.Substring(start, end), start, end, end != length);
        }

        // With no suffix the trimmed span is kept, and it is flagged when its start or length
        // differs from the candidate's.
        return new BoundaryResolution(current, start, length, start != candidate.CharacterStart || length != candidate.CharacterLength);
    }

    private static (int Start, int Length) Trim(string value, int start, int length)
    {
        var end = start + length;
        // char.IsPunctuation also covers full-width CJK punctuation, so a span made only of
        // punctuation ends up with length 0.
        while (start < end && (char.IsWhiteSpace(value[start]) || char.IsPunctuation(value[start])))
        {
            start++;
        }

        while (end > start && (char.IsWhiteSpace(value[end - 1]) || char.IsPunctuation(value[end - 1])))
        {
            end--;
        }

        return (start, end - start);
    }

    private static int ContextPrefixLength(string value)
    {
        var chapter = ChapterPrefix.Match(value);
        var result = chapter.Success ? chapter.Length : 0;
        foreach (var prefix in ContextPrefixes)
        {
            // LastIndexOf searches the whole span, so a listed prefix counts anywhere in it, and
            // the cut lands after the furthest one: prefixes ending at 4 and at 6 give 6.
            var index = value.LastIndexOf(prefix, StringComparison.Ordinal);
            if (index >= 0 && index + prefix.Length < value.Length)
            {
                result = Math.Max(result, index + prefix.Length);
            }
        }

        return result;
    }

    private static BoundaryResolution? FindKnownTerm(
        string context,
        int start,
        int length,
        EntityRecognitionPolicy policy)
    {
        var end = start + length;
        foreach (var term in policy.AdministrativeDivisions
            .Concat(policy.ProperLocationTerms)
            .OrderByDescending(item => item.Length))
        {
            var index = 0;
            while ((index = context.IndexOf(term, index, StringComparison.Ordinal)) >= 0)
            {
                var termEnd = index + term.Length;
                // The search covers the whole context and takes the first occurrence that overlaps
                // [start, end): for span [5,8), a term at 3 of length 4 overlaps because 3 < 8 and
                // 5 < 7, and the term's own position is returned.
                if (index < end && start < termEnd)
                {
                    return new BoundaryResolution(term, index, term.Length, true);
                }

                index += Math.Max(1, term.Length);
            }
        }

        return null;
    }
}
