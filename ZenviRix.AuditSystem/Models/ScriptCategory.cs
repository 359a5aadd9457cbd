/*
 * Seven script classes; EastAsia is zero and the default value.
 */
namespace ZenviRix.AuditSystem.Models;

public enum ScriptCategory { EastAsia, Latin, HighAnsi, ComplexScript, Symbol, Neutral, CombiningMark }
