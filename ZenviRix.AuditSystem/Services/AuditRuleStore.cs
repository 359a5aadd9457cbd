/*
 * Keeps one process-wide current rule set. Replace swaps in the given set (a fresh one for null)
 * and Reset swaps in a fresh one; both then normalize it in place.
 */
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

public static class AuditRuleStore
{
    private static AuditRuleSet _current = new();

    public static AuditRuleSet Current => _current;

    public static void Replace(AuditRuleSet rules)
    {
        _current = rules ?? new AuditRuleSet();
        RuleSettingsNormalizer.Normalize(_current);
    }

    public static void Reset()
    {
        _current = new AuditRuleSet();
        RuleSettingsNormalizer.Normalize(_current);
    }
}
