/*
 * Seven font resolution outcomes; Resolved is zero, so an unset status reads as resolved.
 */
namespace ZenviRix.AuditSystem.Models;

public enum FontResolutionStatus { Resolved, Inherited, ThemeResolved, Missing, Ambiguous, Conflict, Unsupported }
