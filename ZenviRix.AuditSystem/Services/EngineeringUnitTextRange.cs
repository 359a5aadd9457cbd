namespace ZenviRix.AuditSystem.Services;

/// <summary>工程表达单位白名单或规范单位片段位置。</summary>
public sealed record EngineeringUnitTextRange(int Start, int Length, string Text);
