/*
 * NotLocated is zero, so ordering by value runs from unlocated up to Exact.
 */
namespace ZenviRix.AuditSystem.Models;

public enum LocationConfidence { NotLocated, Low, Medium, High, Exact }
