/*
 * Three input control kinds; CheckBox is zero and the default.
 */
namespace ZenviRix.AuditSystem.Audit;

public enum RuleUiControlType
{
    CheckBox,
    TextBox,
    ComboBox
}
