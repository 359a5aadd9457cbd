/*
 * Finds full company names in text segments by pattern match, then cleans each hit by stripping at
 * most one generic lead-in term, such as a bidder, site or owner label. A hit is set aside as
 * filtered text with a reason code when it lacks two name characters before a known suffix or its
 * core is itself a generic term. Positions are rebased from the segment onto the segment's
 * document locator. Candidates that share locator part, node, offset, length and text are reported
 * once per call, and the detector keeps no state between calls.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

public sealed class EnterpriseDetector
{
    /// <summary>
    /// Reason codes attached to filtered matches; the construction-unit code is also the fallback
    /// when no generic prefix explains a rejection.
    /// </summary>
    private const string GenericConstructionUnit = "FILTER_GENERIC_CONSTRUCTION_UNIT";
    private const string ProjectDepartment = "FILTER_PROJECT_DEPARTMENT";
    private const string ConstructionOwner = "FILTER_CONSTRUCTION_OWNER";
    private const string GenericSiteContext = "FILTER_GENERIC_SITE_CONTEXT";

    /// <summary>
    /// The regex requires at least two name characters before a suffix; alternation order lists
    /// longer suffixes first, but greedy matching of the name class means the match still ends at
    /// the last suffix the text allows. The name never takes 和, 与 or 及 right after 公司 or 集团,
    /// so two names joined by a conjunction stay two matches.
    /// </summary>
    private static readonly Regex CompanyFullNameRegex = new(
        @"(?:(?!(?<=公司|集团)[和与及])[\p{IsCJKUnifiedIdeographs}A-Za-z0-9（）()·]){2,48}(?:有限责任公司|集团有限公司|工程有限公司|有限公司|建设集团|分公司)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Scanned in array order and only the first matching prefix is used, so a term ending in 为
    /// must stay ahead of the shorter term it begins with, or the shorter one would strip too
    /// little. The entries also form the set of bare cores a name may not consist of.
    /// </summary>
    private static readonly (string Prefix, string Reason)[] GenericLeadingPrefixes =
    [
        ("普通施工单位", GenericConstructionUnit), ("投标人为", GenericConstructionUnit), ("投标单位为", GenericConstructionUnit),
        ("中标单位为", GenericConstructionUnit), ("施工现场", GenericSiteContext), ("项目现场", GenericSiteContext), ("现场施工", GenericSiteContext), ("施工单位", GenericConstructionUnit),
        ("承建单位", GenericConstructionUnit), ("承包单位", GenericConstructionUnit), ("投标单位", GenericConstructionUnit), ("投标人", GenericConstructionUnit),
        ("项目经理部", ProjectDepartment), ("工程项目部", ProjectDepartment), ("项目部", ProjectDepartment),
        ("建设单位", ConstructionOwner), ("业主单位", ConstructionOwner), ("发包单位", ConstructionOwner)
    ];

    /// <summary>
    /// Checked in array order with EndsWith, so a longer suffix precedes the shorter one it ends
    /// with: a name ending in 集团有限公司 loses six characters, and 集团 is not counted in its core.
    /// </summary>
    private static readonly string[] CompanySuffixes =
        ["有限责任公司", "集团有限公司", "工程有限公司", "有限公司", "建设集团", "分公司"];

    public EnterpriseDetectionResult Detect(
        IReadOnlyList<EntityTextSegment> segments,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(segments);
        var stopwatch = Stopwatch.StartNew();
        var candidates = new List<EnterpriseCandidate>();
        var filtered = new List<FilteredEnterpriseText>();
        // Ordinal set of position-and-text keys shared across all segments of one call, so the
        // same span reported twice yields one candidate.
        var uniqueKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var segment in segments)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Blank segments are skipped but still counted in ScannedSegmentCount.
            if (string.IsNullOrWhiteSpace(segment.Text))
            {
                continue;
            }

            foreach (Match match in CompanyFullNameRegex.Matches(segment.Text))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A rejected match is recorded with its raw span and raw text, before any prefix
                // stripping.
                if (!TryNormalizeCompanyName(match.Value, out var normalized, out var reason))
                {
                    filtered.Add(CreateFiltered(segment, match.Index, match.Length, reason));
                    continue;
                }

                // The normalized name is the tail of the match left after a stripped prefix, so
                // its first occurrence in the match gives the offset; a match at 10 with a
                // four-character prefix gives 14.
                var normalizedIndex = match.Index + match.Value.IndexOf(normalized, StringComparison.Ordinal);
                var location = CreateLocation(segment.DocumentLocation, normalizedIndex, normalized.Length, normalized);
                // The same name at another offset or node gives a different key and is kept.
                var key = $"{location.SourcePart}|{location.NodeId}|{location.CharacterStart}|{location.CharacterLength}|{normalized}";
                if (!uniqueKeys.Add(key))
                {
                    continue;
                }

                candidates.Add(new EnterpriseCandidate
                {
                    EntityType = EntityCategory.CompanyFullName,
                    Text = normalized,
                    SourceType = segment.SourceType,
                    Location = location,
                    Confidence = segment.Confidence
                });
            }
        }

        stopwatch.Stop();
        return new EnterpriseDetectionResult
        {
            CandidateEntities = candidates,
            FilteredEntities = filtered,
            ScannedSegmentCount = segments.Count,
            DetectionDuration = stopwatch.Elapsed
        };
    }

    /// <summary>
    /// Returns true with the cleaned name, or false with a reason code. Only one prefix is
    /// stripped: for 投标人为 followed by 施工单位有限公司, the remainder's core is 施工单位, itself a generic
    /// term, so the match is rejected with the code of 投标人为.
    /// </summary>
    private static bool TryNormalizeCompanyName(string value, out string companyName, out string filterReason)
    {
        companyName = value.Trim();
        filterReason = string.Empty;
        foreach (var (prefix, reason) in GenericLeadingPrefixes)
        {
            if (!companyName.StartsWith(prefix, StringComparison.Ordinal))
            {
                continue;
            }

            var remainder = companyName[prefix.Length..].TrimStart('：', ':', '-', '—', ' ', '　');
            if (!HasUsableCompanyName(remainder))
            {
                filterReason = reason;
                return false;
            }

            companyName = remainder;
            break;
        }

        // Reached with no prefix or after one was stripped; either way the name must still pass
        // the suffix and core test.
        if (HasUsableCompanyName(companyName))
        {
            return true;
        }

        filterReason = ResolveGenericReason(companyName);
        return false;
    }

    /// <summary>
    /// Usable means ending in a known suffix with a trimmed core of at least two characters that is
    /// not a generic term; 安徽某某建设工程有限公司 matches 工程有限公司 and keeps core 安徽某某建设.
    /// </summary>
    private static bool HasUsableCompanyName(string value)
    {
        var suffix = CompanySuffixes.FirstOrDefault(item => value.EndsWith(item, StringComparison.Ordinal));
        if (suffix is null)
        {
            return false;
        }

        var core = value[..^suffix.Length].Trim();
        return core.Length >= 2 && !GenericLeadingPrefixes.Any(item => core.Equals(item.Prefix, StringComparison.Ordinal));
    }

    /// <summary>
    /// Gives the code of the first generic prefix the rejected name starts with; a name such as
    /// 某集团有限公司, whose core is one character, falls back to the construction-unit code.
    /// </summary>
    private static string ResolveGenericReason(string value)
    {
        foreach (var (prefix, reason) in GenericLeadingPrefixes)
        {
            if (value.StartsWith(prefix, StringComparison.Ordinal))
            {
                return reason;
            }
        }

        return GenericConstructionUnit;
    }

    private static FilteredEnterpriseText CreateFiltered(
        EntityTextSegment segment,
        int characterStart,
        int characterLength,
        string reason)
    {
        return new FilteredEnterpriseText
        {
            Text = segment.Text.Substring(characterStart, characterLength),
            SourceType = segment.SourceType,
            Location = CreateLocation(segment.DocumentLocation, characterStart, characterLength, segment.Text.Substring(characterStart, characterLength)),
            Reason = reason
        };
    }

    private static DocumentLocator CreateLocation(
        DocumentLocator source,
        int segmentCharacterStart,
        int characterLength,
        string anchorText)
    {
        var location = source.Clone();
        // Rebases onto the document: a source start of 20 plus a match index of 3 gives 23, while
        // a negative source start leaves the segment-relative index unchanged.
        location.CharacterStart = source.CharacterStart >= 0
            ? source.CharacterStart + segmentCharacterStart
            : segmentCharacterStart;
        location.CharacterLength = characterLength;
        location.AnchorText = anchorText;
        return location;
    }
}
