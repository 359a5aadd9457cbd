/*
 * Immutable record holding an export self-check's pass flag, counts, details and output folder.
 */
using System.Collections.Generic;

namespace ZenviRix.AuditSystem.Services;

public sealed record ExportSelfCheckResult(
    bool Passed,
    int PassedCount,
    int TotalCount,
    IReadOnlyList<string> Details,
    string OutputDirectory);
