using ZenviRix.AuditSystem.Models;
using System.Threading;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// 审核结果总表统一导出服务。
/// </summary>
/// <summary><para>审核结果导出服务</para></summary>
public static class AuditResultExportService
{
    /// <summary>
    /// 生成 Word 审核总结文件。
    /// </summary>
    /// <param name="outputFilePath">导出文件的输出路径</param>
    /// <param name="auditResult">生成结果摘要所需的审核结果数据</param>
    /// <param name="cancellationToken">取消异步操作的通知令牌</param>
    public static void GenerateSummaryWord(
        string outputFilePath,
        AuditRunResult auditResult,
        CancellationToken cancellationToken = default)
    {
        // A new exporter is created on every call, so no state is shared between exports.
        var service = new WordSummaryExportService();
        service.Generate(outputFilePath, auditResult, cancellationToken);
    }

    /// <summary>
    /// 生成 Excel 审核总结工作簿。
    /// </summary>
    /// <param name="outputFilePath">导出文件的输出路径</param>
    /// <param name="auditResult">生成结果摘要所需的审核结果数据</param>
    /// <param name="cancellationToken">取消异步操作的通知令牌</param>
    public static void GenerateSummaryExcel(
        string outputFilePath,
        AuditRunResult auditResult,
        CancellationToken cancellationToken = default)
    {
        // Same per-call construction as the Word export; cancellation is passed straight through
        // to the exporter.
        var service = new ExcelSummaryExportService();
        service.Generate(outputFilePath, auditResult, cancellationToken);
    }
}
