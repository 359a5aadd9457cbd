/*
 * Finds person-name candidates in an ordered list of text segments by running each segment through
 * a whole-segment filter and then through contextual matching. Matching has three sources: a label
 * followed by a colon, a name followed by a role word, and a segment that is itself a 2–3
 * character name. Standalone names count as contextual only when a header cell above them or an
 * adjacent segment carries a label or role word; otherwise they are flagged as bare. Every
 * accepted match becomes a candidate, deduplicated by location and text, and bare or
 * low-confidence candidates are also queued for manual review.
 */
using System.Text.RegularExpressions;
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

public sealed class PersonDetector
{
    private const string FilterGenericWord = "FILTER_GENERIC_WORD";
    private const string FilterEngineeringContext = "FILTER_ENGINEERING_CONTEXT";
    private const string ReviewBarePersonName = "REVIEW_BARE_PERSON_NAME";
    private const string ReviewLowConfidence = "REVIEW_LOW_CONFIDENCE";

    /// <summary>
    /// Captures a 2–3 ideograph name after any of the labels, with a full-width or ASCII colon and
    /// optional whitespace between them. The negative lookahead rejects a longer run of ideographs
    /// so that only part of a longer word is not taken.
    /// </summary>
    private static readonly Regex LabelNameRegex = new(
        "(?<label>人员姓名|姓名|联系人|项目负责人|项目经理|技术负责人|负责人|法定代表人)\\s*[:：]\\s*(?<name>[\\p{IsCJKUnifiedIdeographs}]{2,3})(?![\\p{IsCJKUnifiedIdeographs}])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The lookbehind keeps the name from starting in the middle of a longer run of ideographs. The
    /// name must be separated from the following role word by ASCII whitespace or an ideographic
    /// space.
    /// </summary>
    private static readonly Regex NameBeforeRoleRegex = new(
        "(?<![\\p{IsCJKUnifiedIdeographs}])(?<name>[\\p{IsCJKUnifiedIdeographs}]{2,3})(?:\\s|　)+(?:项目负责人|项目经理|技术负责人|联系人|负责人)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Order matters to TryFindNameLabel, which returns the first entry contained in the text.
    /// Listing the longer label ahead of the shorter label it contains makes the longer one win.
    /// </summary>
    private static readonly string[] NameLabels =
    [
        "人员姓名",
        "姓名",
        "联系人",
        "项目负责人",
        "项目经理",
        "技术负责人",
        "负责人",
        "法定代表人"
    ];

    private static readonly string[] RoleKeywords =
    [
        "项目负责人",
        "项目经理",
        "技术负责人",
        "联系人",
        "负责人",
        "法定代表人"
    ];

    /// <summary>
    /// Compared for exact equality against the normalized segment text, not as substrings.
    /// </summary>
    private static readonly string[] GenericWords =
    [
        "联系人",
        "项目人员",
        "施工人员",
        "管理人员",
        "工作人员",
        "本公司",
        "本单位",
        "本项目",
        "本工程",
        "甲方",
        "乙方",
        "业主",
        "先生",
        "女士",
        "同志",
        "负责人",
        "项目经理",
        "技术负责人"
    ];

    /// <summary>
    /// Unlike GenericWords, these are matched as substrings, so any segment containing one is
    /// filtered.
    /// </summary>
    private static readonly string[] EngineeringTerms =
    [
        "施工组织",
        "安全管理",
        "质量管理",
        "质量控制",
        "技术方案",
        "施工现场",
        "工程项目",
        "钢筋",
        "混凝土",
        "水泥",
        "砂石",
        "沥青",
        "模板",
        "脚手架",
        "防水材料",
        "建筑材料",
        "机械设备"
    ];

    private static readonly string[] LocationSuffixes =
    [
        "省",
        "市",
        "县",
        "区",
        "镇",
        "乡",
        "村",
        "路",
        "街"
    ];

    /// <summary>
    /// Only the first character of a candidate is checked against this set.
    /// </summary>
    private static readonly HashSet<char> CommonSurnames = new(
        "赵钱孙李周吴郑王冯陈褚卫蒋沈韩杨朱秦许何吕施张孔曹严华金魏陶姜戚谢邹喻柏窦章云苏潘葛范彭鲁韦昌马苗凤花方俞任袁柳鲍史唐费薛雷贺倪汤殷罗毕郝邬安常乐于傅皮齐康伍余元顾孟平黄和穆萧尹姚邵汪祁毛禹狄米贝明臧伏成戴宋庞熊纪舒屈项祝董梁杜阮蓝闵席季贾路江童颜郭梅盛林刁钟徐邱骆高夏蔡田樊胡凌霍虞万柯管卢莫房解应宗丁宣邓洪包左石崔吉龚程邢裴陆荣翁荀羊惠甄曲封储段富巫乌焦巴弓牧山谷车侯全班仰秋仲伊宫宁仇栾甘厉戎祖武符刘景詹束龙叶幸司黎白怀蒲从鄂赖卓屠蒙池乔阴翟谭劳姬申冉宰桂牛寿通边扈燕尚农温别庄晏柴瞿阎慕连茹习艾鱼容向古易慎戈廖庾居衡步都耿满弘匡国文寇广禄东欧");

    private static readonly string[] CompoundSurnames =
    [
        "欧阳",
        "司马",
        "上官",
        "诸葛",
        "东方",
        "夏侯",
        "尉迟",
        "长孙",
        "慕容",
        "令狐",
        "皇甫",
        "独孤",
        "宇文",
        "司徒",
        "司空",
        "南宫",
        "东郭",
        "西门"
    ];

    /// <summary>
    /// Segments are processed in order because table-column and neighbor checks look at earlier and
    /// adjacent indexes. ScannedSegmentCount reports every input segment, including blank ones that
    /// are skipped. A candidate that goes to manual review still remains in CandidateEntities.
    /// </summary>
    public PersonDetectionResult Detect(IReadOnlyList<EntityTextSegment> segments, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(segments);

        var totalStopwatch = System.Diagnostics.Stopwatch.StartNew();
        var candidates = new List<PersonCandidate>();
        var filtered = new List<FilteredPersonText>();
        var manualReviewEntities = new List<ManualReviewPersonCandidate>();
        var seenCandidates = new HashSet<string>(StringComparer.Ordinal);

        for (var segmentIndex = 0; segmentIndex < segments.Count; segmentIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var segment = segments[segmentIndex];
            if (string.IsNullOrWhiteSpace(segment.Text))
                continue;

            // When a segment is filtered, the whole segment is recorded as filtered text and none
            // of its matches are examined.
            if (TryGetSegmentFilterReason(segment.Text, out var segmentFilterReason))
            {
                filtered.Add(CreateFiltered(segment, 0, segment.Text.Length, segmentFilterReason));
                continue;
            }

            foreach (var match in FindContextualMatches(segments, segmentIndex))
            {
                // Regex matches that fail the surname check are recorded as filtered at their own
                // offset, and the rest of the segment is still scanned.
                if (!IsPlausiblePersonName(match.Text))
                {
                    filtered.Add(CreateFiltered(segment, match.Start, match.Text.Length, FilterGenericWord));
                    continue;
                }

                var candidate = CreateCandidate(segment, match);
                // The regexes and the standalone check can all yield the same name at the same
                // offset. This key makes sure only the first such match becomes a candidate.
                var dedupeKey = string.Join(
                    "|",
                    candidate.Location.SourcePart,
                    candidate.Location.NodeId,
                    candidate.Location.CharacterStart,
                    candidate.Location.CharacterLength,
                    candidate.Text);
                if (!seenCandidates.Add(dedupeKey))
                    continue;

                candidates.Add(candidate);
                if (match.IsBareName || candidate.Confidence == EntityConfidence.Low)
                {
                    manualReviewEntities.Add(new ManualReviewPersonCandidate
                    {
                        Candidate = candidate,
                        Reason = match.IsBareName ? ReviewBarePersonName : ReviewLowConfidence
                    });
                }
            }
        }

        totalStopwatch.Stop();
        return new PersonDetectionResult
        {
            CandidateEntities = candidates,
            FilteredEntities = filtered,
            ManualReviewEntities = manualReviewEntities,
            ScannedSegmentCount = segments.Count,
            DetectionDuration = totalStopwatch.Elapsed
        };
    }

    /// <summary>
    /// Lazy iterator that yields label matches first, then name-before-role matches, then at most
    /// one standalone match for the segment.
    /// </summary>
    private static IEnumerable<PersonMatch> FindContextualMatches(
        IReadOnlyList<EntityTextSegment> segments,
        int index)
    {
        var segment = segments[index];

        foreach (Match match in LabelNameRegex.Matches(segment.Text))
        {
            var name = match.Groups["name"];
            yield return new PersonMatch(name.Value, name.Index, false, ResolveContextConfidence(segment));
        }

        foreach (Match match in NameBeforeRoleRegex.Matches(segment.Text))
        {
            var name = match.Groups["name"];
            yield return new PersonMatch(name.Value, name.Index, false, ResolveContextConfidence(segment));
        }

        // A standalone name exists only when the whole trimmed segment is the name, so a segment
        // such as "张三：" qualifies but "姓名：张三" does not.
        if (!TryGetStandaloneName(segment.Text, out var standaloneName, out var standaloneStart))
            yield break;

        // A label in the column header, or a label or role word in an adjacent segment, makes the
        // name contextual. In that case it is not bare and takes High confidence unless the
        // segment itself is Low.
        if (TryGetTableColumnLabel(segments, index, out _) || HasNeighborNameContext(segments, index))
        {
            yield return new PersonMatch(
                standaloneName,
                standaloneStart,
                false,
                segment.Confidence == EntityConfidence.Low ? EntityConfidence.Low : EntityConfidence.High);
            yield break;
        }

        // With no surrounding context, the name is marked bare and forced to Low, which sends it
        // to manual review.
        yield return new PersonMatch(standaloneName, standaloneStart, true, EntityConfidence.Low);
    }

    /// <summary>
    /// Walks backwards through every earlier segment and skips any that are not cells of the same
    /// table and column in a strictly earlier row. It stops at the first, nearest-preceding, such
    /// cell that contains a name label. The label is reported but Detect discards it.
    /// </summary>
    private static bool TryGetTableColumnLabel(
        IReadOnlyList<EntityTextSegment> segments,
        int segmentIndex,
        out string label)
    {
        label = string.Empty;
        var current = segments[segmentIndex];
        if (current.SourceType != EntityTextSourceType.TableCell ||
            current.TableIndex is null ||
            current.RowIndex is null ||
            current.ColumnIndex is null)
        {
            return false;
        }

        for (var index = segmentIndex - 1; index >= 0; index--)
        {
            var candidate = segments[index];
            if (candidate.SourceType != EntityTextSourceType.TableCell ||
                candidate.TableIndex != current.TableIndex ||
                candidate.ColumnIndex != current.ColumnIndex ||
                candidate.RowIndex is null || candidate.RowIndex >= current.RowIndex)
            {
                continue;
            }

            if (TryFindNameLabel(candidate.Text, out label))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Only the immediately previous and next segments are examined, and each must pass
    /// IsSameNeighborContext.
    /// </summary>
    private static bool HasNeighborNameContext(IReadOnlyList<EntityTextSegment> segments, int segmentIndex)
    {
        var current = segments[segmentIndex];
        if (segmentIndex > 0 &&
            IsSameNeighborContext(current, segments[segmentIndex - 1]) &&
            HasNameContext(segments[segmentIndex - 1].Text))
        {
            return true;
        }

        return segmentIndex + 1 < segments.Count &&
               IsSameNeighborContext(current, segments[segmentIndex + 1]) &&
               HasNameContext(segments[segmentIndex + 1].Text);
    }

    /// <summary>
    /// Neighbors must share source type and source part, with source part compared
    /// case-insensitively. Table cells must also belong to the same table, but their row and column
    /// are not compared.
    /// </summary>
    private static bool IsSameNeighborContext(EntityTextSegment current, EntityTextSegment neighbor)
    {
        if (current.SourceType != neighbor.SourceType ||
            !string.Equals(current.DocumentLocation.SourcePart, neighbor.DocumentLocation.SourcePart, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return current.SourceType != EntityTextSourceType.TableCell ||
               (current.TableIndex == neighbor.TableIndex);
    }

    private static bool HasNameContext(string text)
    {
        return TryFindNameLabel(text, out _) ||
               RoleKeywords.Any(keyword => text.Contains(keyword, StringComparison.Ordinal));
    }

    /// <summary>
    /// Substring test, so text such as "项目负责人：" also matches the shorter "负责人" entry if no earlier
    /// entry matched.
    /// </summary>
    private static bool TryFindNameLabel(string text, out string label)
    {
        label = NameLabels.FirstOrDefault(item => text.Contains(item, StringComparison.Ordinal)) ?? string.Empty;
        return label.Length > 0;
    }

    /// <summary>
    /// Trailing punctuation is stripped repeatedly, and trailing whitespace with it, so "张三 ：，"
    /// reduces to "张三". The start is the first occurrence of the reduced text in the original,
    /// which accounts for leading whitespace removed by Trim.
    /// </summary>
    private static bool TryGetStandaloneName(string text, out string name, out int start)
    {
        start = 0;
        var candidate = text.Trim();
        while (candidate.Length > 0 && candidate[^1] is ',' or ':' or ';' or '、' or '。' or '，' or '：' or '；')
            candidate = candidate[..^1].TrimEnd();

        // The code-point range matches the basic CJK Unified Ideographs block used by the regex
        // class.
        if (candidate.Length is < 2 or > 3 ||
            candidate.Any(character => character is < '\u4e00' or > '\u9fff'))
        {
            name = string.Empty;
            return false;
        }

        start = text.IndexOf(candidate, StringComparison.Ordinal);
        name = candidate;
        return true;
    }

    /// <summary>
    /// Whitespace and the listed colons, commas and periods are removed before testing, so "负责人："
    /// normalizes to "负责人" and matches a generic word. A segment ending in 工, 总 or a location
    /// suffix is filtered entirely, even when it also contains a name.
    /// </summary>
    private static bool TryGetSegmentFilterReason(string text, out string reason)
    {
        var normalized = new string(text
            .Where(character => !char.IsWhiteSpace(character) &&
                                character is not '：' and not ':' and not '，' and not ',' and not '。' and not '.')
            .ToArray());

        if (GenericWords.Contains(normalized, StringComparer.Ordinal) ||
            normalized.EndsWith("工", StringComparison.Ordinal) ||
            normalized.EndsWith("总", StringComparison.Ordinal) ||
            LocationSuffixes.Any(suffix => normalized.EndsWith(suffix, StringComparison.Ordinal)))
        {
            reason = FilterGenericWord;
            return true;
        }

        if (EngineeringTerms.Any(term => normalized.Contains(term, StringComparison.Ordinal)))
        {
            reason = FilterEngineeringContext;
            return true;
        }

        reason = string.Empty;
        return false;
    }

    private static bool IsPlausiblePersonName(string name)
    {
        if (name.Length is < 2 or > 3 ||
            name.Any(character => character is < '\u4e00' or > '\u9fff'))
        {
            return false;
        }

        // A two-character compound surname on its own, such as "欧阳", also passes because
        // StartsWith matches the whole name.
        return CompoundSurnames.Any(surname => name.StartsWith(surname, StringComparison.Ordinal)) ||
               CommonSurnames.Contains(name[0]);
    }

    /// <summary>
    /// Every confidence other than Low is raised to High.
    /// </summary>
    private static EntityConfidence ResolveContextConfidence(EntityTextSegment segment)
    {
        return segment.Confidence != EntityConfidence.Low
            ? EntityConfidence.High
            : EntityConfidence.Low;
    }

    private static PersonCandidate CreateCandidate(EntityTextSegment segment, PersonMatch match)
    {
        return new PersonCandidate
        {
            Location = CreateLocation(segment.DocumentLocation, match.Start, match.Text.Length, match.Text),
            Text = match.Text,
            SourceType = segment.SourceType,
            EntityType = EntityCategory.PersonName,
            Confidence = match.Confidence
        };
    }

    private static FilteredPersonText CreateFiltered(EntityTextSegment segment, int start, int length, string reason)
    {
        return new FilteredPersonText
        {
            Text = segment.Text.Substring(start, length),
            SourceType = segment.SourceType,
            Location = CreateLocation(segment.DocumentLocation, start, length, segment.Text.Substring(start, length)),
            Reason = reason
        };
    }

    /// <summary>
    /// Clones the source so that the segment's own locator is not modified. Offsets become absolute
    /// when the source start is known, so a source start of 100 and a match at 3 gives 103. A
    /// negative source start leaves the offset relative to the segment.
    /// </summary>
    private static DocumentLocator CreateLocation(
        DocumentLocator source,
        int segmentCharacterStart,
        int characterLength,
        string anchorText)
    {
        var location = source.Clone();
        location.CharacterStart = source.CharacterStart >= 0
            ? source.CharacterStart + segmentCharacterStart
            : segmentCharacterStart;
        location.CharacterLength = characterLength;
        location.AnchorText = anchorText;
        return location;
    }

    private sealed record PersonMatch(
        string Text,
        int Start,
        bool IsBareName,
        EntityConfidence Confidence);
}
