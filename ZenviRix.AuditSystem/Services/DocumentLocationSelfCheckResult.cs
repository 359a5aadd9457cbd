/*
 * Immutable record of a document-location self-check: passed and total counts for current and
 * historical cases, sample and large-document node counts, build times in milliseconds, success
 * rate and detail lines.
 */
using System.Collections.Generic;

namespace ZenviRix.AuditSystem.Services;

public sealed record DocumentLocationSelfCheckResult(
    bool Passed,
    int PassedCount,
    int TotalCount,
    bool HistoricalPassed,
    int HistoricalPassedCount,
    int HistoricalTotalCount,
    int SampleNodeCount,
    int SampleTextNodeCount,
    long IndexBuildMilliseconds,
    int LargeDocumentNodeCount,
    int LargeDocumentParagraphCount,
    long LargeDocumentBuildMilliseconds,
    double LocatorSuccessRate,
    IReadOnlyList<string> Details);
