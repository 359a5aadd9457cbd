/*
 * Finds company identity data in text segments in two passes: company names come from
 * EnterpriseDetector and are screened against bare generic names, while credit codes and
 * registered addresses come from label-anchored regexes run over each non-blank segment. Every hit
 * ends up either as a candidate or as a filtered entry with a reason code. One key set shared by
 * both passes drops exact repeats, and every location is a copy of the segment locator shifted by
 * the match offset.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// 企业身份检测器。检测企业全称、统一社会信用代码和注册地址。
///
/// 设计边界：
/// 1. 企业全称是高召回候选，精确规则由 EnterpriseDetector 统一提供；这里再过滤泛化简称。
/// 2. 统一社会信用代码必须满足标准校验码，避免把普通18位编号误判为身份证件。
/// 3. 注册地址必须由强标签触发，并排除施工现场/项目现场/工程位置等业务地址。
/// </summary>
public sealed class CompanyIdentityDetector
{
    private const string FilterInvalidCreditCode = "FILTER_INVALID_CREDIT_CODE";
    private const string FilterEngineeringContext = "FILTER_ENGINEERING_CONTEXT";
    private const string FilterAmbiguousAddress = "FILTER_AMBIGUOUS_ADDRESS";
    private const string FilterGenericCompanyName = "FILTER_GENERIC_COMPANY_NAME";

    /// <summary>
    /// Per-position weights for the first 17 characters of a credit code; the 18th character is the
    /// check character, so the checksum loop runs over exactly this array's length.
    /// </summary>
    private static readonly int[] CreditCodeWeights =
    [
        1, 3, 9, 27, 19, 26, 16, 17, 20, 29, 25, 13, 8, 24, 10, 30, 28
    ];

    /// <summary>
    /// The allowed code alphabet of 31 characters, with I, O, S, V and Z absent; a character's
    /// index here is its value in the checksum, so '0' is 0, 'A' is 10 and 'Y' is 30.
    /// </summary>
    private const string CreditCodeCharacters = "0123456789ABCDEFGHJKLMNPQRTUWXY";

    /// <summary>
    /// The colon after the label is optional and the value must be exactly 18 ASCII letters or
    /// digits with no further one after it; lowercase is accepted here and uppercased later, and
    /// letters outside the alphabet are rejected by validation rather than by the regex.
    /// </summary>
    private static readonly Regex CreditCodeRegex = new(
        @"(?:统一社会信用代码|统一信用代码|社会信用代码|信用代码)\s*[：:]?\s*(?<value>[0-9A-Za-z]{18})(?![0-9A-Za-z])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Unlike the credit-code pattern, a colon is required; the value stops at a line break or a
    /// Chinese or ASCII semicolon, full stop or comma, and needs at least 6 characters, capturing
    /// at most 80.
    /// </summary>
    private static readonly Regex RegisteredAddressRegex = new(
        @"(?:注册地址|注册地|住所|工商登记地址|企业地址|公司地址)\s*[：:]\s*(?<value>[^\r\n；;。，,]{6,80})",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly string[] EngineeringAddressContexts =
    [
        "施工现场", "项目现场", "工程现场", "施工地址", "项目地址", "作业面", "工程量"
    ];

    private static readonly HashSet<string> GenericCompanyNames = new(StringComparer.Ordinal)
    {
        "建设有限公司", "工程有限公司", "建筑有限公司", "施工有限公司",
        "集团有限公司", "建设集团", "工程集团", "建筑集团", "施工集团"
    };

    public CompanyIdentityDetectionResult Detect(
        IReadOnlyList<EntityTextSegment> segments,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(segments);
        var stopwatch = Stopwatch.StartNew();
        var candidates = new List<CompanyIdentityEntity>();
        var filtered = new List<FilteredCompanyIdentityEntity>();
        var candidateKeys = new HashSet<string>(StringComparer.Ordinal);

        EnterpriseDetectionResult enterpriseResult = new EnterpriseDetector().Detect(segments, cancellationToken);
        foreach (EnterpriseCandidate enterprise in enterpriseResult.CandidateEntities)
        {
            if (IsGenericCompanyName(enterprise.Text))
            {
                filtered.Add(new FilteredCompanyIdentityEntity
                {
                    Text = enterprise.Text,
                    SourceType = enterprise.SourceType,
                    Location = enterprise.Location,
                    Reason = FilterGenericCompanyName
                });
                continue;
            }

            AddCandidate(CompanyIdentityKind.CompanyFullName, enterprise.Text,
                enterprise.SourceType, enterprise.Location, enterprise.Confidence,
                candidates, candidateKeys);
        }

        // EnterpriseDetector's own rejections are carried over with their original reason codes,
        // so the filtered list mixes its reasons with this class's.
        foreach (FilteredEnterpriseText item in enterpriseResult.FilteredEntities)
        {
            filtered.Add(new FilteredCompanyIdentityEntity
            {
                Text = item.Text,
                SourceType = item.SourceType,
                Location = item.Location,
                Reason = item.Reason
            });
        }

        foreach (EntityTextSegment segment in segments)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Blank segments are skipped for the regex passes but were still given to
            // EnterpriseDetector and still count in ScannedSegmentCount.
            if (string.IsNullOrWhiteSpace(segment.Text))
            {
                continue;
            }

            AddCreditCodeMatches(segment, candidates, filtered, candidateKeys, cancellationToken);
            AddRegisteredAddressMatches(segment, candidates, filtered, candidateKeys, cancellationToken);
        }

        stopwatch.Stop();
        return new CompanyIdentityDetectionResult
        {
            CandidateEntities = candidates,
            FilteredEntities = filtered,
            ScannedSegmentCount = segments.Count,
            DetectionDuration = stopwatch.Elapsed
        };
    }

    private static void AddCreditCodeMatches(
        EntityTextSegment segment,
        ICollection<CompanyIdentityEntity> candidates,
        ICollection<FilteredCompanyIdentityEntity> filtered,
        ISet<string> candidateKeys,
        CancellationToken cancellationToken)
    {
        foreach (Match match in CreditCodeRegex.Matches(segment.Text))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Uppercased so the checksum lookup, the stored text and the dedupe key do not depend
            // on case; the start is the value group's index, after the label.
            string code = match.Groups["value"].Value.ToUpperInvariant();
            int start = match.Groups["value"].Index;
            if (!IsValidUnifiedSocialCreditCode(code))
            {
                filtered.Add(CreateFiltered(segment, start, code.Length, code, FilterInvalidCreditCode));
                continue;
            }

            AddCandidate(CompanyIdentityKind.UnifiedSocialCreditCode, code, segment.SourceType,
                CreateLocation(segment.DocumentLocation, start, code.Length, code),
                segment.Confidence, candidates, candidateKeys);
        }
    }

    private static void AddRegisteredAddressMatches(
        EntityTextSegment segment,
        ICollection<CompanyIdentityEntity> candidates,
        ICollection<FilteredCompanyIdentityEntity> filtered,
        ISet<string> candidateKeys,
        CancellationToken cancellationToken)
    {
        foreach (Match match in RegisteredAddressRegex.Matches(segment.Text))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Trim drops whitespace the capture picked up at either end; the start moves past any
            // leading part, e.g. a capture at index 12 that begins with two spaces yields start
            // 14.
            string address = match.Groups["value"].Value.Trim();
            int start = match.Groups["value"].Index +
                        match.Groups["value"].Value.IndexOf(address, StringComparison.Ordinal);
            // Site and work-location words are checked before address shape, so such a match is
            // filed under FilterEngineeringContext even when it also looks like an address.
            if (EngineeringAddressContexts.Any(context => address.Contains(context, StringComparison.Ordinal)))
            {
                filtered.Add(CreateFiltered(segment, start, address.Length, address, FilterEngineeringContext));
                continue;
            }

            if (!HasAddressCharacteristic(address))
            {
                filtered.Add(CreateFiltered(segment, start, address.Length, address, FilterAmbiguousAddress));
                continue;
            }

            AddCandidate(CompanyIdentityKind.RegisteredAddress, address, segment.SourceType,
                CreateLocation(segment.DocumentLocation, start, address.Length, address),
                segment.Confidence, candidates, candidateKeys);
        }
    }

    /// <summary>
    /// Each of the first 17 characters adds its alphabet index times its weight; the check
    /// character is the alphabet entry at (31 - sum mod 31) mod 31, e.g. sum mod 31 = 0 expects '0'
    /// and sum mod 31 = 5 expects index 26, 'T'. The outer mod keeps a zero remainder from indexing
    /// position 31.
    /// </summary>
    private static bool IsValidUnifiedSocialCreditCode(string code)
    {
        if (code.Length != 18 || code.Any(character => CreditCodeCharacters.IndexOf(character) < 0))
        {
            return false;
        }

        int sum = 0;
        for (int index = 0; index < CreditCodeWeights.Length; index++)
        {
            sum += CreditCodeCharacters.IndexOf(code[index]) * CreditCodeWeights[index];
        }

        char expected = CreditCodeCharacters[(31 - (sum % 31)) % 31];
        return code[17] == expected;
    }

    private static bool HasAddressCharacteristic(string address)
    {
        // Length is checked again because trimming can leave fewer than the regex's 6 characters;
        // a single character such as 市, 路 or 号 is enough to pass.
        return address.Length >= 6 &&
               address.IndexOfAny(['省', '市', '自', '治', '区', '县', '镇', '乡', '街', '路', '巷', '号', '村', '园', '楼', '座', '栋']) >= 0;
    }

    private static bool IsGenericCompanyName(string value)
    {
        // Both ASCII spaces and ideographic spaces (U+3000) are removed before the exact lookup,
        // so "建设 有限公司" also counts as generic.
        return GenericCompanyNames.Contains(value.Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("\u3000", string.Empty, StringComparison.Ordinal));
    }

    private static void AddCandidate(
        CompanyIdentityKind kind,
        string text,
        EntityTextSourceType sourceType,
        DocumentLocator location,
        EntityConfidence confidence,
        ICollection<CompanyIdentityEntity> candidates,
        ISet<string> candidateKeys)
    {
        // The key is kind, part, node, start, length and text, so the same text at two places
        // gives two candidates; only an exact repeat within one Detect call is dropped.
        string key = string.Join("|",
            kind, location.SourcePart, location.NodeId, location.CharacterStart, location.CharacterLength, text);
        if (!candidateKeys.Add(key))
        {
            return;
        }

        candidates.Add(new CompanyIdentityEntity
        {
            CompanyType = kind,
            Text = text,
            SourceType = sourceType,
            Location = location,
            Confidence = confidence
        });
    }

    private static FilteredCompanyIdentityEntity CreateFiltered(
        EntityTextSegment segment,
        int segmentStart,
        int length,
        string text,
        string reason)
    {
        return new FilteredCompanyIdentityEntity
        {
            Text = text,
            SourceType = segment.SourceType,
            Location = CreateLocation(segment.DocumentLocation, segmentStart, length, text),
            Reason = reason
        };
    }

    private static DocumentLocator CreateLocation(
        DocumentLocator source,
        int segmentCharacterStart,
        int characterLength,
        string anchorText)
    {
        // Position, length and anchor are set on the clone, not on the segment's locator; a
        // negative source start is treated as unknown, e.g. source 100 and match offset 5 give
        // 105, while source -1 gives 5.
        DocumentLocator clone = source.Clone();
        clone.CharacterStart = source.CharacterStart >= 0
            ? source.CharacterStart + segmentCharacterStart
            : segmentCharacterStart;
        clone.CharacterLength = characterLength;
        clone.AnchorText = anchorText;
        return clone;
    }
}
