using System.Text.Json.Serialization;
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// Local entity dictionary: one term list per kind of sensitive term, plus a white list. Stored as
/// Data/EntityRecognition/Dictionaries/entity-dictionary.json by SensitiveTermDictionaryService.
/// </summary>
public sealed class SensitiveTermDictionary
{
    public List<string> EnterpriseTerms { get; set; } = [];
    public List<string> PersonTerms { get; set; } = [];
    public List<string> ProjectTerms { get; set; } = [];
    public List<string> HonorTerms { get; set; } = [];
    public List<string> CertificateTerms { get; set; } = [];
    public List<string> CustomTerms { get; set; } = [];
    public List<string> WhiteList { get; set; } = [];

    /// <summary>
    /// Set by BuildFromSettings for the dictionary an audit runs with; never stored.
    /// </summary>
    [JsonIgnore]
    public bool IsRuntimeDictionaryLoaded { get; set; }

    /// <summary>
    /// Every black-list term with the category its list stands for; the white list is left out.
    /// </summary>
    public IEnumerable<(EntityCategory Category, string Term)> EnumerateBlacklist() =>
        EnterpriseTerms.Select(term => (EntityCategory.CompanyFullName, term))
            .Concat(PersonTerms.Select(term => (EntityCategory.PersonName, term)))
            .Concat(ProjectTerms.Select(term => (EntityCategory.OtherIdentityMarker, term)))
            .Concat(HonorTerms.Select(term => (EntityCategory.HonorAward, term)))
            .Concat(CertificateTerms.Select(term => (EntityCategory.CertificateNumber, term)))
            .Concat(CustomTerms.Select(term => (EntityCategory.CustomSensitiveTerm, term)));
}
