/*
 * Scans text segments in order for fixed role labels and pairs each label with a nearby plausible
 * Chinese personal name, producing role candidates, person-role links and a list of segments
 * dropped as generic role headings. For each label the name is sought first right after it in the
 * same text, then right before it, then in a later table cell of the same row or column, then in
 * the next or previous segment of the same kind. Locations are rebuilt from each segment's locator
 * plus in-segment offsets. A key over role position and name keeps each pairing once.
 */
using ZenviRix.AuditSystem.Models;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// 串行识别岗位、人员-岗位关系；不使用 async/await 或 Task.Run，避免线程池参与统计时间。
/// </summary>
public sealed class RoleDetector
{
    /// <summary>
    /// Reason code attached to segments whose whole text is only a generic role heading.
    /// </summary>
    private const string FilterGenericRole = "FILTER_GENERIC_ROLE";

    /// <summary>
    /// Matches are non-overlapping and found left to right, so inside "项目技术负责人" the shorter "技术负责人"
    /// is not reported on its own.
    /// </summary>
    private static readonly Regex RoleRegex = new(
        "项目技术负责人|项目负责人|项目经理|技术负责人|安全负责人|质量负责人|施工负责人|资料负责人|联系人",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Used on the text after a label: an optional half- or full-width colon, then two or three CJK
    /// characters not followed by another one. For example "：张三，" yields "张三", while "：张三丰收" fails.
    /// </summary>
    private static readonly Regex NameAfterLabelRegex = new(
        @"^\s*[:：]?\s*(?<name>[\p{IsCJKUnifiedIdeographs}]{2,3})(?![\p{IsCJKUnifiedIdeographs}])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Used on the text before a label: a two- or three-character name followed by at least one
    /// ordinary or ideographic space at the very end, so "张三 项目经理" links but "张三项目经理" does not.
    /// </summary>
    private static readonly Regex NameBeforeRoleRegex = new(
        @"(?<name>[\p{IsCJKUnifiedIdeographs}]{2,3})(?:\s|　)+$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Normalised whole-segment texts that mark a segment as a generic heading rather than a named
    /// role.
    /// </summary>
    private static readonly HashSet<string> GenericRoles = new(StringComparer.Ordinal)
    {
        "施工人员",
        "管理人员",
        "工作人员"
    };

    /// <summary>
    /// Characters accepted as a single-character surname in the first position of a name.
    /// </summary>
    private static readonly HashSet<char> CommonSurnames = new(
        "赵钱孙李周吴郑王冯陈褚卫蒋沈韩杨朱秦许何吕施张孔曹严华金魏陶姜戚谢邹喻柏窦章云苏潘葛范彭鲁韦昌马苗凤花方俞任袁柳鲍史唐费薛雷贺倪汤殷罗毕郝邬安常乐于傅皮齐康伍余元顾孟平黄和穆萧尹姚邵汪祁毛禹狄米贝明臧伏成戴宋庞熊纪舒屈项祝董梁杜阮蓝闵席季贾路江童颜郭梅盛林刁钟徐邱骆高夏蔡田樊胡凌霍虞万柯管卢莫房解应宗丁宣邓洪包左石崔吉龚程邢裴陆荣翁荀羊惠甄曲封储段富巫乌焦巴弓牧山谷车侯全班仰秋仲伊宫宁仇栾甘厉戎祖武符刘景詹束龙叶幸司黎白怀蒲从鄂赖卓屠蒙池乔阴翟谭劳姬申冉宰桂牛寿通边扈燕尚农温别庄晏柴瞿阎慕连茹习艾鱼容向古易慎戈廖庾居衡步都耿满弘匡国文寇广禄东欧");

    /// <summary>
    /// Two-character surnames, matched as a prefix of the candidate name.
    /// </summary>
    private static readonly string[] CompoundSurnames =
    {
        "欧阳", "司马", "上官", "诸葛", "东方", "夏侯", "尉迟", "长孙", "慕容", "令狐", "皇甫", "独孤", "宇文", "司徒", "司空", "南宫", "东郭", "西门"
    };

    public RoleDetectionResult Detect(IReadOnlyList<EntityTextSegment> segments, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(segments);

        // The stopwatch wraps only this synchronous loop, so DetectionDuration is the scanning
        // time of this call alone.
        var stopwatch = Stopwatch.StartNew();
        var candidates = new List<RoleCandidate>();
        var filtered = new List<FilteredRoleText>();
        var personRoles = new List<PersonRoleEntity>();
        // One key per role span and linked name; the first pairing wins, and later identical ones
        // add nothing to either list.
        var duplicateKeys = new HashSet<string>(StringComparer.Ordinal);

        for (var segmentIndex = 0; segmentIndex < segments.Count; segmentIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var segment = segments[segmentIndex];
            // Blank segments still count toward ScannedSegmentCount but produce no output.
            if (string.IsNullOrWhiteSpace(segment.Text))
            {
                continue;
            }

            // A segment that is only a generic heading goes to the filtered list and is not
            // scanned for labels.
            if (IsGenericRoleText(segment.Text))
            {
                filtered.Add(CreateFiltered(segment, FilterGenericRole));
                continue;
            }

            foreach (Match match in RoleRegex.Matches(segment.Text))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A label with no plausible linked name yields neither a candidate nor a
                // person-role entry.
                if (!TryFindLinkedPerson(segments, segmentIndex, match, out var person))
                {
                    continue;
                }

                // Example: segment locator start 100 and a match at index 5 with length 4 give
                // CharacterStart 105 and length 4.
                var roleLocation = CreateLocation(segment.DocumentLocation, match.Index, match.Length, match.Value);
                var confidence = ResolveConfidence(segment, person.Segment);
                var dedupeKey = string.Join(
                    "|",
                    roleLocation.SourcePart,
                    roleLocation.NodeId,
                    roleLocation.CharacterStart,
                    roleLocation.CharacterLength,
                    person.Name);
                // Both lists are appended together only for a new key, so CandidateEntities and
                // PersonRoleEntities stay index-aligned.
                if (duplicateKeys.Add(dedupeKey))
                {
                    candidates.Add(new RoleCandidate
                    {
                        EntityType = "IDENTITY_ROLE",
                        Text = match.Value,
                        SourceType = segment.SourceType,
                        Location = roleLocation,
                        Confidence = confidence
                    });
                    personRoles.Add(new PersonRoleEntity
                    {
                        PersonName = person.Name,
                        Role = match.Value,
                        SourceType = segment.SourceType,
                        PersonLocation = CreateLocation(person.Segment.DocumentLocation, person.Start, person.Name.Length, person.Name),
                        RoleLocation = roleLocation,
                        Confidence = confidence
                    });
                }
            }
        }

        stopwatch.Stop();
        return new RoleDetectionResult
        {
            CandidateEntities = candidates,
            FilteredEntities = filtered,
            PersonRoleEntities = personRoles,
            ScannedSegmentCount = segments.Count,
            DetectionDuration = stopwatch.Elapsed
        };
    }

    private static bool TryFindLinkedPerson(
        IReadOnlyList<EntityTextSegment> segments,
        int segmentIndex,
        Match roleMatch,
        out LinkedPerson person)
    {
        var segment = segments[segmentIndex];
        // An empty remainder after the label fails the regex and falls through to the before-label
        // search.
        var textAfter = segment.Text[(roleMatch.Index + roleMatch.Length)..];
        var afterMatch = NameAfterLabelRegex.Match(textAfter);
        if (afterMatch.Success && IsPlausiblePersonName(afterMatch.Groups["name"].Value))
        {
            // The group index is relative to the slice, so the label end is added. Example: label
            // at 0 with length 4 and the name at slice index 1 give start 5.
            person = new LinkedPerson(
                afterMatch.Groups["name"].Value,
                segment,
                roleMatch.Index + roleMatch.Length + afterMatch.Groups["name"].Index);
            return true;
        }

        var textBefore = segment.Text[..roleMatch.Index];
        var beforeMatch = NameBeforeRoleRegex.Match(textBefore);
        if (beforeMatch.Success && IsPlausiblePersonName(beforeMatch.Groups["name"].Value))
        {
            // The slice starts at 0, so the group index is already segment-relative.
            person = new LinkedPerson(beforeMatch.Groups["name"].Value, segment, beforeMatch.Groups["name"].Index);
            return true;
        }

        // The table search runs before the neighbour fallback. The name it finds lies in another
        // segment, and its offset refers to that segment's text.
        if (TryFindTableLinkedPerson(segments, segmentIndex, out person) ||
            TryFindNeighborLinkedPerson(segments, segmentIndex, out person))
        {
            return true;
        }

        person = default;
        return false;
    }

    private static bool TryFindTableLinkedPerson(
        IReadOnlyList<EntityTextSegment> segments,
        int segmentIndex,
        out LinkedPerson person)
    {
        var roleSegment = segments[segmentIndex];
        // Only table cells with table, row and column indexes all present take part.
        if (roleSegment.SourceType != EntityTextSourceType.TableCell ||
            roleSegment.TableIndex is null ||
            roleSegment.RowIndex is null ||
            roleSegment.ColumnIndex is null)
        {
            person = default;
            return false;
        }

        // Scans forward only and returns the first qualifying cell in input order.
        for (var index = segmentIndex + 1; index < segments.Count; index++)
        {
            var candidate = segments[index];
            if (candidate.SourceType != EntityTextSourceType.TableCell ||
                candidate.TableIndex != roleSegment.TableIndex ||
                candidate.RowIndex is null ||
                candidate.ColumnIndex is null)
            {
                continue;
            }

            // Since && binds tighter than ||, any later cell to the right in the same row or below
            // in the same column qualifies, not only a directly touching one.
            var adjacentCell = candidate.RowIndex == roleSegment.RowIndex &&
                               candidate.ColumnIndex > roleSegment.ColumnIndex ||
                               candidate.ColumnIndex == roleSegment.ColumnIndex &&
                               candidate.RowIndex > roleSegment.RowIndex;
            if (!adjacentCell || !TryGetStandalonePersonName(candidate.Text, out var name, out var start))
            {
                continue;
            }

            person = new LinkedPerson(name, candidate, start);
            return true;
        }

        person = default;
        return false;
    }

    private static bool TryFindNeighborLinkedPerson(
        IReadOnlyList<EntityTextSegment> segments,
        int segmentIndex,
        out LinkedPerson person)
    {
        var roleSegment = segments[segmentIndex];
        // The next segment is tried before the previous one, and out-of-range indexes are skipped.
        foreach (var neighborIndex in new[] { segmentIndex + 1, segmentIndex - 1 })
        {
            if (neighborIndex < 0 || neighborIndex >= segments.Count)
            {
                continue;
            }

            var neighbor = segments[neighborIndex];
            if (!IsSameNeighborContext(roleSegment, neighbor) ||
                !TryGetStandalonePersonName(neighbor.Text, out var name, out var start))
            {
                continue;
            }

            person = new LinkedPerson(name, neighbor, start);
            return true;
        }

        person = default;
        return false;
    }

    /// <summary>
    /// Requires the same source type and the same source part, compared case-insensitively. Table
    /// cells must also share a table index, while other types ignore it.
    /// </summary>
    private static bool IsSameNeighborContext(EntityTextSegment current, EntityTextSegment neighbor) =>
        current.SourceType == neighbor.SourceType
        && string.Equals(current.DocumentLocation.SourcePart, neighbor.DocumentLocation.SourcePart, StringComparison.OrdinalIgnoreCase)
        && (current.SourceType != EntityTextSourceType.TableCell ||
            current.TableIndex == neighbor.TableIndex);

    private static bool TryGetStandalonePersonName(string text, out string name, out int start)
    {
        // The text is trimmed, then trailing punctuation is stripped repeatedly, e.g. "张三，。"
        // becomes "张三".
        var trimmed = text.Trim();
        while (trimmed.Length > 0 && trimmed[^1] is ',' or ':' or ';' or '、' or '。' or '，' or '：' or '；')
        {
            trimmed = trimmed[..^1].TrimEnd();
        }

        if (!IsPlausiblePersonName(trimmed))
        {
            name = string.Empty;
            start = 0;
            return false;
        }

        name = trimmed;
        // The start is the first occurrence of the trimmed name in the raw text, so leading
        // whitespace is counted in the offset.
        start = text.IndexOf(trimmed, StringComparison.Ordinal);
        return true;
    }

    private static bool IsPlausiblePersonName(string name)
    {
        // Requires two or three characters, each within U+4E00–U+9FFF.
        if (name.Length is < 2 or > 3 || name.Any(character => character is < '\u4e00' or > '\u9fff'))
        {
            return false;
        }

        // "欧阳明" passes through the compound prefix. A name whose first character is missing from
        // the single-surname set fails.
        return CompoundSurnames.Any(surname => name.StartsWith(surname, StringComparison.Ordinal)) ||
               CommonSurnames.Contains(name[0]);
    }

    private static bool IsGenericRoleText(string text)
    {
        // Example: " 管理人员： " normalises to "管理人员" and matches, while "管理人员名单" does not.
        var normalized = string.Concat(text.Where(character =>
            !char.IsWhiteSpace(character) &&
            character is not ('：' or ':' or '，' or ',' or '。' or '.')));
        return GenericRoles.Contains(normalized);
    }

    private static EntityConfidence ResolveConfidence(EntityTextSegment roleSegment, EntityTextSegment personSegment)
    {
        // High only when both segments carry a non-default confidence; when role and person share
        // one segment, that segment's value alone decides.
        if (roleSegment.Confidence != default(EntityConfidence) && personSegment.Confidence != default(EntityConfidence))
        {
            return EntityConfidence.High;
        }

        return EntityConfidence.Low;
    }

    /// <summary>
    /// The location spans the whole segment text from offset 0.
    /// </summary>
    private static FilteredRoleText CreateFiltered(EntityTextSegment segment, string reason) => new()
    {
        Text = segment.Text,
        SourceType = segment.SourceType,
        Location = CreateLocation(segment.DocumentLocation, 0, segment.Text.Length, segment.Text),
        Reason = reason
    };

    private static DocumentLocator CreateLocation(
        DocumentLocator source,
        int segmentCharacterStart,
        int characterLength,
        string anchorText)
    {
        // The offset, length and anchor are set on the object returned by Clone, not on the source
        // locator.
        var locator = source.Clone();
        // A negative source start is treated as unknown, so the in-segment offset is used alone;
        // for example -1 with offset 5 gives 5.
        locator.CharacterStart = source.CharacterStart >= 0 ? source.CharacterStart + segmentCharacterStart : segmentCharacterStart;
        locator.CharacterLength = characterLength;
        locator.AnchorText = anchorText;
        return locator;
    }

    /// <summary>
    /// Start is an offset within Segment.Text, converted to a document position by CreateLocation.
    /// </summary>
    private readonly record struct LinkedPerson(string Name, EntityTextSegment Segment, int Start);
}
