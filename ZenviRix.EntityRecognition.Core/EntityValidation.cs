/*
 * Applies word-list rules to candidate text. GenericEntityFilter decides, with rules that depend
 * on the candidate type, whether a normalized text is a generic term, a job title or a common
 * engineering noun. EntityNamingClassifier labels text as an administrative division, a proper
 * name or a weak suffix, using policy lists, a surname check and suffix evidence. It can also pull
 * a two- or three-character name that starts with a surname out of longer text. Both classes
 * normalize their input first.
 */
using System.Linq;

namespace ZenviRix.EntityRecognition.Core;

/// <summary>
/// Evaluate sets at most one flag per result, and Reason names the rule that fired or is empty when
/// none did.
/// </summary>
public sealed record GenericMatch(
    bool GenericMatched,
    bool JobTitleMatched,
    bool CommonNounMatched,
    string Reason);

public sealed class GenericEntityFilter
{
    /// <summary>
    /// These words count only together with one of the area endings tested in Evaluate, while the
    /// endings in the next list are enough on their own.
    /// </summary>
    private static readonly string[] FunctionalAreaWords =
    {
        "施工", "作业", "工作", "办公", "生活", "生产", "加工", "材料", "设备", "安装", "监控", "功能", "管理",
        "警戒", "安全", "危险", "防护", "临时", "存放", "堆放", "仓储", "停车", "绿化", "消防", "应急", "现场", "道路", "检修", "调试", "质量"
    };

    private static readonly string[] FunctionalAreaEndings =
    {
        "施工现场", "施工场地", "工作面", "作业面", "出入口", "消防通道", "应急通道", "现场区域", "道路区域"
    };

    public GenericMatch Evaluate(
        string text,
        EntityCandidateType type,
        EntityRecognitionPolicy policy,
        bool isExplicitRoleCheck)
    {
        var value = EntityRecognitionPolicy.Normalize(text);
        // Text left empty after trimming or normalization is marked generic, which makes the
        // post-processor reject it.
        if (value.Length == 0)
        {
            return new GenericMatch(true, false, false, "EmptyBoundary");
        }

        // Common nouns are checked first, for every candidate type.
        if (policy.CommonEngineeringNouns.Contains(value))
        {
            return new GenericMatch(false, false, true, "CommonEngineeringNoun");
        }

        // A person term matches as the whole text, as a prefix or as a suffix, so a listed term at
        // the end of a longer name also marks it as a job title.
        if ((type == EntityCandidateType.PersonName || type == EntityCandidateType.PersonRole)
            && policy.GenericPersonTerms.Any(term => value == term || value.StartsWith(term, StringComparison.Ordinal)
                || value.EndsWith(term, StringComparison.Ordinal)))
        {
            return new GenericMatch(false, true, false, "JobTitle");
        }

        // An organization counts as generic only on an exact list match.
        if ((type is EntityCandidateType.Organization or EntityCandidateType.CompanyFullName or EntityCandidateType.CompanyShortName)
            && policy.GenericOrganizationTerms.Contains(value))
        {
            return new GenericMatch(true, false, false, "GenericOrganization");
        }

        if (type is EntityCandidateType.Location or EntityCandidateType.Facility or EntityCandidateType.AdministrativeDivision)
        {
            // A match is a listed generic location, a listed ending, or an area-like ending
            // combined with any functional word; an area ending without such a word passes.
            if (policy.GenericLocationTerms.Contains(value)
                || FunctionalAreaEndings.Any(ending => value.EndsWith(ending, StringComparison.Ordinal))
                || ((value.EndsWith("区", StringComparison.Ordinal)
                    || value.EndsWith("区域", StringComparison.Ordinal)
                    || value.EndsWith("分区", StringComparison.Ordinal)
                    || value.EndsWith("场", StringComparison.Ordinal)
                    || value.EndsWith("场地", StringComparison.Ordinal))
                    && FunctionalAreaWords.Any(word => value.Contains(word, StringComparison.Ordinal))))
            {
                return new GenericMatch(true, false, false, "ConstructionFunctionalArea");
            }
        }

        return new GenericMatch(false, false, false, string.Empty);
    }
}

public sealed class EntityNamingClassifier
{
    /// <summary>
    /// Membership is tested one character at a time, so only a name's first character is checked
    /// against this string.
    /// </summary>
    private const string Surnames = "赵钱孙李周吴郑王冯陈褚卫蒋沈韩杨朱秦尤许何吕施张孔曹严华金魏陶姜戚谢邹喻柏水窦章云苏潘葛奚范彭郎鲁韦昌马苗凤花方俞任袁柳唐罗薛伍余米贝姚孟顾尹江钟徐邱骆高夏蔡田樊胡凌霍虞万支柯管卢莫经房裘缪干解应宗丁宣贲邓郁单杭洪包诸左石崔吉龚程嵇邢滑裴陆荣翁荀羊於惠甄曲家封芮储靳汲邴糜松井段富巫乌焦巴弓牧隗山谷车侯宓蓬全郗班仰秋仲伊宫宁仇栾暴甘厉戎祖武符刘景詹束龙叶幸司韶郜黎蓟薄印宿白怀蒲邰从鄂索咸籍赖卓蔺屠蒙池乔阴郁胥能苍双闻莘党翟谭贡劳逄姬申扶堵冉宰郦雍璩桑桂濮牛寿通边扈燕冀浦尚农温别庄晏柴瞿阎充慕连茹习艾鱼容向古易慎戈廖庾终暨居衡步都耿满弘匡国文寇广禄阙东欧殳沃利蔚越隆师巩厍聂晁勾敖融冷訾辛阚那简饶空曾毋沙乜养鞠须丰巢关蒯相查后荆红游竺权逯盖益桓公";

    /// <summary>
    /// The checks run in order and the first match wins; only AdministrativeDivision, ProperName or
    /// WeakSuffix can result.
    /// </summary>
    public EntityNamingType Classify(
        string text,
        EntityCandidateType type,
        EntityRecognitionPolicy policy,
        AdministrativeDivisionValidator administrativeValidator)
    {
        var value = EntityRecognitionPolicy.Normalize(text);
        if (administrativeValidator.IsKnown(value, policy))
        {
            return EntityNamingType.AdministrativeDivision;
        }

        if (policy.ProperLocationTerms.Contains(value))
        {
            return EntityNamingType.ProperName;
        }

        if (type == EntityCandidateType.PersonName && IsPlausibleChineseName(value))
        {
            return EntityNamingType.ProperName;
        }

        if (type is EntityCandidateType.Organization or EntityCandidateType.CompanyFullName or EntityCandidateType.CompanyShortName
            && HasSpecificOrganizationEvidence(value))
        {
            return EntityNamingType.ProperName;
        }

        if (type is EntityCandidateType.Location or EntityCandidateType.Facility
            && HasSpecificLocationEvidence(value))
        {
            return EntityNamingType.ProperName;
        }

        return EntityNamingType.WeakSuffix;
    }

    public bool TryExtractPersonName(string text, out string name, out int offset)
    {
        name = string.Empty;
        offset = -1;
        var value = EntityRecognitionPolicy.Normalize(text);
        // The earliest role marker after position 0 ends the name. For a two-character marker at
        // index 2 that contains a one-character marker at 3, Min gives 2, and the name is read
        // from the first two characters.
        var roleIndex = new[] { "担任", "作为", "负责", "任" }
            .Select(marker => value.IndexOf(marker, StringComparison.Ordinal))
            .Where(index => index > 0)
            .DefaultIfEmpty(-1)
            .Min();
        if (roleIndex > 0 && TryReadName(value[..roleIndex], 0, out name, out offset))
        {
            return true;
        }

        // If no marker is found or the bounded read fails, positions are tried left to right; the
        // first surname character that starts a plausible name wins, and its index becomes the
        // offset.
        for (var index = 0; index < value.Length; index++)
        {
            if (TryReadName(value[index..], index, out name, out offset))
            {
                return true;
            }
        }

        return false;
    }

    private static bool TryReadName(string value, int sourceOffset, out string name, out int offset)
    {
        name = string.Empty;
        offset = -1;
        if (value.Length < 2 || !Surnames.Contains(value[0]))
        {
            return false;
        }

        // Three characters are tried before two, so the longer plausible name is preferred.
        for (var length = Math.Min(3, value.Length); length >= 2; length--)
        {
            var candidate = value[..length];
            if (IsPlausibleChineseName(candidate))
            {
                name = candidate;
                offset = sourceOffset;
                return true;
            }
        }

        return false;
    }

    private static bool IsPlausibleChineseName(string value)
    {
        var length = value.Length;
        // The name must be two to four characters long, all within U+3400 to U+9FFF (CJK Unified
        // Ideographs and Extension A), and must start with a listed surname.
        return length is >= 2 and <= 4
            && value.All(character => character is >= '\u3400' and <= '\u9fff')
            && Surnames.Contains(value[0]);
    }

    private static bool HasSpecificOrganizationEvidence(string value)
    {
        // Longer suffixes come first in the list, so a full form is matched ahead of its shorter
        // tail.
        var suffix = new[]
        {
            "有限责任公司", "股份有限公司", "集团有限公司", "有限公司", "居民委员会", "派出所", "设计院", "研究院", "监理公司"
        }.FirstOrDefault(item => value.EndsWith(item, StringComparison.Ordinal));
        // At least two characters must come before the suffix, so a four-character suffix needs a
        // length of 6 or more; the text also must not start with either listed character.
        return suffix is not null
            && value.Length > suffix.Length + 1
            && !value.StartsWith("本", StringComparison.Ordinal)
            && !value.StartsWith("我", StringComparison.Ordinal);
    }

    private static bool HasSpecificLocationEvidence(string value)
    {
        var suffix = new[]
        {
            "工业园", "人民医院", "医院", "学校", "体育中心", "小区", "社区", "公园", "广场", "大厦", "路"
        }.FirstOrDefault(item => value.EndsWith(item, StringComparison.Ordinal));
        // Here one character before the suffix is enough.
        return suffix is not null && value.Length > suffix.Length;
    }
}
