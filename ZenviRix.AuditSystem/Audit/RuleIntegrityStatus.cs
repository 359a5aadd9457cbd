/*
 * Holds the outcome of the most recent rule coverage check in a static slot that UI text reads
 * from; Passed depends only on Errors, so warnings never make a check fail.
 */
namespace ZenviRix.AuditSystem.Audit;

public sealed class RuleCoverageValidationResult
{
    public bool Passed => Errors.Count == 0;
    public int TotalRuleCount { get; init; }
    public int ImplementedRuleCount { get; init; }
    public int UiRuleControlCount { get; init; }
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}

public static class RuleIntegrityStatus
{
    /// <summary>
    /// Starts as an empty result, so Passed and DisplayText report success until Set supplies a
    /// real one.
    /// </summary>
    public static RuleCoverageValidationResult LastResult { get; private set; } = new();

    public static string DisplayText => LastResult.Passed
        ? "规则完整性检查通过"
        : "规则完整性检查失败";

    internal static void Set(RuleCoverageValidationResult result)
    {
        LastResult = result;
    }
}
