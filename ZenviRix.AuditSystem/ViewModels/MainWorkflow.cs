/*
 * Enumerates the four main workflow steps, numbered in order, and the visual states a step can
 * show.
 */
namespace ZenviRix.AuditSystem.ViewModels;

public enum MainWorkflowStep
{
    RuleSettings = 0,
    DocumentImport = 1,
    AuditProgress = 2,
    IssueSummary = 3
}

public enum WorkflowStepVisualState
{
    Current = 0,
    Available = 1,
    Completed = 2,
    Locked = 3,
    Running = 4
}
