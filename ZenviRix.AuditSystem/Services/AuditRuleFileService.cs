/*
 * Stores the rule set as one indented JSON document in the local rule-profile directory and reads
 * it back. Saving first runs persistence validation, which normalizes the passed set in place, and
 * throws InvalidDataException on failure. Loading normalizes what it reads. It falls back to a new
 * default set when the file is missing, and adds a warning message only when an existing file
 * cannot be read.
 */
using ZenviRix.AuditSystem.Models;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;

namespace ZenviRix.AuditSystem.Services;

public static class AuditRuleFileService
{
    /// <summary>
    /// Populate fills nested objects that the model's initializers already created instead of
    /// replacing them, so members missing from a file keep those defaults. Case-insensitive names
    /// let differently cased keys still bind.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate
    };

    private const string CurrentRuleFileName = "CurrentRule.json";

    public static string RuleDirectoryPath => LocalDataPathService.RuleProfileDirectoryPath;

    public static string CurrentRuleFilePath =>
        Path.Combine(RuleDirectoryPath, CurrentRuleFileName);

    public static void SaveCurrent(AuditRuleSet rules)
    {
        ArgumentNullException.ThrowIfNull(rules);

        var validation = AuditRuleValidationService.ValidateForPersistence(rules);
        if (!validation.IsValid)
        {
            throw new InvalidDataException(validation.Message);
        }

        Directory.CreateDirectory(RuleDirectoryPath);

        var document = new AuditRuleFileDocument
        {
            RuleVersion = "2.0",
            SavedAt = DateTimeOffset.Now,
            Rules = rules
        };

        var json = JsonSerializer.Serialize(document, JsonOptions);
        // Writing to a sibling .tmp file and then moving it over the target means a write that
        // fails partway leaves the previous rule file unchanged.
        var tempPath = CurrentRuleFilePath + ".tmp";
        File.WriteAllText(tempPath, json, new System.Text.UTF8Encoding(false));
        File.Move(tempPath, CurrentRuleFilePath, overwrite: true);
    }

    public static AuditRuleLoadResult LoadCurrentOrDefault()
    {
        if (!File.Exists(CurrentRuleFilePath))
        {
            return new AuditRuleLoadResult { Rules = new AuditRuleSet() };
        }

        try
        {
            var json = File.ReadAllText(CurrentRuleFilePath, System.Text.Encoding.UTF8);
            var document = JsonSerializer.Deserialize<AuditRuleFileDocument>(json, JsonOptions);
            // A file holding only null, or a document without Rules, is sent to the catch below
            // like any other read error, so the caller gets default rules plus a warning.
            if (document?.Rules is null)
            {
                throw new InvalidDataException("规则文件没有有效内容。");
            }

            RuleSettingsNormalizer.Normalize(document.Rules);
            return new AuditRuleLoadResult { Rules = document.Rules };
        }
        catch (Exception exception)
        {
            AppLogService.WriteError("旧版当前规则文件无法读取，原文件已保留。", exception);
            return new AuditRuleLoadResult
            {
                Rules = new AuditRuleSet(),
                WarningMessage = "上次规则文件无法读取，已保留原文件并使用默认设置。"
            };
        }
    }
}
