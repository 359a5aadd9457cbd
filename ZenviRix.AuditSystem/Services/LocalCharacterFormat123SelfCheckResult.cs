/*
 * Carries the outcome of a self-check: check counts, detail lines, issue-detection tallies and the
 * results of repeated runs, with flags for overall pass and run-to-run stability.
 */
namespace ZenviRix.AuditSystem.Services;

public sealed record LocalCharacterFormat123SelfCheckResult(
    int TotalCount,
    int PassedCount,
    IReadOnlyList<string> Details,
    string DocumentPath,
    string SourceFileHash,
    string ReportFilePath,
    int ExpectedIssueCount,
    int DetectedIssueCount,
    int MissedIssueCount,
    int WrongLocationCount,
    int WholeParagraphHighlightCount,
    IReadOnlyList<int> RepeatedIssueCounts,
    IReadOnlyList<string> RepeatedSignatures)
{
    /// <summary>
    /// True when every counted check passed, so zero of zero also counts as passed.
    /// </summary>
    public bool Passed => TotalCount == PassedCount;
    /// <summary>
    /// Needs exactly five issue counts and five signatures, each set all equal, with signatures
    /// compared ordinally; counts 3,3,3,3,3 pass, while four entries fail.
    /// </summary>
    public bool RepeatedResultsAreStable
        => RepeatedIssueCounts.Count == 5 &&
           RepeatedIssueCounts.Distinct().Count() == 1 &&
           RepeatedSignatures.Count == 5 &&
           RepeatedSignatures.Distinct(StringComparer.Ordinal).Count() == 1;
}
