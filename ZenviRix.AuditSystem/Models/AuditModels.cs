/*
 * Holds the data of one audit run: per-document counters, progress, rule-execution records, the
 * finished result, the rule set and the run context. AuditRunContext.Create fingerprints the
 * source file's bytes and the rule set's compact JSON before anything else. ComputeIssueSetHash
 * fingerprints a set of issues regardless of their order. All three fingerprints are uppercase
 * SHA-256 hex, so equal inputs give equal strings across runs. The context also exposes mutable
 * collections for issues, deduplication keys and per-rule states, plus nullable slots for analysis
 * results.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using System.Threading;
using ZenviRix.AuditSystem.Helpers;
/// <summary>
/// 统一表示文档指标、审核快照、报告输入与导出输入。
/// </summary>

using System;

namespace ZenviRix.AuditSystem.Models;

/// <summary>
/// 文档统计信息。
/// </summary>
public sealed class DocumentStatistics
{
    public int SectionCount { get; set; }
    public int ParagraphCount { get; set; }
    public int TableCount { get; set; }
    public int ImageCount { get; set; }
    public int HeaderCount { get; set; }
    public int FooterCount { get; set; }
    public int CommentCount { get; set; }
    public int RevisionCount { get; set; }
    public int PageCount { get; set; }
    public string PageCountSource { get; set; } = string.Empty;
    public int CountedPageCount { get; set; }
    public int UnlocatedIssueCount { get; set; }

    /// <summary>文档索引构建耗时，单位毫秒。</summary>
    public long DocumentIndexBuildMilliseconds { get; set; }

    /// <summary>文档索引节点数量。</summary>
    public int DocumentIndexNodeCount { get; set; }

    /// <summary>文本节点数量。</summary>
    public int DocumentIndexTextNodeCount { get; set; }

    /// <summary>标题段落数量。</summary>
    public int DocumentIndexHeadingCount { get; set; }

    /// <summary>空白段落数量。</summary>
    public int DocumentIndexBlankParagraphCount { get; set; }

    /// <summary>逐字扫描耗时，单位毫秒。</summary>
    public long CharacterScanMilliseconds { get; set; }

    /// <summary>可见正文字符数。</summary>
    public int VisibleCharacterCount { get; set; }

    /// <summary>文档模型构建耗时，单位毫秒。</summary>
    public long DocumentModelBuildMilliseconds { get; set; }

    /// <summary>文档模型全文索引数量。</summary>
    public int DocumentModelTextIndexCount { get; set; }

    /// <summary>文档模型字号索引数量。</summary>
    public int DocumentModelFontIndexCount { get; set; }

    /// <summary>文档模型表格索引数量。</summary>
    public int DocumentModelTableIndexCount { get; set; }

    /// <summary>文档模型位置索引数量。</summary>
    public int DocumentModelLocationIndexCount { get; set; }

    /// <summary>规则并行执行耗时，单位毫秒。</summary>
    public long ParallelRuleExecutionMilliseconds { get; set; }

    /// <summary>已定位问题数量。</summary>
    public int LocatedIssueCount { get; set; }

    /// <summary>未定位问题数量。</summary>
    public int NotLocatedIssueCount { get; set; }

    /// <summary>定位成功率。</summary>
    public double LocatorSuccessRate { get; set; }
}

/// <summary>审核进度信息。</summary>
public sealed class AuditProgressInfo
{
    public int TotalSteps { get; set; }
    public int CompletedSteps { get; set; }
    public string CurrentStep { get; set; } = string.Empty;
    public int IssueCount { get; set; }
    /// <summary>
    /// Rounds completed/total to a whole percent and clamps it to 0–100, and reports 0 when there
    /// are no steps instead of dividing by zero. Example: 2 of 3 gives 66.67, shown as 67. 1 of 8
    /// gives 12.5, which Math.Round's default to-even rounding makes 12. 5 of 4 gives 125, clamped
    /// to 100.
    /// </summary>
    public int Percentage => TotalSteps <= 0 ? 0 : Math.Clamp((int)Math.Round((double)CompletedSteps * 100 / TotalSteps), 0, 100);
}

/// <summary>单轮审核的统一结果。</summary>
public sealed class AuditRunResult
{
    /// <summary>
    /// A fresh GUID is assigned on construction as 32 hex digits without hyphens; callers may
    /// overwrite it to match a context's id.
    /// </summary>
    public string AuditRunId { get; set; } = Guid.NewGuid().ToString("N");
    public string SourceFilePath { get; set; } = string.Empty;
    public string SourceFileHash { get; set; } = string.Empty;
    public string RuleProfileHash { get; set; } = string.Empty;
    public string IssueSetHash { get; set; } = string.Empty;
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset CompletedAt { get; set; }
    public DocumentStatistics Statistics { get; set; } = new();
    public List<AuditIssue> Issues { get; set; } = [];
    public List<RuleExecutionRecord> RuleExecutions { get; set; } = [];
    public List<AuditExportRecord> ExportRecords { get; set; } = [];
    public List<IssueExportMapping> IssueExportMappings { get; set; } = [];
    public bool IsCompleted { get; set; }
    public bool IsCancelled { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public string ExecutionStatus { get; set; } = string.Empty;
    /// <summary>
    /// True only when some record ran and did not succeed; skipped or never-run rules don't count,
    /// and an empty list gives false.
    /// </summary>
    public bool HasRuleExecutionFailures => RuleExecutions.Exists(static item => item.WasExecuted && !item.Succeeded);
    public CommentExportStatistics? LastCommentExportStatistics { get; set; }
}

/// <summary>规则执行记录，用于区分"检查通过"和"规则未执行或执行失败"。</summary>
public sealed class RuleExecutionRecord
{
    public string AuditRunId { get; set; } = string.Empty;
    public string RuleId { get; set; } = string.Empty;
    public string HandlerId { get; set; } = string.Empty;
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset EndedAt { get; set; }
    public long DurationMilliseconds { get; set; }
    /// <summary>
    /// These three flags are independent; only WasExecuted with Succeeded false counts as a failure
    /// in HasRuleExecutionFailures, so a skipped rule is never reported as failed.
    /// </summary>
    public bool WasExecuted { get; set; }
    public bool WasSkipped { get; set; }
    public bool Succeeded { get; set; }
    public string SkipReason { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
    public int IssueCount { get; set; }
}

/// <summary>
/// 审核规则集合，用于 JSON 序列化/反序列化。
/// </summary>
public class AuditRuleSet
{
    /// <summary>
    /// Each section is created with the rule set and has no setter, so it can't be swapped for
    /// another instance; its values change through its own properties.
    /// </summary>
    public BasicRuleSettings Basic { get; } = new();
    public PageRuleSettings Page { get; } = new();
    public BodyRuleSettings Body { get; } = new();
    public HeadingRuleSettings Heading { get; } = new();
    public TableRuleSettings Table { get; } = new();
    public ImageRuleSettings Image { get; } = new();
    public OtherRuleSettings Other { get; } = new();
    public EntityRuleSettings Entity { get; } = new();

    /// <summary>保留外部 JSON 中当前版本尚未建立显式字段的节点。</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownFields { get; set; }
}

public sealed class AuditRunContext
{
    /// <summary>
    /// Init-only, so a context keeps the id it was built with; uses the same 32-digit hex GUID
    /// format as AuditRunResult.
    /// </summary>
    public string AuditRunId { get; init; } = Guid.NewGuid().ToString("N");
    public string SourceFileHash { get; init; } = string.Empty;
    public string RuleProfileHash { get; init; } = string.Empty;
    public string IssueSetHash { get; set; } = string.Empty;

    /// <summary>
    /// The analysis results below start null, and anything reading them must handle the case where
    /// they were never assigned.
    /// </summary>
    public DocumentModel? DocumentModel { get; set; }
    public ZenviRix.AuditSystem.Services.DocumentAuditIndex? DocumentAuditIndex { get; set; }
    public ZenviRix.AuditSystem.Services.EffectiveFormattingResolver? EffectiveFormattingResolver { get; set; }
    public CharacterScanResult? CharacterScanResult { get; set; }
    public EntityDetectionResult? EntityDetectionResult { get; set; }
    public EnterpriseDetectionResult? EnterpriseDetectionResult { get; set; }
    public PersonDetectionResult? PersonDetectionResult { get; set; }
    public RoleDetectionResult? RoleDetectionResult { get; set; }
    public ContactDetectionResult? ContactDetectionResult { get; set; }
    public CompanyIdentityDetectionResult? CompanyIdentityDetectionResult { get; set; }

    public List<AuditIssue> IssueList { get; } = [];
    /// <summary>
    /// Keys compare ignoring case, so "A1" and "a1" are one entry and adding the second returns
    /// false.
    /// </summary>
    public HashSet<string> DeduplicationSet { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, bool> RuleExecutionStates { get; } = new(StringComparer.OrdinalIgnoreCase);
    public CancellationToken CancellationToken { get; init; }
    public DocumentStatistics Statistics { get; } = new();
    /// <summary>
    /// Taken from the local clock when the object is constructed, so a context from Create starts
    /// at the moment of that call.
    /// </summary>
    public DateTimeOffset StartTime { get; init; } = DateTimeOffset.Now;
    public DateTimeOffset EndTime { get; set; }

    /// <summary>
    /// Builds a context with both hashes computed up front; the run id and start time come from the
    /// property initializers.
    /// </summary>
    public static AuditRunContext Create(
        string sourceFilePath,
        AuditRuleSet rules,
        CancellationToken cancellationToken)
    {
        // The guards run before any file access, so a null, empty or whitespace path throws an
        // argument exception rather than an I/O error.
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceFilePath);
        ArgumentNullException.ThrowIfNull(rules);

        return new()
        {
            SourceFileHash = ComputeFileHash(sourceFilePath),
            RuleProfileHash = ComputeRuleProfileHash(rules),
            CancellationToken = cancellationToken
        };
    }

    public static string ComputeFileHash(string filePath)
    {
        // These share flags let the file be opened even while other handles hold it for writing or
        // deletion; the stream is read straight into the hash.
        using var stream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Serializes the whole rule set as compact JSON, extension data included, and hashes it, so
    /// any changed setting yields a different hash.
    /// </summary>
    public static string ComputeRuleProfileHash(AuditRuleSet rules)
        => HashText(JsonSerializer.Serialize(rules, new JsonSerializerOptions { WriteIndented = false }));

    public static string ComputeIssueSetHash(IEnumerable<AuditIssue> issues)
    {
        var normalizedLines = issues
            .OrderBy(static issue => issue.RuleId, StringComparer.Ordinal)
            .ThenBy(static issue => issue.IssueCode, StringComparer.Ordinal)
            .ThenBy(static issue => issue.SourcePart, StringComparer.Ordinal)
            .ThenBy(static issue => issue.NodeId, StringComparer.Ordinal)
            .ThenBy(static issue => issue.CharacterStart)
            .ThenBy(static issue => issue.CharacterLength)
            .ThenBy(static issue => issue.CorrectRequirement, StringComparer.Ordinal)
            .ThenBy(static issue => issue.CurrentCondition, StringComparer.Ordinal)
            .Select(static issue => string.Join("\u001F",
                issue.RuleId,
                issue.IssueCode,
                issue.SourcePart,
                issue.NodeId,
                issue.CharacterStart,
                issue.CharacterLength,
                issue.CorrectRequirement,
                issue.CurrentCondition));
        // Lines are joined with newlines; an empty issue sequence hashes the empty string, giving
        // a fixed value rather than an error.
        return HashText(string.Join("\n", normalizedLines));
    }

    /// <summary>
    /// Hashes the UTF-8 bytes with SHA-256 and returns 64 uppercase hex characters, the same format
    /// ComputeFileHash produces.
    /// </summary>
    private static string HashText(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
