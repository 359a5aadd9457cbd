/*
 * Three choices for unsaved rule edits; Cancel is zero, so default(UnsavedRuleDecision) means
 * Cancel.
 */
using ZenviRix.AuditSystem.Audit;

namespace ZenviRix.AuditSystem.Dialogs;

public enum UnsavedRuleDecision
{
    Cancel, Discard, Save
}
