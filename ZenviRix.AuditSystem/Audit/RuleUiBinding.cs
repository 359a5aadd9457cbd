/*
 * Links one view control to a rule ID and a settings path.
 */
namespace ZenviRix.AuditSystem.Audit;

public sealed record RuleUiBinding(
    string ViewId,
    string ControlId,
    RuleUiControlType ControlType,
    string SettingsPropertyPath,
    string RuleId);
