/*
 * Contract for writing an export request's summary to a Word file at the given output path, with
 * cancellation.
 */
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

public interface IWordSummaryExportService
{
    Task ExportAsync(
        ExportRequest request,
        string outputFilePath,
        CancellationToken cancellationToken);
}
