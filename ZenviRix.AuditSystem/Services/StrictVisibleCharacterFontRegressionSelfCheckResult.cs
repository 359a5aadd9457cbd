/*
 * Immutable result record carrying pass counts, detail lines and output paths, with overall
 * success derived from the counts.
 */
using System.Collections.Generic;

namespace ZenviRix.AuditSystem.Services;

public sealed record StrictVisibleCharacterFontRegressionSelfCheckResult(
    int TotalCount,
    int PassedCount,
    IReadOnlyList<string> Details,
    string OutputDirectory,
    string ReportFilePath)
{
    /// <summary>
    /// True only when the counts match, so an empty run (zero of zero) also reports passed.
    /// </summary>
    public bool Passed => TotalCount == PassedCount;
}
