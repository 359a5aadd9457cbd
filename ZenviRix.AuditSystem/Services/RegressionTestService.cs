using System;

namespace ZenviRix.AuditSystem.Services;

/// <summary>
/// 单次回归测试结果。
/// </summary>
/// <param name="Passed">是否通过回归测试</param>
/// <param name="ReportFilePath">回归报告文件路径</param>
/// <param name="Summary">回归测试摘要</param>
public sealed record RegressionTestResult(
    bool Passed,
    string ReportFilePath,
    string Summary);

/// <summary>
/// 在调用线程上立即执行回调的进度报告器。
/// </summary>
/// <typeparam name="T">进度值类型</typeparam>
internal sealed class SynchronousProgress<T> : IProgress<T>
{
    /// <summary>
    /// Kept as a delegate so Report runs the callback inline on the caller's thread, with no
    /// capture of a synchronization context as Progress&lt;T&gt; does.
    /// </summary>
    private readonly Action<T> _report;

    /// <summary>
    /// 创建同步进度报告器。
    /// </summary>
    /// <param name="report">进度回调</param>
    public SynchronousProgress(Action<T> report)
    {
        // A null callback fails here at construction instead of at the first Report call.
        _report = report ?? throw new ArgumentNullException(nameof(report));
    }

    /// <summary>
    /// 报告进度。
    /// </summary>
    /// <param name="value">进度值</param>
    public void Report(T value)
    {
        _report(value);
    }
}
