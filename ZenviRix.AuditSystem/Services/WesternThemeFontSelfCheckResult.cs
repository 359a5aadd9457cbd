using System.Collections.Generic;

namespace ZenviRix.AuditSystem.Services;

#region 公共契约

/// <summary>西文字体一致性自检统计结果。</summary>
public sealed record WesternThemeFontSelfCheckResult(
    int TotalCount,
    int PassedCount,
    IReadOnlyList<string> Details,
    string SampleDocumentPath,
    string ReportFilePath,
    IReadOnlyList<int> RepeatedIssueCounts)
{
    /// <summary>是否全部通过。</summary>
    public bool Passed => TotalCount == PassedCount;
}

#endregion
