/*
 * Stores finished audit results as JSON files in the local history folder, lists and reloads them,
 * and adds export records to an existing entry. Each write goes to a .tmp file first and is then
 * moved over the target. Before storage the source path is cut down to its file name. Each save
 * trims the folder to the 100 newest files, and failures become warnings, apart from the
 * null-argument checks.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

public static class AuditHistoryService
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public static string HistoryDirectoryPath => LocalDataPathService.HistoryDirectoryPath;

    public static void Save(AuditRunResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Only runs that completed, were not cancelled and carry no error message are stored;
        // other results are ignored without a log entry.
        if (!result.IsCompleted || result.IsCancelled || !string.IsNullOrWhiteSpace(result.ErrorMessage)) return;
        try
        {
            Directory.CreateDirectory(HistoryDirectoryPath);
            var safeName = MakeSafeFileName(Path.GetFileNameWithoutExtension(result.SourceFilePath));
            // Names are unique only to the second, so two saves of the same source name within one
            // second share a path and the later one replaces the earlier.
            var outputPath = Path.Combine(HistoryDirectoryPath, $"{DateTime.Now:yyyyMMdd_HHmmss}_{safeName}.json");
            var temporaryPath = outputPath + ".tmp";

            File.WriteAllText(temporaryPath, SerializeForStorage(result), new UTF8Encoding(false));
            File.Move(temporaryPath, outputPath, overwrite: true);
            CleanupOldHistory(keepCount: 100);
        }
        catch (Exception exception) { AppLogService.WriteWarning("审核历史保存失败：" + exception.Message); }
    }

    public static void RecordExport(AuditRunResult result, ExportResult exportResult, bool usedSourceDirectory)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(exportResult);
        // Status is checked in order: cancelled, then full success, then "部分成功" when at least one
        // file succeeded, otherwise failure. A file kind that Find does not return counts as not
        // generated.
        var record = new AuditExportRecord
        {
            ExportRunId = exportResult.ExportRunId,
            ExportedAt = exportResult.CompletedAt,
            GeneratedCommentDocument = exportResult.Find(ExportFileKind.CommentWord)?.Succeeded ?? false,
            GeneratedWordSummary = exportResult.Find(ExportFileKind.WordSummary)?.Succeeded ?? false,
            GeneratedExcelSummary = exportResult.Find(ExportFileKind.ExcelSummary)?.Succeeded ?? false,
            GeneratedHtmlSummary = exportResult.Find(ExportFileKind.HtmlSummary)?.Succeeded ?? false,
            OutputFileNames = [.. exportResult.Files.Where(file => !string.IsNullOrWhiteSpace(file.FileName)).Select(file => file.FileName).Distinct(StringComparer.OrdinalIgnoreCase)],
            DirectoryIdentifier = usedSourceDirectory ? "原文件所在文件夹" : "自定义输出文件夹",
            Status = exportResult.WasCancelled ? "已取消" : exportResult.Succeeded ? "成功" : exportResult.SuccessCount > 0 ? "部分成功" : "失败",
            UnlocatedIssueCount = ExportPresentation.UnlocatedCount(result)
        };

        // The record is added to the in-memory result before any file work, so the caller's object
        // keeps it even when saving it fails.
        result.ExportRecords.Add(record);
        try
        {
            // Each of the 100 newest files is read and deserialized to compare AuditRunId. With no
            // match the result is saved as a new file, which Save skips for runs that did not
            // complete cleanly.
            var historyPath = GetRecentFiles(100).FirstOrDefault(file => HasAuditRunId(file, result.AuditRunId));
            if (historyPath is null) { Save(result); return; }
            WriteResultAtomically(historyPath, result);
        }
        catch (Exception exception) { AppLogService.WriteWarning("审核历史导出记录保存失败：" + exception.Message); }
    }

    public static IReadOnlyList<string> GetRecentFiles(int maximumCount = 20)
    {
        try
        {
            if (!Directory.Exists(HistoryDirectoryPath)) return [];
            // A maximumCount of zero or less still returns the single newest file; a missing
            // folder or any I/O error returns an empty list.
            return Directory.GetFiles(HistoryDirectoryPath, "*.json")
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .Take(Math.Max(1, maximumCount))
                .ToList();
        }
        catch { return []; }
    }

    public static IReadOnlyList<AuditHistoryEntry> LoadRecent(int maximumCount = 100)
    {
        var entries = new List<AuditHistoryEntry>();
        foreach (var filePath in GetRecentFiles(maximumCount))
        {
            try
            {
                var json = File.ReadAllText(filePath);
                // A file that cannot be read or parsed is skipped after a warning, and a file
                // holding JSON null is skipped silently.
                var result = JsonSerializer.Deserialize<AuditRunResult>(json, Options);
                if (result is null) continue;
                // The export columns come from the last export record, so each entry shows only
                // the latest export. SourceFilePath holds just a file name because storage removes
                // the directory.
                entries.Add(new AuditHistoryEntry
                {
                    HistoryFilePath = filePath,
                    SourceFilePath = result.SourceFilePath,
                    CompletedAt = result.CompletedAt,
                    IssueCount = result.Issues.Count,
                    SeriousCount = result.Issues.Count(issue => issue.Severity == AuditIssueSeverity.Serious),
                    FormatCount = result.Issues.Count(issue => issue.Severity == AuditIssueSeverity.Format),
                    TipCount = result.Issues.Count(issue => issue.Severity == AuditIssueSeverity.Tip),
                    PageCount = result.Statistics.PageCount,
                    CountedPageCount = result.Statistics.CountedPageCount,
                    UnlocatedIssueCount = result.Statistics.UnlocatedIssueCount,
                    GeneratedCommentDocument = result.ExportRecords.LastOrDefault()?.GeneratedCommentDocument ?? false,
                    GeneratedWordSummary = result.ExportRecords.LastOrDefault()?.GeneratedWordSummary ?? false,
                    GeneratedExcelSummary = result.ExportRecords.LastOrDefault()?.GeneratedExcelSummary ?? false,
                    GeneratedHtmlSummary = result.ExportRecords.LastOrDefault()?.GeneratedHtmlSummary ?? false,
                    ExportStatus = result.ExportRecords.LastOrDefault()?.Status ?? string.Empty,
                    ExportedAt = result.ExportRecords.LastOrDefault()?.ExportedAt
                });
            }
            catch (Exception exception) { AppLogService.WriteWarning("读取一条审核历史失败：" + exception.Message); }
        }
        return entries;
    }

    public static AuditRunResult? LoadResult(string historyFilePath)
    {
        try
        {
            var json = File.ReadAllText(historyFilePath, System.Text.Encoding.UTF8);
            return JsonSerializer.Deserialize<AuditRunResult>(json, Options);
        }
        catch (Exception exception)
        {
            AppLogService.WriteWarning("审核历史结果读取失败：" + exception.Message);
            return null;
        }
    }

    public static bool Delete(string historyFilePath)
    {
        try
        {
            // Also returns true when the file is already gone, so false means only that the delete
            // threw.
            if (File.Exists(historyFilePath)) File.Delete(historyFilePath);
            return true;
        }
        catch (Exception exception)
        {
            AppLogService.WriteWarning("删除审核历史失败：" + exception.Message);
            return false;
        }
    }

    private static void CleanupOldHistory(int keepCount)
    {
        // Files are ranked newest first by last write time; a file that cannot be deleted stays
        // until a later pass.
        foreach (var file in Directory.GetFiles(HistoryDirectoryPath, "*.json").OrderByDescending(File.GetLastWriteTimeUtc).Skip(keepCount))
        {
            try { File.Delete(file); }
            catch { }
        }
    }

    private static bool HasAuditRunId(string filePath, string auditRunId)
    {
        try
        {
            var result = JsonSerializer.Deserialize<AuditRunResult>(File.ReadAllText(filePath), Options);
            // IDs must match exactly, including case; files that cannot be read or parsed count as
            // no match.
            return result is not null && string.Equals(result.AuditRunId, auditRunId, StringComparison.Ordinal);
        }
        catch { return false; }
    }

    private static void WriteResultAtomically(string filePath, AuditRunResult result)
    {
        var temporaryPath = filePath + ".tmp";
        try
        {
            File.WriteAllText(temporaryPath, SerializeForStorage(result), new UTF8Encoding(false));
            File.Move(temporaryPath, filePath, overwrite: true);
        }
        finally { try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch { } }
    }

    private static string MakeSafeFileName(string value)
    {
        var safeName = value;
        // Each character that is invalid in a file name becomes an underscore, and a blank result
        // falls back to a fixed default name.
        foreach (var invalidCharacter in Path.GetInvalidFileNameChars()) safeName = safeName.Replace(invalidCharacter, '_');
        return string.IsNullOrWhiteSpace(safeName) ? "未命名技术方案" : safeName;
    }

    internal static string SerializeForStorage(AuditRunResult result)
    {
        // The result is serialized to a JSON tree first so that one property can be rewritten:
        // "D:\docs\plan.docx" is stored as "plan.docx". This relies on the serialized property
        // name staying "SourceFilePath", which these options leave unchanged.
        var node = JsonSerializer.SerializeToNode(result, Options) as JsonObject
            ?? throw new InvalidDataException("无法生成审核历史数据。");
        node["SourceFilePath"] = Path.GetFileName(result.SourceFilePath);
        return node.ToJsonString(Options);
    }
}

public sealed class AuditHistoryEntry
{
    public string HistoryFilePath { get; init; } = string.Empty;
    public string SourceFilePath { get; init; } = string.Empty;
    public string SourceFileName => Path.GetFileName(SourceFilePath);
    public DateTimeOffset CompletedAt { get; init; }
    public int IssueCount { get; init; }
    public int SeriousCount { get; init; }
    public int FormatCount { get; init; }
    public int TipCount { get; init; }
    public int PageCount { get; init; }
    public int CountedPageCount { get; init; }
    public int UnlocatedIssueCount { get; init; }
    public bool GeneratedCommentDocument { get; init; }
    public bool GeneratedWordSummary { get; init; }
    public bool GeneratedExcelSummary { get; init; }
    public bool GeneratedHtmlSummary { get; init; }
    public string ExportStatus { get; init; } = string.Empty;
    public DateTimeOffset? ExportedAt { get; init; }
    /// <summary>
    /// Joins the labels of the generated outputs with "/" and skips the others: a comment document
    /// plus Excel gives "批注/Excel", and no outputs gives an empty string.
    /// </summary>
    public string ExportSummary => string.Join("/", new[] { GeneratedCommentDocument ? "批注" : string.Empty, GeneratedWordSummary ? "Word" : string.Empty, GeneratedExcelSummary ? "Excel" : string.Empty, GeneratedHtmlSummary ? "HTML" : string.Empty }.Where(value => value.Length > 0));
}
