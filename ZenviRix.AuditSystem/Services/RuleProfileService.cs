/*
 * Stores rule profiles as JSON files named by profile ID in a local data folder, and keeps a
 * separate state file that records the last profile used. Each read goes through ReadDocument: it
 * runs the migration step, deserializes, normalizes the rules and validates the document. Load,
 * Import and GetCatalog all build on that path. Save and Export stamp the current versions,
 * validate, and write through a temp file that is then moved over the target. GetCatalog and
 * LoadLastProfileId turn read failures into warning text instead of throwing, and leave the
 * failing files untouched.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// The persisted profile shape; the initializers give the defaults for a new profile and for any
/// property missing from the JSON being read.
/// </summary>
public sealed class RuleProfileDocument
{
    /// <summary>
    /// Unrecognized top-level JSON properties are captured here and written back out on the next
    /// serialization, so saving does not drop them.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownFields { get; set; }

    public string SchemaVersion { get; set; } = RuleProfileMigrationService.CurrentSchemaVersion;
    public string ApplicationVersion { get; set; } = RuleProfileMigrationService.CurrentApplicationVersion;
    /// <summary>
    /// When a file has no ProfileId, this fresh random GUID stays in place, and Load then rejects
    /// the file because the ID no longer matches its name.
    /// </summary>
    public Guid ProfileId { get; set; } = Guid.NewGuid();
    public string ProfileName { get; set; } = "默认规则方案";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;
    public AuditRuleSet Rules { get; set; } = new();
}

/// <summary>
/// A lightweight entry for lists; ToString returns the name so list controls show it directly.
/// </summary>
public sealed class RuleProfileSummary
{
    public Guid ProfileId { get; init; }
    public string ProfileName { get; init; } = string.Empty;
    public DateTimeOffset UpdatedAt { get; init; }
    public string FilePath { get; init; } = string.Empty;
    public override string ToString() => ProfileName;
}

public sealed class RuleProfileCatalogResult
{
    public IReadOnlyList<RuleProfileSummary> Profiles { get; init; } = Array.Empty<RuleProfileSummary>();
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}

public sealed class LastRuleProfileResult
{
    /// <summary>
    /// Null means there is no usable record, either because the state file is missing or because it
    /// holds an empty GUID.
    /// </summary>
    public Guid? ProfileId { get; init; }
    public string WarningMessage { get; init; } = string.Empty;
}

internal sealed class RuleProfileStateDocument
{
    public Guid LastProfileId { get; set; }
}

public static class RuleProfileService
{
    public static string ApplicationDataDirectoryPath => LocalDataPathService.RootDirectoryPath;
    public static string ProfileDirectoryPath => LocalDataPathService.RuleProfileDirectoryPath;
    /// <summary>
    /// The state file sits in the data root rather than the profile folder, so GetCatalog's
    /// "*.json" scan never picks it up as a profile.
    /// </summary>
    public static string StateFilePath => Path.Combine(ApplicationDataDirectoryPath, "rule-profile-state.json");

    /// <summary>
    /// PropertyNameCaseInsensitive, trailing commas and skipped comments make hand-edited files
    /// readable. Populate fills existing instances, such as the default Rules object, in place
    /// instead of replacing them.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate
    };

    private const string SchemaVersion = RuleProfileMigrationService.CurrentSchemaVersion;

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each ID maps to exactly one file
    /// name.
    /// </summary>
    public static string GetProfileFilePath(Guid profileId) => Path.Combine(ProfileDirectoryPath, $"{profileId:N}.json");

    public static RuleProfileCatalogResult GetCatalog()
    {
        // A missing folder is not an error: the result is an empty catalog with no warnings.
        if (!Directory.Exists(ProfileDirectoryPath))
        {
            return new RuleProfileCatalogResult();
        }

        var profiles = new List<RuleProfileSummary>();
        var warnings = new List<string>();
        foreach (var filePath in Directory.EnumerateFiles(ProfileDirectoryPath, "*.json", SearchOption.TopDirectoryOnly))
        {
            try
            {
                // Every file passes through the full ReadDocument path, including the migration
                // call. A file that fails any step becomes a warning and does not abort the scan.
                var document = ReadDocument(filePath);
                profiles.Add(ToSummary(document, filePath));
            }
            catch (Exception ex)
            {
                warnings.Add($"规则方案“{Path.GetFileName(filePath)}”无法读取，文件已原样保留：{ex.Message}");
            }
        }

        // Most recently updated profiles come first, and profiles with equal timestamps are
        // ordered by name.
        return new RuleProfileCatalogResult
        {
            Profiles = profiles
                .OrderByDescending(profile => profile.UpdatedAt)
                .ThenBy(profile => profile.ProfileName)
                .ToArray(),
            Warnings = warnings
        };
    }

    public static RuleProfileDocument ReadDocument(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("规则方案路径不能为空。", nameof(filePath));
        }

        // Migration is called before the text is read, so deserialization sees the file as it
        // stands after that call.
        RuleProfileMigrationService.MigrateFileIfRequired(filePath);
        var json = File.ReadAllText(filePath, Encoding.UTF8);
        var document = JsonSerializer.Deserialize<RuleProfileDocument>(json, JsonOptions);
        if (document is null)
        {
            throw new InvalidDataException("JSON中没有规则方案内容。");
        }

        // Normalization runs before validation, so the checks see trimmed and cleaned values.
        RuleSettingsNormalizer.Normalize(document.Rules);
        ValidateDocument(document);
        return document;
    }

    public static RuleProfileDocument Load(Guid profileId)
    {
        var filePath = GetProfileFilePath(profileId);
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("规则方案文件不存在。", filePath);
        }

        var document = ReadDocument(filePath);
        // Guards against a file renamed or copied under another ID's name, which would otherwise
        // load under the wrong identity.
        if (document.ProfileId != profileId)
        {
            throw new InvalidDataException("规则方案标识与文件名不一致。");
        }

        return document;
    }

    public static RuleProfileSummary Save(RuleProfileDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // The version stamps are overwritten on every save, whatever the loaded file said.
        // UpdatedAt is not touched here, so callers that want a fresh timestamp must set it first.
        document.SchemaVersion = SchemaVersion;
        document.ApplicationVersion = RuleProfileMigrationService.CurrentApplicationVersion;
        // Rules validation runs first and throws with its own message; ValidateDocument then
        // checks the envelope fields.
        var validation = AuditRuleValidationService.ValidateForPersistence(document.Rules);
        if (!validation.IsValid)
        {
            throw new InvalidDataException(validation.Message);
        }

        ValidateDocument(document);
        // The target path comes from the ID alone, so saving a document with an existing ID
        // replaces that profile's file.
        var targetPath = GetProfileFilePath(document.ProfileId);
        WriteDocumentAtomically(document, targetPath);
        return ToSummary(document, targetPath);
    }

    /// <summary>
    /// Reads an external file and stores it as a profile. If its ID already exists locally, it gets
    /// a new ID, a suffixed name and a new creation time instead of overwriting.
    /// </summary>
    public static RuleProfileDocument Import(string sourceFilePath)
    {
        var document = ReadDocument(sourceFilePath);
        if (File.Exists(GetProfileFilePath(document.ProfileId)))
        {
            document.ProfileId = Guid.NewGuid();
            document.ProfileName = $"{document.ProfileName}（导入）";
            document.CreatedAt = DateTimeOffset.Now;
        }

        // Import always refreshes UpdatedAt, so the imported profile sorts first in GetCatalog.
        document.UpdatedAt = DateTimeOffset.Now;
        Save(document);
        return document;
    }

    /// <summary>
    /// Same stamping and validation as Save, but the destination is any path the caller gives, and
    /// no summary is returned.
    /// </summary>
    public static void Export(RuleProfileDocument document, string destinationFilePath)
    {
        ArgumentNullException.ThrowIfNull(document);
        document.SchemaVersion = SchemaVersion;
        document.ApplicationVersion = RuleProfileMigrationService.CurrentApplicationVersion;
        var validation = AuditRuleValidationService.ValidateForPersistence(document.Rules);
        if (!validation.IsValid)
        {
            throw new InvalidDataException(validation.Message);
        }

        ValidateDocument(document);
        WriteDocumentAtomically(document, destinationFilePath);
    }

    public static void Delete(Guid profileId)
    {
        var filePath = GetProfileFilePath(profileId);
        // Deleting a profile that has no file is a silent no-op.
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
        }
    }

    public static LastRuleProfileResult LoadLastProfileId()
    {
        if (!File.Exists(StateFilePath))
        {
            return new LastRuleProfileResult();
        }

        try
        {
            var json = File.ReadAllText(StateFilePath, Encoding.UTF8);
            var document = JsonSerializer.Deserialize<RuleProfileStateDocument>(json, JsonOptions);
            // A null deserialization result also ends up as a null ProfileId, because null does
            // not equal Guid.Empty and the fallback expression is null too.
            return new LastRuleProfileResult
            {
                ProfileId = document?.LastProfileId == Guid.Empty ? null : document?.LastProfileId
            };
        }
        catch (Exception ex)
        {
            // Any read or parse failure becomes warning text, and the corrupt state file is left
            // as it is.
            return new LastRuleProfileResult
            {
                WarningMessage = $"上次使用的规则方案记录无法读取，文件已原样保留：{ex.Message}"
            };
        }
    }

    public static void SaveLastProfileId(Guid profileId)
    {
        // Creates the data root up front; WriteJsonAtomically also creates the parent folder of
        // the state file.
        Directory.CreateDirectory(ApplicationDataDirectoryPath);
        WriteJsonAtomically(new RuleProfileStateDocument { LastProfileId = profileId }, StateFilePath);
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure throws: ID, then name, then Rules, then
    /// SchemaVersion.
    /// </summary>
    private static void ValidateDocument(RuleProfileDocument document)
    {
        if (document.ProfileId == Guid.Empty)
        {
            throw new InvalidDataException("ProfileId不能为空。");
        }

        if (string.IsNullOrWhiteSpace(document.ProfileName))
        {
            throw new InvalidDataException("ProfileName不能为空。");
        }

        if (document.Rules is null)
        {
            throw new InvalidDataException("规则方案没有Rules内容。");
        }

        if (string.IsNullOrWhiteSpace(document.SchemaVersion))
        {
            throw new InvalidDataException("SchemaVersion不能为空。");
        }
    }

    /// <summary>
    /// The name is trimmed for display only; the document itself is not changed.
    /// </summary>
    private static RuleProfileSummary ToSummary(RuleProfileDocument document, string filePath)
    {
        return new RuleProfileSummary
        {
            ProfileId = document.ProfileId,
            ProfileName = document.ProfileName.Trim(),
            UpdatedAt = document.UpdatedAt,
            FilePath = filePath
        };
    }

    private static void WriteDocumentAtomically(RuleProfileDocument document, string filePath)
    {
        WriteJsonAtomically(document, filePath);
    }

    /// <summary>
    /// Serializes to "&lt;target&gt;.tmp" and then moves it over the target with overwrite enabled.
    /// A failed write leaves the old target file in place. A path with no directory part, such as a
    /// bare file name, is rejected.
    /// </summary>
    private static void WriteJsonAtomically<T>(T value, string filePath)
    {
        var directory = Path.GetDirectoryName(filePath);
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new InvalidOperationException("目标文件夹无效。");
        }

        Directory.CreateDirectory(directory);
        var json = JsonSerializer.Serialize(value, JsonOptions);
        var tempPath = filePath + ".tmp";
        File.WriteAllText(tempPath, json, new UTF8Encoding(false));
        File.Move(tempPath, filePath, true);
    }
}
