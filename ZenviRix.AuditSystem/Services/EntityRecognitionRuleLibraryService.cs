/*
 * Loads the entity-context rule library from its JSON configuration file and normalizes it for
 * use. Load reads the file at the configured path and deserializes it with case-insensitive
 * property names. It rejects a null result, then runs Normalize so that every term list is
 * trimmed, free of blanks and duplicates, and sorted longest first before anything reads it.
 * CreatePostProcessingPolicy hands these lists to a recognition policy, merging the four suffix
 * lists into one sequence. IsGeneric answers exact-match lookups against the generic-term lists,
 * chosen by entity category.
 */
using System.IO;
using System.Text.Json;
using ZenviRix.AuditSystem.Models;
using ZenviRix.EntityRecognition.Core;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// 加载本地实体语境识别规则库。
/// </summary>
public sealed class EntityRecognitionRuleLibraryService
{
    /// <summary>
    /// 从当前用户可访问的本地路径加载规则库。
    /// </summary>
    public EntityRecognitionRuntimeRules Load()
    {
        // Errors from a missing or unreadable configuration file are not caught here and reach the
        // caller unchanged.
        string json = File.ReadAllText(EntityRecognitionRuntimePathService.ConfigurationFilePath);
        // Keys missing from the JSON keep their empty-list initializers; a key set explicitly to
        // null leaves that property null until Normalize swaps it for an empty list.
        EntityRecognitionRuntimeRules? rules = JsonSerializer.Deserialize<EntityRecognitionRuntimeRules>(
            json,
            new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

        // Deserialize returns null when the file holds the JSON literal null, so that case gets
        // its own error instead of an empty rule set.
        if (rules is null)
        {
            throw new InvalidDataException("Entity-recognition context rules are empty.");
        }

        // Normalization has to happen before the rules are returned, because IsGeneric and the
        // policy rely on trimmed, deduplicated lists.
        rules.Normalize();
        return rules;
    }
}

/// <summary>
/// 本地实体上下文识别规则。
/// </summary>
public sealed class EntityRecognitionRuntimeRules
{
    /// <summary>
    /// 所有待审计文本通道使用的确定性识别策略。
    /// </summary>
    public EntityRecognitionPolicy CreatePostProcessingPolicy()
    {
        // The suffix lists are concatenated in a fixed order: administrative division, then
        // organization, location and facility. Each list was sorted longest first on its own, so
        // the merged sequence is not length-ordered as a whole. Concat is lazy, so the sequence
        // reads whichever list instances the properties hold when it is enumerated.
        return new EntityRecognitionPolicy(
            KnownAdministrativeDivisions,
            KnownProperLocationTerms,
            GenericPersonTerms,
            GenericOrganizationTerms,
            GenericLocationTerms,
            CommonEngineeringNouns,
            AdministrativeDivisionSuffixes
                .Concat(OrganizationSuffixes)
                .Concat(LocationSuffixes)
                .Concat(FacilitySuffixes));
    }

    /// <summary>
    /// 行政区划后缀。
    /// </summary>
    public List<string> AdministrativeDivisionSuffixes { get; set; } = [];

    /// <summary>
    /// 机构后缀。
    /// </summary>
    public List<string> OrganizationSuffixes { get; set; } = [];

    /// <summary>
    /// 地点后缀。
    /// </summary>
    public List<string> LocationSuffixes { get; set; } = [];

    /// <summary>
    /// 建筑等设施后缀。
    /// </summary>
    public List<string> FacilitySuffixes { get; set; } = [];

    /// <summary>
    /// 泛指人员词。
    /// </summary>
    public List<string> GenericPersonTerms { get; set; } = [];

    /// <summary>
    /// 泛指机构词。
    /// </summary>
    public List<string> GenericOrganizationTerms { get; set; } = [];

    /// <summary>
    /// 泛指地点词。
    /// </summary>
    public List<string> GenericLocationTerms { get; set; } = [];

    /// <summary>
    /// 已知行政区划词。
    /// </summary>
    public List<string> KnownAdministrativeDivisions { get; set; } = [];

    /// <summary>
    /// 已知的具体地点词或设施词。
    /// </summary>
    public List<string> KnownProperLocationTerms { get; set; } = [];

    /// <summary>
    /// 工程文件中常见但不是可审计主体的名词。
    /// </summary>
    public List<string> CommonEngineeringNouns { get; set; } = [];

    /// <summary>
    /// 判断指定实体是否属于泛指对象。
    /// </summary>
    public bool IsGeneric(EntityCategory category, string text)
    {
        // Only the candidate is trimmed; the stored terms were already trimmed by Normalize, so "
        // 某人 " matches a stored "某人". The comparison is ordinal and therefore case-sensitive.
        string trimmed = text.Trim();
        // Company full and short names share the generic organization list. Location and facility
        // share the generic location list with administrative divisions. Any other category is
        // never treated as generic.
        return category switch
        {
            EntityCategory.PersonName => GenericPersonTerms.Contains(trimmed, StringComparer.Ordinal),
            EntityCategory.Organization
                or EntityCategory.CompanyFullName
                or EntityCategory.CompanyShortName => GenericOrganizationTerms.Contains(trimmed, StringComparer.Ordinal),
            EntityCategory.AdministrativeDivision
                or EntityCategory.Location
                or EntityCategory.Facility => GenericLocationTerms.Contains(trimmed, StringComparer.Ordinal),
            _ => false
        };
    }

    /// <summary>
    /// Each property is replaced with a new list rather than edited in place.
    /// </summary>
    internal void Normalize()
    {
        AdministrativeDivisionSuffixes = NormalizeTerms(AdministrativeDivisionSuffixes);
        OrganizationSuffixes = NormalizeTerms(OrganizationSuffixes);
        LocationSuffixes = NormalizeTerms(LocationSuffixes);
        FacilitySuffixes = NormalizeTerms(FacilitySuffixes);
        GenericPersonTerms = NormalizeTerms(GenericPersonTerms);
        GenericOrganizationTerms = NormalizeTerms(GenericOrganizationTerms);
        GenericLocationTerms = NormalizeTerms(GenericLocationTerms);
        KnownAdministrativeDivisions = NormalizeTerms(KnownAdministrativeDivisions);
        KnownProperLocationTerms = NormalizeTerms(KnownProperLocationTerms);
        CommonEngineeringNouns = NormalizeTerms(CommonEngineeringNouns);
    }

    private static List<string> NormalizeTerms(IEnumerable<string>? values)
    {
        // A null list becomes empty. Blank entries are dropped, then entries are trimmed before
        // ordinal deduplication, so "省" and " 省 " collapse into one. OrderByDescending is stable,
        // so terms of equal length keep their first-seen order. For example, ["省", " 自治区 ", "",
        // "省"] becomes ["自治区", "省"].
        return (values ?? Array.Empty<string>())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.Ordinal)
            .OrderByDescending(value => value.Length)
            .ToList();
    }
}
