/*
 * Baseline is the zero default, followed by Superscript and Subscript.
 */
namespace ZenviRix.AuditSystem.Models;

public enum EffectiveVerticalAlignment { Baseline, Superscript, Subscript }
