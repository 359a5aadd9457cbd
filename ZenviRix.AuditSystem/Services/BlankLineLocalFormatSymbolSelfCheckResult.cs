using System.Collections.Generic;

namespace ZenviRix.AuditSystem.Services
{
    /// <summary>
    /// 无格式符空行检查的本机自检结果。
    /// </summary>
    public sealed record BlankLineLocalFormatSymbolSelfCheckResult(
        int TotalCount,
        int PassedCount,
        IReadOnlyList<string> Details,
        string SampleDocumentPath,
        string ReportFilePath,
        IReadOnlyList<int> RepeatedIssueCounts)
    {
        /// <summary>
        /// 是否通过自检。
        /// </summary>
        public bool Passed => TotalCount == PassedCount;
    }
}
