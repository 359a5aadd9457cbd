/*
 * Severity levels in declared order; Serious is zero and the default.
 */
namespace ZenviRix.AuditSystem.Models;

public enum AuditIssueSeverity
{
    Serious,
    Format,
    Tip
}
