/*
 * Runs each rule handler of one audit run at most once and writes a RuleExecutionRecord for every
 * rule it governs, whether skipped, run or failed. A caller either passes the handler's work to
 * Execute as a delegate or passes a separately produced result to MergeIsolated. Both share the
 * visited set, so a handler id can go through only one of them. Complete must come last: it writes
 * skip records for registered handlers never visited and sets the run's status.
 */
using ZenviRix.AuditSystem.Models;
using ZenviRix.AuditSystem.Services;

namespace ZenviRix.AuditSystem.Audit;

public sealed class RuleExecutionRegistry
{
    /// <summary>
    /// Compared ordinally, so ids must match case exactly. An id outside this set makes Execute and
    /// MergeIsolated throw, and Complete walks every member that was not visited.
    /// </summary>
    private static readonly HashSet<string> RegisteredHandlers = new(StringComparer.Ordinal)
    {
        RuleHandlerIds.PageLayout,
        RuleHandlerIds.BodyFormat,
        RuleHandlerIds.HeadingFormat,
        RuleHandlerIds.TableFormat,
        RuleHandlerIds.FormattingProhibition,
        RuleHandlerIds.Image,
        RuleHandlerIds.BasicRequirement,
        RuleHandlerIds.OtherRequirement,
        RuleHandlerIds.HeaderFooter,
        RuleHandlerIds.PageNumber,
        RuleHandlerIds.LayoutAnalysis,
        RuleHandlerIds.ProfileContext,
        RuleHandlerIds.IdentityEntity
    };

    private readonly AuditRuleSet _rules;
    private readonly AuditRunResult _result;
    /// <summary>
    /// Filled before any work begins, so a handler that fails or has no enabled rules still counts
    /// as visited and cannot be rerun on this instance.
    /// </summary>
    private readonly HashSet<string> _visitedHandlers = new(StringComparer.Ordinal);

    public RuleExecutionRegistry(AuditRuleSet rules, AuditRunResult result)
    {
        _rules = rules ?? throw new ArgumentNullException(nameof(rules));
        _result = result ?? throw new ArgumentNullException(nameof(result));
    }

    public static IReadOnlyCollection<string> RegisteredHandlerIds => RegisteredHandlers;

    /// <summary>
    /// Returns true when the handler had no enabled rules or its action finished without throwing,
    /// and false when it threw. Cancellation is rethrown after the skip records for disabled rules
    /// are written but before any enabled-rule records.
    /// </summary>
    public bool Execute(string handlerId, Action action)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(handlerId);
        ArgumentNullException.ThrowIfNull(action);
        if (!RegisteredHandlers.Contains(handlerId))
            throw new InvalidOperationException("审核处理器 " + handlerId + " 未注册。");
        if (!_visitedHandlers.Add(handlerId))
            throw new InvalidOperationException("审核处理器 " + handlerId + " 在同一次审核中被重复执行。");

        var definitions = RuleDefinitionCatalog.GetByHandler(handlerId).ToArray();
        var enabled = definitions.Where(item => item.IsEnabled(_rules)).ToArray();
        // Except yields distinct items by default equality. Skip records are marked Succeeded, so
        // they never count as failures.
        foreach (var disabled in definitions.Except(enabled))
        {
            _result.RuleExecutions.Add(new RuleExecutionRecord
            {
                AuditRunId = _result.AuditRunId,
                RuleId = disabled.RuleId,
                HandlerId = handlerId,
                WasSkipped = true,
                SkipReason = disabled.IsSystemRule ? "系统上下文规则无需执行" : "规则未启用",
                Succeeded = true
            });
        }

        // The action is not invoked at all here, yet the handler stays marked as visited.
        if (enabled.Length == 0)
        {
            AppLogService.WriteInfo("规则处理器跳过：AuditRunId=" + _result.AuditRunId + ";HandlerId=" + handlerId +
                                ";Reason=NoEnabledRule");
            return true;
        }

        var startedAt = DateTimeOffset.Now;
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // Issues appended after this index are credited to this handler: with 12 issues before and
        // 3 added by the action, Skip(12) yields exactly those 3.
        var issuesBefore = _result.Issues.Count;
        Exception? failure = null;
        try
        {
            action();
            // Sits inside the try, so an exception from this step is also reported as the
            // handler's failure.
            RuleDefinitionCatalog.AssignIdentities(_result.Issues.Skip(issuesBefore), _rules,
                enabled.Select(item => item.RuleId).ToArray());
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            failure = exception;
            AppLogService.WriteError("规则处理器失败：AuditRunId=" + _result.AuditRunId +
                                 ";HandlerId=" + handlerId + ";" +
                                 "ErrorType=" + exception.GetType().Name, null);
        }
        finally
        {
            stopwatch.Stop();
        }

        var endedAt = DateTimeOffset.Now;
        // Includes issues added before a failure, so a failed handler still reports counts.
        var handlerIssues = _result.Issues.Skip(issuesBefore).ToArray();
        // Every enabled rule gets the same start, end and duration because one action ran them
        // all. IssueCount counts only issues whose RuleId equals this rule's: 5 new issues with 3
        // for rule A give A a count of 3.
        foreach (var definition in enabled)
        {
            _result.RuleExecutions.Add(new RuleExecutionRecord
            {
                AuditRunId = _result.AuditRunId,
                RuleId = definition.RuleId,
                HandlerId = handlerId,
                StartedAt = startedAt,
                EndedAt = endedAt,
                DurationMilliseconds = stopwatch.ElapsedMilliseconds,
                WasExecuted = true,
                Succeeded = failure is null,
                IssueCount = handlerIssues.Count(issue => issue.RuleId == definition.RuleId),
                ErrorMessage = failure is null ? string.Empty : failure.GetType().Name + "：处理器执行失败，详细信息见脱敏日志。"
            });
        }

        AppLogService.WriteInfo("规则处理器完成：AuditRunId=" + _result.AuditRunId + ";HandlerId=" + handlerId + ";" +
                            "Succeeded=" + (failure is null) + ";DurationMs=" + stopwatch.ElapsedMilliseconds + ";" +
                            "Issues=" + handlerIssues.Length);
        // For this exception type, the generic text on this handler's failed records is replaced
        // with the exception's own message.
        if (failure is Services.EntityRecognitionResourceException resourceException)
        {
            foreach (var record in _result.RuleExecutions.Where(record => record.HandlerId == handlerId && record.WasExecuted && !record.Succeeded))
            {
                record.ErrorMessage = resourceException.Message;
            }
        }

        return failure is null;
    }

    /// <summary>
    /// Appends the isolated issues and records as they are, with no rule filtering and no rewriting
    /// of AuditRunId, and marks the handler as visited.
    /// </summary>
    public void MergeIsolated(string handlerId, AuditRunResult isolatedResult)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(handlerId);
        ArgumentNullException.ThrowIfNull(isolatedResult);
        if (!RegisteredHandlers.Contains(handlerId))
        {
            throw new InvalidOperationException("审核处理器" + handlerId + "未注册。");
        }

        if (!_visitedHandlers.Add(handlerId))
        {
            throw new InvalidOperationException("审核处理器" + handlerId + "在同一次审核中被重复合并。");
        }

        _result.Issues.AddRange(isolatedResult.Issues);
        _result.RuleExecutions.AddRange(isolatedResult.RuleExecutions);
    }

    public void Complete()
    {
        // Every definition of an unvisited handler, enabled or not, is recorded as skipped. The
        // visited set is not updated here, so a second call would write these records again.
        foreach (var handlerId in RegisteredHandlers.Where(item => !_visitedHandlers.Contains(item)))
        {
            foreach (var definition in RuleDefinitionCatalog.GetByHandler(handlerId))
            {
                _result.RuleExecutions.Add(new RuleExecutionRecord
                {
                    AuditRunId = _result.AuditRunId,
                    RuleId = definition.RuleId,
                    HandlerId = handlerId,
                    WasSkipped = true,
                    SkipReason = definition.IsSystemRule ? "系统上下文规则无需执行" : "处理器未进入当前文档流程",
                    Succeeded = true
                });
            }
        }

        _result.ExecutionStatus = _result.HasRuleExecutionFailures ? "部分规则执行失败" : "完成";
    }
}
