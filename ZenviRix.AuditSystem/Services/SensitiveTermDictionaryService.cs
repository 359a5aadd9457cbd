/*
 * Builds, loads, saves, imports and exports the sensitive-term dictionary. Every route passes
 * terms through NormalizeTerm and drops blanks and case-insensitive duplicates. BuildFromSettings
 * starts from the JSON file at DefaultDictionaryPath and appends the per-category terms held in
 * EntityRuleSettings. Load and Save catch I/O, access and JSON errors, log a warning, and return
 * an empty dictionary or false instead of throwing. Save writes to a temporary file, re-parses it,
 * and only then moves it over the target.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// 本地实体词典服务。集中负责运行时词典、规则方案词条的合并与规范化，
/// 以及安全保存和导入导出。
/// </summary>
public sealed class SensitiveTermDictionaryService(TextNormalizationService? normalizer = null)
{
    private readonly TextNormalizationService _normalizer = normalizer ?? new TextNormalizationService();

    public static string DictionaryDirectoryPath =>
        Path.Combine(EntityRecognitionRuntimePathService.RootDirectoryPath, "Dictionaries");

    public static string DefaultDictionaryPath =>
        Path.Combine(DictionaryDirectoryPath, "entity-dictionary.json");

    public SensitiveTermDictionary BuildFromSettings(EntityRuleSettings settings, string? legacySensitiveTerms = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // A missing or unreadable file yields an empty dictionary, so the result then holds only
        // the settings terms.
        var dictionary = Load(DefaultDictionaryPath);
        // This flag is set even when the file was absent and nothing was loaded.
        dictionary.IsRuntimeDictionaryLoaded = true;

        Add(dictionary.EnterpriseTerms, settings.BidderName);
        Add(dictionary.EnterpriseTerms, settings.CompanyTermsText);
        Add(dictionary.EnterpriseTerms, settings.CompanyShortNamesText);
        Add(dictionary.PersonTerms, settings.PersonTermsText);
        Add(dictionary.ProjectTerms, settings.ProjectTermsText);
        Add(dictionary.HonorTerms, settings.HonorTermsText);
        Add(dictionary.CertificateTerms, settings.CertificateTermsText);
        Add(dictionary.CustomTerms, settings.CustomTermsText);
        Add(dictionary.CustomTerms, legacySensitiveTerms);
        Add(dictionary.WhiteList, settings.WhiteListText);
        // Add only appends, so this pass is what removes duplicates between the file terms and the
        // settings terms.
        Normalize(dictionary);
        return dictionary;
    }

    public SensitiveTermDictionary Load(string? filePath)
    {
        // A blank path or a missing file returns an empty dictionary without logging.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return new SensitiveTermDictionary();
        try
        {
            // A JSON document that is the literal null deserializes to null, and that case is
            // replaced by an empty dictionary.
            var dictionary = JsonSerializer.Deserialize<SensitiveTermDictionary>(File.ReadAllText(filePath, Encoding.UTF8), JsonOptions())
                             ?? new SensitiveTermDictionary();
            Normalize(dictionary);
            return dictionary;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            AppLogService.WriteWarning("本地实体词典读取失败，已保留原文件并使用规则方案词典。", ex);
            return new SensitiveTermDictionary();
        }
    }

    public bool Save(SensitiveTermDictionary dictionary, string? filePath = null)
    {
        ArgumentNullException.ThrowIfNull(dictionary);
        var target = string.IsNullOrWhiteSpace(filePath) ? DefaultDictionaryPath : filePath;
        // GetDirectoryName returns null for a root path, in which case the temporary file goes to
        // the system temp directory.
        var directory = Path.GetDirectoryName(target) ?? Path.GetTempPath();
        // A GUID in the name keeps concurrent saves from sharing a temporary file.
        var temp = Path.Combine(directory, Path.GetFileNameWithoutExtension(target) + ".__tmp_" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            Normalize(dictionary);
            if (!string.IsNullOrWhiteSpace(Path.GetDirectoryName(target))) Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllText(temp, JsonSerializer.Serialize(dictionary, JsonOptions()), new UTF8Encoding(false));
            // Re-reading and parsing the written file raises JsonException if it is not valid
            // JSON, so the target is never replaced by a broken file.
            using (JsonDocument.Parse(File.ReadAllText(temp, Encoding.UTF8))) { }
            // Overwrite is true, so an existing dictionary file is replaced in a single move.
            File.Move(temp, target, true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            AppLogService.WriteWarning("本地实体词典保存失败，原词典未被覆盖。", ex);
            // The temporary file is removed on failure, and errors during that removal are
            // ignored.
            TryDelete(temp);
            return false;
        }
    }

    public SensitiveTermDictionary Import(
        string filePath,
        EntityCategory defaultCategory = EntityCategory.CustomSensitiveTerm)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        // JSON files go through Load, so defaultCategory is ignored and read errors are logged
        // rather than thrown. Any other extension is read as delimited plain text, where read
        // errors propagate.
        if (Path.GetExtension(filePath).Equals(".json", StringComparison.OrdinalIgnoreCase))
        {
            return Load(filePath);
        }

        var dictionary = new SensitiveTermDictionary();
        var text = File.ReadAllText(filePath, Encoding.UTF8);
        var target = GetList(dictionary, defaultCategory);
        Add(target, text);
        Normalize(dictionary);
        return dictionary;
    }

    public bool Export(SensitiveTermDictionary dictionary, string filePath) => Save(dictionary, filePath);

    /// <summary>
    /// Splits on ASCII and full-width commas and semicolons, line breaks and '|'. Example:
    /// "Acme，Beta; acme" gives Acme and Beta, because Distinct keeps the first case-insensitive
    /// match after normalization.
    /// </summary>
    public IReadOnlyList<string> ParseTerms(string? text) =>
        (text ?? string.Empty)
        .Split([',', '，', ';', '；', '\r', '\n', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(NormalizeTerm).Where(value => value.Length > 0)
        .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    public string NormalizeTerm(string value) => _normalizer.NormalizeWithMapping(value.Trim()).NormalizedText;

    private void Normalize(SensitiveTermDictionary dictionary)
    {
        NormalizeList(dictionary.EnterpriseTerms); NormalizeList(dictionary.PersonTerms);
        NormalizeList(dictionary.ProjectTerms); NormalizeList(dictionary.HonorTerms);
        NormalizeList(dictionary.CertificateTerms); NormalizeList(dictionary.CustomTerms);
        NormalizeList(dictionary.WhiteList);
    }

    /// <summary>
    /// The list is cleared and refilled in place, so the dictionary keeps the same list instance.
    /// </summary>
    private void NormalizeList(List<string> values)
    {
        var normalized = values.Select(NormalizeTerm).Where(value => value.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        values.Clear();
        values.AddRange(normalized);
    }

    private void Add(List<string> target, string? text) => target.AddRange(ParseTerms(text));

    /// <summary>
    /// OtherIdentityMarker maps to ProjectTerms, and every category not listed falls back to
    /// CustomTerms.
    /// </summary>
    private static List<string> GetList(SensitiveTermDictionary dictionary, EntityCategory category) => category switch
    {
        EntityCategory.Organization or EntityCategory.CompanyFullName or EntityCategory.CompanyShortName => dictionary.EnterpriseTerms,
        EntityCategory.PersonName => dictionary.PersonTerms,
        EntityCategory.HonorAward or EntityCategory.EnterprisePerformance => dictionary.HonorTerms,
        EntityCategory.CertificateNumber or EntityCategory.Patent => dictionary.CertificateTerms,
        EntityCategory.OtherIdentityMarker => dictionary.ProjectTerms,
        _ => dictionary.CustomTerms
    };

    /// <summary>
    /// Property names match case-insensitively when reading, and output is indented.
    /// </summary>
    private static JsonSerializerOptions JsonOptions() => new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private static void TryDelete(string? filePath) { try { if (File.Exists(filePath)) File.Delete(filePath); } catch { } }
}
