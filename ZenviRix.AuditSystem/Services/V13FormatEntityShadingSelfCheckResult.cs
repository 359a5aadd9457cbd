namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// V1.3 格式核对、实体识别与浅色高亮分离链路的只读自检结果。
/// </summary>
/// <param name="TotalCount">检查项总数。</param>
/// <param name="PassedCount">通过的检查项数量。</param>
/// <param name="Details">逐项检查说明。</param>
/// <param name="SampleDocumentPath">用于自检的临时样例文档路径。</param>
/// <param name="ReportFilePath">自检报告文件路径；未导出时为 null。</param>
public sealed record V13FormatEntityShadingSelfCheckResult(
    int TotalCount,
    int PassedCount,
    IReadOnlyList<string> Details,
    string SampleDocumentPath,
    string? ReportFilePath)
{
    /// <summary>
    /// 是否所有检查项均通过。
    /// </summary>
    public bool Passed => TotalCount == PassedCount;
}
