using System.Collections.Generic;
using System.Windows;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// 格式解析器自检结果:是否通过、通过项数、总项数与各项明细。
/// </summary>
public sealed record FormattingResolverSelfCheckResult(
    bool Passed,
    int PassedCount,
    int TotalCount,
    IReadOnlyList<string> Details);
