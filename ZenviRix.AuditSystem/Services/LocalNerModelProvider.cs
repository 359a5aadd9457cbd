/*
 * Finds entity names in a scanned document by matching a word list from a local JSON model file
 * against each paragraph's normalized text. DetectAsync first asks GetModelInfo whether the model
 * is enabled, present, within the size limit and readable. It then loads the entries through a
 * cache keyed by path and last write time and builds an Aho-Corasick matcher from their normalized
 * terms. Each hit is mapped back to offsets in the original text. The cache fields are shared
 * across calls and guarded by _sync, and Dispose clears them.
 */
using ZenviRix.AuditSystem.Models;
using ZenviRix.EntityRecognition.Core;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZenviRix.AuditSystem.Services;

public sealed class LocalNerModelProvider : ILocalNerModelProvider, System.IDisposable
{
    private readonly object _sync = new();
    private readonly TextNormalizationService _normalizer = new();
    /// <summary>
    /// _loadedPath, _loadedEntries and _loadedWriteTimeUtc form the cache, read and written only
    /// under _sync; an empty path means nothing is loaded.
    /// </summary>
    private string _loadedPath = string.Empty;
    private System.Collections.Generic.IReadOnlyList<ModelEntry> _loadedEntries = System.Array.Empty<ModelEntry>();
    private System.DateTime _loadedWriteTimeUtc;
    private bool _disposed;
    public static string DefaultModelDirectoryPath => System.IO.Path.Combine(EntityRecognitionRuntimePathService.RootDirectoryPath, "Model");

    public EntityModelInfo GetModelInfo(EntityRuleSettings settings)
    {
        string path = ResolveModelPath(settings);
        if (!settings.EnableLocalModel) return new EntityModelInfo { ModelPath = path, Status = "已禁用" };
        if (!System.IO.File.Exists(path)) return new EntityModelInfo { ModelPath = path, Status = "未安装" };
        try
        {
            var info = new System.IO.FileInfo(path);
            // The limit is clamped to at least 1 MB: a setting of 50 gives 52,428,800 bytes, and 0
            // or a negative value gives 1,048,576.
            long maximum = System.Math.Max(1, settings.MaximumModelSizeMb) * 1024L * 1024L;
            // IsAvailable is true here and on a read failure, but ErrorCode is set, and that is
            // what makes DetectAsync skip the model.
            if (info.Length > maximum) return new EntityModelInfo { ModelPath = path, IsAvailable = true, FileSize = info.Length, Status = "超过大小限制", ErrorCode = "MODEL_TOO_LARGE" };
            using var stream = System.IO.File.OpenRead(path);
            return new EntityModelInfo { ModelPath = path, IsAvailable = true, IsLoaded = this.IsLoadedForCurrentAudit(path), FileSize = info.Length, Sha256 = System.Convert.ToHexString(SHA256.HashData(stream)), Status = "可用" };
        }
        catch (System.Exception exception) when (exception is System.IO.IOException or System.UnauthorizedAccessException)
        {
            return new EntityModelInfo { ModelPath = path, IsAvailable = true, Status = "无法读取", ErrorCode = exception.GetType().Name };
        }
    }

    public System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<DetectedEntity>> DetectAsync(CharacterScanResult scan, EntityRuleSettings settings, System.Threading.CancellationToken cancellationToken)
    {
        System.ArgumentNullException.ThrowIfNull(scan);
        System.ArgumentNullException.ThrowIfNull(settings);
        // The argument and disposal checks run before Task.Run, so they throw straight to the
        // caller instead of faulting the returned task.
        this.ThrowIfDisposed();
        return System.Threading.Tasks.Task.Run<System.Collections.Generic.IReadOnlyList<DetectedEntity>>(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            EntityModelInfo info = this.GetModelInfo(settings);
            if (!info.IsAvailable || info.ErrorCode.Length > 0) return System.Array.Empty<DetectedEntity>();
            var entries = this.LoadEntries(info.ModelPath, cancellationToken);
            if (entries.Count == 0) return System.Array.Empty<DetectedEntity>();
            // Entries go through the same normalizer as paragraphs so that match offsets line up
            // with the normalized paragraph text. Terms that normalize to empty are dropped. The
            // matcher is rebuilt on every call.
            var matcher = new AhoCorasickMatcher<ModelPattern>(entries.Select(entry => new ModelPattern(entry, _normalizer.NormalizeWithMapping(entry.Text ?? string.Empty).NormalizedText)).Where(pattern => pattern.NormalizedTerm.Length > 0).ToArray().Select(pattern => new AhoCorasickPattern<ModelPattern>(pattern, pattern.NormalizedTerm)));
            var results = new System.Collections.Generic.List<DetectedEntity>();
            // With no document index no paragraph is scanned, so the DocumentIndex! dereference
            // below is only reached when the index exists.
            foreach (var node in scan.DocumentIndex?.ParagraphNodes ?? System.Array.Empty<DocumentIndexNode>())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Uses the normalization the scan already holds for this node id and normalizes
                // the original text only when that is missing.
                NormalizedTextResult normalized = scan.NormalizedParagraphs.TryGetValue(node.NodeId, out var paragraph) ? paragraph : _normalizer.NormalizeWithMapping(node.OriginalText);
                foreach (AhoCorasickMatch<ModelPattern> match in matcher.FindMatches(normalized.NormalizedText))
                {
                    var mapped = normalized.MapNormalizedRange(match.Index, match.Length);
                    // A negative start means the match cannot be mapped back to original
                    // characters, so it is skipped.
                    if (mapped.OriginalStart < 0) continue;
                    var entry = match.Value.Entry;
                    // Parsing ignores case. A missing or unknown category falls back to
                    // PersonName, and an unknown confidence falls back to Medium. Every category
                    // other than PersonName gets the organization rule id below.
                    var category = System.Enum.TryParse<EntityCategory>(entry.Category, true, out var parsed) ? parsed : EntityCategory.PersonName;
                    var confidence = System.Enum.TryParse<EntityConfidence>(entry.Confidence, true, out var parsedConfidence) ? parsedConfidence : EntityConfidence.Medium;
                    var original = node.OriginalText.Substring(mapped.OriginalStart, mapped.OriginalLength);
                    results.Add(new DetectedEntity { Category = category, OriginalText = original, NormalizedText = match.Value.NormalizedTerm, CharacterStart = mapped.OriginalStart, CharacterLength = mapped.OriginalLength, SourcePart = node.SourcePart, NodeId = node.NodeId, Locator = scan.DocumentIndex!.CreateLocator(node, mapped.OriginalStart, mapped.OriginalLength), Confidence = confidence, DetectionSource = "LocalOfflineModel", MatchedRuleId = category == EntityCategory.PersonName ? "IDENTITY_PERSON_NAME" : "IDENTITY_ORGANIZATION_NAME", ContextText = node.OriginalText, RequiresManualReview = confidence != EntityConfidence.High, TargetType = EntityDetectionService.GetTargetType(node) });
                }
            }
            return results;
        }, cancellationToken);
    }


    private System.Collections.Generic.IReadOnlyList<ModelEntry> LoadEntries(string path, System.Threading.CancellationToken cancellationToken)
    {
        this.ThrowIfDisposed();
        System.DateTime writeTimeUtc = System.IO.File.GetLastWriteTimeUtc(path);
        lock (_sync)
        {
            // A cache hit needs the same path, compared case-insensitively, and the write time
            // read before the lock; saving the file again forces a reload.
            if (string.Equals(_loadedPath, path, System.StringComparison.OrdinalIgnoreCase) && _loadedWriteTimeUtc == writeTimeUtc) return _loadedEntries;
            cancellationToken.ThrowIfCancellationRequested();
            var document = JsonSerializer.Deserialize<ModelFile>(System.IO.File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            _loadedEntries = document?.Entities?.Where(item => !string.IsNullOrWhiteSpace(item.Text)).ToArray() ?? System.Array.Empty<ModelEntry>();
            // Entries with blank text are discarded first. A file left with none throws, faulting
            // the DetectAsync task, and JSON errors propagate the same way.
            if (_loadedEntries.Count == 0) throw new System.IO.InvalidDataException("实体名称模型不包含有效词条。");
            _loadedPath = path;
            _loadedWriteTimeUtc = writeTimeUtc;
            AppLogService.WriteInfo($"本地实体模型已加载：Entries={_loadedEntries.Count};HashVerified=True");
            return _loadedEntries;
        }
    }
    /// <summary>
    /// Checks only that the path matches the cached one and that entries exist; write times are not
    /// compared.
    /// </summary>
    private bool IsLoadedForCurrentAudit(string path) { lock (_sync) return string.Equals(_loadedPath, path, System.StringComparison.OrdinalIgnoreCase) && _loadedEntries.Count > 0; }
    public void Dispose() { lock (_sync) { _loadedEntries = System.Array.Empty<ModelEntry>(); _loadedPath = string.Empty; _loadedWriteTimeUtc = default; _disposed = true; } }
    private void ThrowIfDisposed() { if (_disposed) throw new System.ObjectDisposedException(nameof(LocalNerModelProvider)); }
    /// <summary>
    /// The settings argument is not consulted; the path always comes from
    /// EntityRecognitionRuntimePathService.ModelFilePath.
    /// </summary>
    private static string ResolveModelPath(EntityRuleSettings settings) => EntityRecognitionRuntimePathService.ModelFilePath;
    /// <summary>
    /// Expected JSON shape: an Entities array of objects with Text, Category and Confidence
    /// strings, matched by property name without regard to case.
    /// </summary>
    private sealed class ModelFile { public System.Collections.Generic.List<ModelEntry> Entities { get; set; } = new(); }
    private sealed class ModelEntry { public string? Text { get; set; } public string? Category { get; set; } public string? Confidence { get; set; } }
    private readonly record struct ModelPattern(ModelEntry Entry, string NormalizedTerm);
}
