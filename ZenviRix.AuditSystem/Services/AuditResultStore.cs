/*
 * Keeps one current audit result in a static field shared by all callers, and raises ResultChanged
 * with a null sender when it changes. SetResult also writes the result to history through
 * AuditHistoryService, while restoring a historical result only swaps the current one.
 */
using System;
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// 审核结果保存服务。
/// </summary>
/// <summary><para>审核结果保存服务</para></summary>
public static class AuditResultStore
{
    private static AuditRunResult? _current;

    /// <summary>
    /// 审核结果变化通知。
    /// </summary>
    public static event EventHandler? ResultChanged;

    /// <summary>
    /// 当前结果。
    /// </summary>
    public static AuditRunResult? Current => _current;

    /// <summary>
    /// 是否存在可导出的已完成审核结果。
    /// </summary>
    public static bool HasCompletedResult =>
        _current is { IsCompleted: true, IsCancelled: false } &&
        string.IsNullOrWhiteSpace(_current.ErrorMessage);

    /// <summary>
    /// 保存当前结果。
    /// </summary>
    /// <param name="result">审核结果</param>
    public static void SetResult(AuditRunResult result)
    {
        _current = result;
        // The save happens before listeners are notified, so handlers run after the history write.
        AuditHistoryService.Save(result);

        ResultChanged?.Invoke(
            null,
            EventArgs.Empty);
    }

    /// <summary>
    /// 恢复一份已经存在文件的历史结果，不重复创建或覆盖
    /// 同时间戳的历史记录。
    /// </summary>
    /// <param name="result">指向既有历史 JSON 文件的审核结果</param>
    public static void RestoreHistoricalResult(AuditRunResult result)
    {
        _current = result;

        ResultChanged?.Invoke(
            null,
            EventArgs.Empty);
    }

    /// <summary>
    /// 清除当前保存的审核结果。
    /// </summary>
    public static void Clear()
    {
        // Clearing when nothing is stored raises no event.
        if (_current is null)
        {
            return;
        }

        _current = null;

        ResultChanged?.Invoke(
            null,
            EventArgs.Empty);
    }
}
