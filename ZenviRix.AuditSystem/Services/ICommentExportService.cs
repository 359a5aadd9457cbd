/*
 * Contract for writing an export request to a file path asynchronously, with cancellation.
 */
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

public interface ICommentExportService
{
    Task ExportAsync(ExportRequest request, string outputFilePath, CancellationToken cancellationToken);
}
