/*
 * Contract for export file locations: resolving an output directory from a request, giving a
 * directory its display name, building the comment and summary file names, choosing an available
 * path from an overwrite flag, deriving a temporary path from a final one, and ensuring a
 * directory is writable.
 */
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

public interface IOutputPathService
{
    string ResolveOutputDirectory(ExportRequest request);
    string GetDisplayDirectoryName(string directoryPath, bool isSourceDirectory);
    string BuildCommentFileName(ExportRequest request);
    string BuildWordSummaryFileName(ExportRequest request);
    string BuildExcelSummaryFileName(ExportRequest request);
    string BuildHtmlSummaryFileName(ExportRequest request);
    string GetAvailablePath(string directoryPath, string fileName, bool overwrite);
    string GetTemporaryPath(string finalPath);
    void EnsureWritableDirectory(string directoryPath);
}
