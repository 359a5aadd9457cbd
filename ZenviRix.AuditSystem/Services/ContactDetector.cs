/*
 * Scans each non-blank text segment for mobile numbers, e-mail addresses, websites, WeChat IDs and
 * QQ numbers, with one regex pass per kind in that fixed order. Mobile numbers get an extra look
 * at the text just before them, so that project or quantity numbers go to the filtered list
 * instead. A single key set, new for each Detect call, drops exact repeats. Every location is a
 * shifted clone of the segment's locator.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// 联系方式检测器。编号误判、工程量误判和非法格式进入过滤区，不写入正式候选列表。
/// </summary>
public sealed class ContactDetector
{
    private const string FilterProjectNumber = "FILTER_PROJECT_NUMBER";
    private const string FilterEngineeringQuantity = "FILTER_ENGINEERING_QUANTITY";
    private const string FilterInvalidContact = "FILTER_INVALID_CONTACT";

    /// <summary>
    /// Eleven digits that begin with 1 and have 3 to 9 as the second digit, with no digit directly
    /// before or after, so a longer run of digits yields no match at all.
    /// </summary>
    private static readonly Regex MobileRegex = new(
        "(?<!\\d)(?<value>1[3-9]\\d{9})(?!\\d)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex EmailRegex = new(
        "(?<![A-Za-z0-9._%+\\-])(?<value>[A-Za-z0-9][A-Za-z0-9._%+\\-]{0,63}@[A-Za-z0-9-]+(?:\\.[A-Za-z0-9-]+)+)(?![A-Za-z0-9_%+\\-]|\\.[A-Za-z0-9._%+\\-])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex WebsiteRegex = new(
        "(?<![A-Za-z0-9_])(?<value>https?://[A-Za-z0-9][A-Za-z0-9.-]*(?:/[A-Za-z0-9._~:/?#[\\]@!$&'()*+,;=%-]*)?|www\\.[A-Za-z0-9][A-Za-z0-9.-]*(?:/[A-Za-z0-9._~:/?#[\\]@!$&'()*+,;=%-]*)?)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// A label and a colon are both required; the ID starts with a letter or underscore and is 5 to
    /// 32 characters long.
    /// </summary>
    private static readonly Regex WeChatRegex = new(
        "(?:微信(?:号)?|WeChat)\\s*[：:]\\s*(?<value>[A-Za-z_][A-Za-z0-9_-]{4,31})",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// The number must follow its label and a colon, and is 5 to 12 digits with no leading zero.
    /// </summary>
    private static readonly Regex QqRegex = new(
        "(?:QQ(?:号)?)\\s*[：:]\\s*(?<value>[1-9]\\d{4,11})",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Both context patterns are anchored at the end, so they match only when a label, an optional
    /// 编号/编码/号 and an optional separator sit directly before the number, e.g. "合同编号：".
    /// </summary>
    private static readonly Regex ProjectNumberContextRegex = new(
        "(?:项目|合同|规范|标准|图纸|图号|构件|设备|材料)\\s*(?:编号|编码|号)?\\s*[：:#-]?\\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex EngineeringQuantityContextRegex = new(
        "(?:工程量|数量|长度|金额|日期)\\s*(?:编号|编码|号)?\\s*[：:#-]?\\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public ContactDetectionResult Detect(
        IReadOnlyList<EntityTextSegment> segments,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(segments);
        var stopwatch = Stopwatch.StartNew();
        var candidates = new List<ContactEntity>();
        var filtered = new List<FilteredContactEntity>();
        var candidateKeys = new HashSet<string>(StringComparer.Ordinal);

        foreach (EntityTextSegment segment in segments)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Blank segments are skipped but still counted in ScannedSegmentCount.
            if (string.IsNullOrWhiteSpace(segment.Text))
            {
                continue;
            }

            AddMobileMatches(segment, candidates, filtered, candidateKeys, cancellationToken);
            AddSimpleMatches(segment, EmailRegex, ContactEntityKind.Email, candidates, filtered, candidateKeys, cancellationToken);
            AddWebsiteMatches(segment, candidates, filtered, candidateKeys, cancellationToken);
            AddLabelledMatches(segment, WeChatRegex, ContactEntityKind.WeChat, candidates, filtered, candidateKeys, cancellationToken);
            AddLabelledMatches(segment, QqRegex, ContactEntityKind.QQ, candidates, filtered, candidateKeys, cancellationToken);
        }

        stopwatch.Stop();
        return new ContactDetectionResult
        {
            CandidateEntities = candidates,
            FilteredEntities = filtered,
            ScannedSegmentCount = segments.Count,
            DetectionDuration = stopwatch.Elapsed
        };
    }

    private static void AddMobileMatches(
        EntityTextSegment segment,
        ICollection<ContactEntity> candidates,
        ICollection<FilteredContactEntity> filtered,
        ISet<string> candidateKeys,
        CancellationToken cancellationToken)
    {
        foreach (Match match in MobileRegex.Matches(segment.Text))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The lookarounds take no characters, so match.Index here equals the value's start.
            string value = match.Groups["value"].Value;
            // The look-back window is at most 24 characters and is cut short at the segment start,
            // e.g. a match at index 10 takes characters 0 to 9, and one at 40 takes 16 to 39.
            string before = segment.Text.Substring(Math.Max(0, match.Index - 24), match.Index - Math.Max(0, match.Index - 24));
            if (ProjectNumberContextRegex.IsMatch(before))
            {
                filtered.Add(CreateFiltered(segment, match.Index, value.Length, value, FilterProjectNumber));
            }
            else if (EngineeringQuantityContextRegex.IsMatch(before))
            {
                filtered.Add(CreateFiltered(segment, match.Index, value.Length, value, FilterEngineeringQuantity));
            }
            else
            {
                AddCandidate(segment, ContactEntityKind.MobilePhone, value,
                    match.Index, candidates, candidateKeys);
            }
        }
    }

    private static void AddSimpleMatches(
        EntityTextSegment segment,
        Regex regex,
        ContactEntityKind kind,
        ICollection<ContactEntity> candidates,
        ICollection<FilteredContactEntity> filtered,
        ISet<string> candidateKeys,
        CancellationToken cancellationToken)
    {
        foreach (Match match in regex.Matches(segment.Text))
        {
            cancellationToken.ThrowIfCancellationRequested();
            string value = match.Groups["value"].Value;
            if (value.Length == 0)
            {
                filtered.Add(CreateFiltered(segment, match.Index, match.Length, value, FilterInvalidContact));
                continue;
            }
            AddCandidate(segment, kind, value, match.Groups["value"].Index, candidates, candidateKeys);
        }
    }

    private static void AddWebsiteMatches(
        EntityTextSegment segment,
        ICollection<ContactEntity> candidates,
        ICollection<FilteredContactEntity> filtered,
        ISet<string> candidateKeys,
        CancellationToken cancellationToken)
    {
        foreach (Match match in WebsiteRegex.Matches(segment.Text))
        {
            cancellationToken.ThrowIfCancellationRequested();
            string value = TrimTrailingUrlPunctuation(match.Groups["value"].Value);
            if (value.Length < 4)
            {
                filtered.Add(CreateFiltered(segment, match.Index, match.Length, value, FilterInvalidContact));
                continue;
            }
            AddCandidate(segment, ContactEntityKind.Website, value,
                match.Groups["value"].Index, candidates, candidateKeys);
        }
    }

    private static void AddLabelledMatches(
        EntityTextSegment segment,
        Regex regex,
        ContactEntityKind kind,
        ICollection<ContactEntity> candidates,
        ICollection<FilteredContactEntity> filtered,
        ISet<string> candidateKeys,
        CancellationToken cancellationToken)
    {
        foreach (Match match in regex.Matches(segment.Text))
        {
            cancellationToken.ThrowIfCancellationRequested();
            string value = match.Groups["value"].Value;
            if (value.Length == 0)
            {
                filtered.Add(CreateFiltered(segment, match.Index, match.Length, value, FilterInvalidContact));
                continue;
            }
            AddCandidate(segment, kind, value,
                match.Groups["value"].Index, candidates, candidateKeys);
        }
    }

    private static void AddCandidate(
        EntityTextSegment segment,
        ContactEntityKind kind,
        string value,
        int segmentStart,
        ICollection<ContactEntity> candidates,
        ISet<string> candidateKeys)
    {
        DocumentLocator location = CreateLocation(segment.DocumentLocation, segmentStart, value.Length, value);
        // The key includes the kind, so one span matched by two patterns is kept twice, e.g. 11
        // digits after a QQ label become both a mobile-phone and a QQ candidate; only an identical
        // hit of the same kind is dropped.
        string key = string.Join("|", kind, location.SourcePart, location.NodeId, location.CharacterStart, location.CharacterLength, value);
        if (!candidateKeys.Add(key))
        {
            return;
        }

        candidates.Add(new ContactEntity
        {
            ContactType = kind,
            Text = value,
            SourceType = segment.SourceType,
            Location = location,
            Confidence = segment.Confidence
        });
    }

    private static FilteredContactEntity CreateFiltered(
        EntityTextSegment segment,
        int segmentStart,
        int length,
        string text,
        string reason)
    {
        return new FilteredContactEntity
        {
            Text = text,
            SourceType = segment.SourceType,
            Location = CreateLocation(segment.DocumentLocation, segmentStart, length, text),
            Reason = reason
        };
    }

    private static string TrimTrailingUrlPunctuation(string value)
    {
        // Strips trailing full-width and ASCII closing brackets, quotes, commas, semicolons and
        // the Chinese full stop; an ASCII full stop is not in the list and stays.
        return value.TrimEnd('。', '，', ',', '；', ';', '）', ')', '】', ']', '》', '”', '"', '\'');
    }

    private static DocumentLocator CreateLocation(
        DocumentLocator source,
        int segmentCharacterStart,
        int characterLength,
        string anchorText)
    {
        // A non-negative source start is shifted by the match offset (100 + 7 gives 107); a
        // negative one is replaced by the segment-relative offset.
        DocumentLocator clone = source.Clone();
        clone.CharacterStart = source.CharacterStart >= 0
            ? source.CharacterStart + segmentCharacterStart
            : segmentCharacterStart;
        clone.CharacterLength = characterLength;
        clone.AnchorText = anchorText;
        return clone;
    }
}
