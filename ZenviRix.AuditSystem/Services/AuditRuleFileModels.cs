using ZenviRix.AuditSystem.Models;
using System;
using System.Text.Encodings.Web;
using System.Text.Json;
namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// 审核规则文件读写载体。
/// </summary>
public sealed class AuditRuleFileDocument
{
    /// <summary>
    /// 规则文件版本。
    /// </summary>
    public string RuleVersion { get; set; } = "2.0";

    /// <summary>
    /// 规则保存时间。
    /// </summary>
    public DateTimeOffset SavedAt { get; set; } = DateTimeOffset.Now;

    /// <summary>
    /// 审核规则集合。
    /// </summary>
    public AuditRuleSet Rules { get; set; } = new();
}

/// <summary>
/// 审核规则文件加载结果。
/// </summary>
public sealed class AuditRuleLoadResult
{
    /// <summary>
    /// 加载得到的审核规则集合。
    /// </summary>
    public AuditRuleSet Rules { get; init; } = new();

    /// <summary>
    /// 规则加载后的警告信息。
    /// </summary>
    public string WarningMessage { get; init; } = string.Empty;
}
