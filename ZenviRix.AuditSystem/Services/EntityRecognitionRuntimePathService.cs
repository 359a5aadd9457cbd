/*
 * Locates the read-only entity-recognition runtime files under the application base directory and
 * checks a runtime directory against its manifest. ValidateDirectory first reads
 * Version/runtime-manifest.json and indexes its entries by slash-normalized relative path. For
 * each of the three required files, it checks in turn that the file is listed, resolves inside the
 * root, exists on disk, matches the listed SHA-256 hash, and parses as a JSON object of the
 * expected shape. Every failure adds one descriptive string and skips the remaining checks for
 * that file, so a single pass reports all problems. The result is valid only when no failures were
 * collected; the exception type carries that result and uses its message.
 */
using System.IO;
using System.Security.Cryptography;
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// 解析实体语境识别运行时规则库的只读文件位置。
/// </summary>
public static class EntityRecognitionRuntimePathService
{
    /// <summary>
    /// All paths are rebuilt from AppContext.BaseDirectory on each access, so they follow the
    /// application's location rather than the working directory.
    /// </summary>
    public static string RootDirectoryPath => Path.Combine(AppContext.BaseDirectory, "Data", "EntityRecognition");

    public static string ModelFilePath => Path.Combine(RootDirectoryPath, "Model", "entity-model.json");

    public static string DictionaryFilePath => Path.Combine(RootDirectoryPath, "Dictionaries", "entity-dictionary.json");

    public static string ConfigurationFilePath => Path.Combine(RootDirectoryPath, "Configuration", "entity-recognition-rules.json");

    public static string ManifestFilePath => Path.Combine(RootDirectoryPath, "Version", "runtime-manifest.json");

    /// <summary>
    /// These keys use forward slashes with no leading slash, the same form NormalizeRelativePath
    /// produces, so dictionary lookups against manifest entries line up.
    /// </summary>
    private static readonly string[] RequiredRelativePaths =
    [
        "Model/entity-model.json",
        "Dictionaries/entity-dictionary.json",
        "Configuration/entity-recognition-rules.json"
    ];

    public static EntityRecognitionResourceValidationResult ValidateRuntimeResources()
    {
        return ValidateDirectory(RootDirectoryPath);
    }

    public static EntityRecognitionResourceValidationResult ValidateDirectory(string rootDirectoryPath)
    {
        // Making the root absolute lets ResolveContainedPath compare absolute paths by prefix.
        string root = Path.GetFullPath(rootDirectoryPath);
        string manifestPath = Path.Combine(root, "Version", "runtime-manifest.json");
        List<string> failures = [];
        // Without a manifest nothing else can be checked, so the result lists only the manifest
        // path.
        if (!File.Exists(manifestPath))
        {
            failures.Add(manifestPath);
            return CreateResult(root, failures);
        }

        EntityRecognitionRuntimeManifest? manifest;
        try
        {
            // If the manifest contains JSON null, manifest is null. The ?? below then yields no
            // entries, and every required file fails as unlisted.
            manifest = System.Text.Json.JsonSerializer.Deserialize<EntityRecognitionRuntimeManifest>(
                File.ReadAllText(manifestPath),
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // Only I/O, access and JSON errors are turned into a failure entry, tagged with the
            // exception type name; other exceptions propagate.
            failures.Add(manifestPath + " (invalid manifest: " + exception.GetType().Name + ")");
            return CreateResult(root, failures);
        }

        // Lookups ignore case, so a manifest entry "model/Entity-Model.json" still matches. If the
        // same path is listed twice, the later entry wins.
        Dictionary<string, EntityRecognitionRuntimeManifestFile> files = new(StringComparer.OrdinalIgnoreCase);
        foreach (EntityRecognitionRuntimeManifestFile file in manifest?.Files ?? [])
        {
            if (!string.IsNullOrWhiteSpace(file.RelativePath))
            {
                // "\Model\entity-model.json" and "/Model/entity-model.json" are both keyed as
                // "Model/entity-model.json".
                files[NormalizeRelativePath(file.RelativePath)] = file;
            }
        }

        // Only these three files are checked; any other manifest entries are ignored.
        foreach (string relativePath in RequiredRelativePaths)
        {
            if (!files.TryGetValue(relativePath, out EntityRecognitionRuntimeManifestFile? metadata))
            {
                // An unlisted file is reported by its absolute path even when it exists on disk.
                failures.Add(Path.Combine(root, relativePath));
                continue;
            }

            string file;
            try
            {
                // The path resolved here is the required constant, not the manifest's text, so the
                // manifest only supplies the expected hash.
                file = ResolveContainedPath(root, relativePath);
            }
            catch (InvalidDataException)
            {
                failures.Add(relativePath + " (invalid path)");
                continue;
            }

            if (!File.Exists(file))
            {
                failures.Add(file);
                continue;
            }

            // A blank hash counts as a mismatch. Convert.ToHexString yields uppercase hex, so the
            // case-insensitive, trimmed comparison also accepts lowercase manifest hashes.
            if (string.IsNullOrWhiteSpace(metadata.Sha256) || !string.Equals(GetSha256(file), metadata.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                failures.Add(file + " (hash mismatch)");
                continue;
            }

            // The content check runs only after the hash matches.
            if (!HasExpectedJsonShape(file, relativePath))
            {
                failures.Add(file + " (invalid runtime content)");
            }
        }

        return CreateResult(root, failures);
    }

    private static EntityRecognitionResourceValidationResult CreateResult(string root, IReadOnlyList<string> failures)
    {
        return new EntityRecognitionResourceValidationResult
        {
            RootDirectoryPath = root,
            IsValid = failures.Count == 0,
            FailedPaths = failures.ToArray()
        };
    }

    /// <summary>
    /// GetFullPath collapses ".." segments before the prefix test. Appending a separator to the
    /// root stops a sibling folder such as "EntityRecognitionX" from passing. For example,
    /// "../x.json" under "C:\App\Data\EntityRecognition" resolves to "C:\App\Data\x.json", which
    /// lacks the prefix and throws.
    /// </summary>
    private static string ResolveContainedPath(string root, string relativePath)
    {
        string normalized = NormalizeRelativePath(relativePath);
        string resolved = Path.GetFullPath(Path.Combine(root, normalized.Replace('/', Path.DirectorySeparatorChar)));
        string rootWithSeparator = root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
            ? root
            : root + Path.DirectorySeparatorChar;
        if (!resolved.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Runtime asset path escapes the entity-recognition directory.");
        }

        return resolved;
    }

    private static string NormalizeRelativePath(string path)
    {
        // Only leading slashes are removed; ".." segments remain and are handled during
        // resolution.
        return path.Replace('\\', '/').TrimStart('/');
    }

    private static bool HasExpectedJsonShape(string filePath, string relativePath)
    {
        try
        {
            using System.Text.Json.JsonDocument document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(filePath));
            System.Text.Json.JsonElement root = document.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                return false;
            }

            // && binds tighter than ||, so any non-model file passes once its root is an object.
            // The model file also needs an "entities" property whose value is an array.
            return !relativePath.Equals("Model/entity-model.json", StringComparison.OrdinalIgnoreCase)
                || root.TryGetProperty("entities", out System.Text.Json.JsonElement entities) && entities.ValueKind == System.Text.Json.JsonValueKind.Array;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return false;
        }
    }

    private static string GetSha256(string filePath)
    {
        using FileStream stream = File.OpenRead(filePath);
        // Produces 64 uppercase hex characters for the 32-byte digest.
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}

public sealed class EntityRecognitionResourceValidationResult
{
    public bool IsValid { get; init; }
    /// <summary>
    /// FailureMessage joins the failure entries with a full-width semicolon and is empty when
    /// validation passed.
    /// </summary>
    public string FailureMessage => IsValid
        ? string.Empty
        : "实体名称识别资料未安装或加载失败：" + string.Join("；", FailedPaths);
    public string RootDirectoryPath { get; init; } = string.Empty;
    public IReadOnlyList<string> FailedPaths { get; init; } = Array.Empty<string>();
}

public sealed class EntityRecognitionResourceException : InvalidOperationException
{
    /// <summary>
    /// The message comes from validation.FailureMessage, so wrapping a valid result gives an empty
    /// message.
    /// </summary>
    public EntityRecognitionResourceException(EntityRecognitionResourceValidationResult validation)
        : base(validation.FailureMessage)
    {
        Validation = validation;
    }

    public EntityRecognitionResourceValidationResult Validation { get; }
}

public sealed class EntityRecognitionRuntimeManifest
{
    public string Version { get; set; } = string.Empty;
    public List<EntityRecognitionRuntimeManifestFile> Files { get; set; } = [];
}

public sealed class EntityRecognitionRuntimeManifestFile
{
    public string RelativePath { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
}
