/*
 * Contract that runs an export for a request, reports progress along the way and returns an export
 * result.
 */
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

public interface IResultExportService
{
    Task<ExportResult> ExportAsync(
        ExportRequest request,
        IProgress<ExportProgressInfo> progress,
        CancellationToken cancellationToken);
}
