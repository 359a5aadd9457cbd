/*
 * Three levels declared in rising order, so Low < Medium < High holds.
 */
namespace ZenviRix.AuditSystem.Models;

public enum EffectiveFontConfidence { Low, Medium, High }
