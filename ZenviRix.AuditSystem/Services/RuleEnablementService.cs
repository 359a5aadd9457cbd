/*
 * Keeps a lock-guarded in-memory table of on/off overrides for three identity rules, loaded from
 * and saved to a JSON file in the settings directory. Initialize clears the table and then reads
 * the file. If the file is absent, or if reading or validation fails, the table stays empty, a
 * warning is logged and the file is left in place, so rule-profile values apply. IsEnabled and
 * GetCurrentEntries prefer a stored override and otherwise fall back to the profile. SetEnabled
 * only changes memory; SaveCurrent or Export persist it, and Import swaps in a validated set from
 * another file.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// 规则独立开关存储与状态解析服务。
/// </summary>
public static class RuleEnablementService
{
    private const string ConfigurationFileName = "RuleEnablement.json";

    private static readonly string[] ManagedRuleIds =
    [
        "IDENTITY_COMPANY",
        "IDENTITY_ROLE",
        "IDENTITY_CONTACT"
    ];

    private static readonly object SyncRoot = new();
    /// <summary>
    /// Keys are compared ordinally. Entries arrive only through SetEnabled or ValidateEntries, so
    /// every key is one of ManagedRuleIds.
    /// </summary>
    private static readonly Dictionary<string, RuleEnablementEntry> Entries = new(StringComparer.Ordinal);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// 规则开关配置文件完整路径。
    /// </summary>
    public static string CurrentConfigurationPath =>
        Path.Combine(LocalDataPathService.SettingsDirectoryPath, ConfigurationFileName);

    /// <summary>
    /// 当前支持独立开关的规则编号。
    /// </summary>
    public static IReadOnlyList<string> SupportedRuleIds => ManagedRuleIds;

    /// <summary>
    /// 初始化全局开关状态。读取失败时保留原文件并沿用规则方案中的状态。
    /// </summary>
    public static RuleEnablementLoadResult Initialize()
    {
        lock (SyncRoot)
        {
            // Clearing first means an absent or unreadable file leaves no overrides from an
            // earlier load.
            Entries.Clear();
        }

        if (!File.Exists(CurrentConfigurationPath))
        {
            return new RuleEnablementLoadResult();
        }

        const string warning = "规则开关配置无法读取，已保留原文件并使用规则方案中的状态。";
        try
        {
            var document = ReadDocument(CurrentConfigurationPath);
            ReplaceEntries(document.Rules);
            return new RuleEnablementLoadResult();
        }
        catch (Exception ex)
        {
            AppLogService.WriteWarning(warning, ex);
            return new RuleEnablementLoadResult { WarningMessage = warning };
        }
    }

    /// <summary>
    /// 解析规则实际状态：独立开关优先，未管理规则沿用规则方案。
    /// </summary>
    public static bool IsEnabled(string ruleId, bool profileEnabled)
    {
        lock (SyncRoot)
        {
            // Unmanaged rule ids can never be keys here, so for them this always returns
            // profileEnabled.
            return Entries.TryGetValue(ruleId, out var entry)
                ? entry.Enabled
                : profileEnabled;
        }
    }

    public static bool IsManagedRule(string ruleId) =>
        ManagedRuleIds.Contains(ruleId, StringComparer.Ordinal);

    /// <summary>
    /// 获取当前三规则的生效状态。
    /// </summary>
    public static IReadOnlyList<RuleEnablementEntry> GetCurrentEntries(AuditRuleSet rules)
    {
        ArgumentNullException.ThrowIfNull(rules);

        // One timestamp is taken for the whole call, so every fallback entry built below carries
        // the same ModifiedAt.
        var modifiedAt = DateTimeOffset.Now;
        lock (SyncRoot)
        {
            return ManagedRuleIds
                .Select(ruleId =>
                {
                    var profileEnabled = GetProfileEnabled(ruleId, rules);
                    // Stored entries are cloned so callers cannot mutate the shared table through
                    // the returned list.
                    return Entries.TryGetValue(ruleId, out var entry)
                        ? Clone(entry)
                        : new RuleEnablementEntry
                        {
                            RuleId = ruleId,
                            Enabled = profileEnabled,
                            ModifiedAt = modifiedAt
                        };
                })
                .ToArray();
        }
    }

    /// <summary>
    /// 设置单条规则开关。
    /// </summary>
    public static void SetEnabled(string ruleId, bool enabled)
    {
        EnsureSupported(ruleId);
        lock (SyncRoot)
        {
            // This replaces any earlier entry and stamps the current time, which satisfies the
            // non-default ModifiedAt check on a later reload.
            Entries[ruleId] = new RuleEnablementEntry
            {
                RuleId = ruleId,
                Enabled = enabled,
                ModifiedAt = DateTimeOffset.Now
            };
        }
    }

    public static void SaveCurrent(AuditRuleSet rules)
    {
        ArgumentNullException.ThrowIfNull(rules);
        // Every managed rule is written, including those without an override. After the next
        // Initialize, profile-derived values therefore come back as explicit overrides.
        WriteDocument(CurrentConfigurationPath, BuildCurrentDocument(rules));
    }

    public static void Export(string filePath, AuditRuleSet rules)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(rules);
        WriteDocument(filePath, BuildCurrentDocument(rules));
    }

    public static void Import(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        var document = ReadDocument(filePath);
        ReplaceEntries(document.Rules);
    }

    private static RuleEnablementDocument BuildCurrentDocument(AuditRuleSet rules) =>
        new()
        {
            SchemaVersion = "1.0",
            SavedAt = DateTimeOffset.Now,
            Rules = GetCurrentEntries(rules).ToList()
        };

    private static RuleEnablementDocument ReadDocument(string filePath)
    {
        var document = JsonSerializer.Deserialize<RuleEnablementDocument>(
            File.ReadAllText(filePath, Encoding.UTF8),
            JsonOptions);
        // JSON that is the literal null, or that lacks a rules array, ends up here.
        if (document is null || document.Rules is null)
        {
            throw new InvalidDataException("规则开关配置没有有效内容。");
        }

        ValidateEntries(document.Rules);
        return document;
    }

    private static void ReplaceEntries(IEnumerable<RuleEnablementEntry> entries)
    {
        // Validation runs on copies, and the table is swapped only if it passes. A rejected set
        // therefore leaves the current entries unchanged, and later edits to the caller's objects
        // never reach the table.
        var snapshot = entries.Select(Clone).ToArray();
        ValidateEntries(snapshot);
        lock (SyncRoot)
        {
            Entries.Clear();
            foreach (var entry in snapshot)
            {
                Entries.Add(entry.RuleId, entry);
            }
        }
    }

    private static void ValidateEntries(IEnumerable<RuleEnablementEntry> entries)
    {
        var snapshot = entries.ToArray();
        // An empty list is rejected. A partial list, for example one holding only IDENTITY_ROLE,
        // is accepted, and the other two rules then fall back to the profile.
        if (snapshot.Length == 0)
        {
            throw new InvalidDataException("规则开关配置不能为空。");
        }

        foreach (var entry in snapshot)
        {
            if (string.IsNullOrWhiteSpace(entry.RuleId) || !IsManagedRule(entry.RuleId))
            {
                throw new InvalidDataException($"不支持的规则编号：{entry.RuleId}");
            }

            // A missing ModifiedAt deserializes to the default value, so an entry without a time
            // is refused.
            if (entry.ModifiedAt == default)
            {
                throw new InvalidDataException($"规则 {entry.RuleId} 缺少修改时间。");
            }
        }

        // For example, two IDENTITY_ROLE entries produce a group of count 2, and the exception
        // names IDENTITY_ROLE.
        var duplicate = snapshot
            .GroupBy(item => item.RuleId, StringComparer.Ordinal)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null)
        {
            throw new InvalidDataException($"规则开关配置存在重复 RuleId：{duplicate.Key}");
        }
    }

    private static void WriteDocument(string filePath, RuleEnablementDocument document)
    {
        var fullPath = Path.GetFullPath(filePath);
        var directory = Path.GetDirectoryName(fullPath);
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new InvalidDataException("规则开关配置路径无效。");
        }

        Directory.CreateDirectory(directory);
        // The file is written to a sibling .tmp file and then moved over the target, so the target
        // holds either its old content or the complete new JSON. A failed write can leave the .tmp
        // file behind.
        var tempPath = fullPath + ".tmp";
        var json = JsonSerializer.Serialize(document, JsonOptions);
        File.WriteAllText(tempPath, json, new UTF8Encoding(false));
        File.Move(tempPath, fullPath, overwrite: true);
    }

    /// <summary>
    /// A rule counts as enabled if its own flag or the shared image OCR flag is set. For example,
    /// EnableV2RoleIdentityIssue false with EnableV2ImageOcrIdentityIssue true yields true for
    /// IDENTITY_ROLE.
    /// </summary>
    private static bool GetProfileEnabled(string ruleId, AuditRuleSet rules) => ruleId switch
    {
        "IDENTITY_COMPANY" => rules.Entity.EnableV2CompanyIdentityIssue
            || rules.Entity.EnableV2ImageOcrIdentityIssue,
        "IDENTITY_ROLE" => rules.Entity.EnableV2RoleIdentityIssue
            || rules.Entity.EnableV2ImageOcrIdentityIssue,
        "IDENTITY_CONTACT" => rules.Entity.EnableV2ContactIdentityIssue
            || rules.Entity.EnableV2ImageOcrIdentityIssue,
        _ => false
    };

    private static RuleEnablementEntry Clone(RuleEnablementEntry source) =>
        new()
        {
            RuleId = source.RuleId,
            Enabled = source.Enabled,
            ModifiedAt = source.ModifiedAt
        };

    /// <summary>
    /// Caller misuse raises InvalidOperationException, whereas bad file content raises
    /// InvalidDataException.
    /// </summary>
    private static void EnsureSupported(string ruleId)
    {
        if (!IsManagedRule(ruleId))
        {
            throw new InvalidOperationException($"规则 {ruleId} 不支持独立开关管理。");
        }
    }
}
