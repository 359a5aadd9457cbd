/*
 * Runs one audit of the imported Word file and keeps the display in step with it. A start click
 * checks the selected file, resets the display, and awaits the audit engine with a progress
 * callback and a cancellation token. The result is then shown as completed, cancelled or failed.
 * Each progress report updates the counters, restyles the stage list and queues a log line; a 500
 * ms timer moves queued lines into the log list. Run state is mirrored into the workflow view
 * model and the static result store, so that on Loaded the view can show a run that is still going
 * or one that has finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using ZenviRix.AuditSystem.Helpers;
using ZenviRix.AuditSystem.Models;
using ZenviRix.AuditSystem.Services;
using ZenviRix.AuditSystem.ViewModels;

namespace ZenviRix.AuditSystem.Views;

public partial class AuditProgressView : UserControl
{
    /// <summary>
    /// UpdateAuditStageList matches progress.CurrentStep against these strings exactly, so step
    /// text that is not listed here highlights no stage. The last entry also marks the finished
    /// state.
    /// </summary>
    private static readonly string[] AuditStageNames =
    [
        "正在验证技术方案文件",
        "正在读取Word文档结构",
        "正在检查页面设置",
        "正在检查正文格式",
        "正在检查标题格式",
        "正在检查表格格式",
        "正在检查禁止格式",
        "正在检查图片使用规则",
        "正在检查空行、空格和空白页",
        "正在检查其他暗标痕迹",
        "正在检查页眉、页脚和页码格式",
        "正在检查保留的身份实体规则",
        "正在整理审核问题",
        "正在计算页数和问题页码",
        "正在完成最终排序和定位",
        "审核完成"
    ];

    private readonly MainWorkflowViewModel _workflow;
    private CancellationTokenSource? _cancellationTokenSource;
    /// <summary>
    /// One engine instance serves every run started from this view.
    /// </summary>
    private readonly WordAuditEngine _auditEngine = new(null);
    private readonly DispatcherTimer _logRefreshTimer;
    /// <summary>
    /// Holds the last step text that was queued, so that repeated reports of the same step log only
    /// once; it is cleared at the start of each run.
    /// </summary>
    private string _lastLogText = string.Empty;
    /// <summary>
    /// Holds timestamped log lines waiting for the next timer tick or for an explicit flush.
    /// </summary>
    private readonly Queue<string> _pendingAuditLogs = [];
    /// <summary>
    /// Has one entry per AuditStageNames element, in the same order, so a list index equals a stage
    /// index.
    /// </summary>
    private readonly List<(Border Container, Ellipse Dot, TextBlock Text)> _auditStageViews = [];

    public AuditProgressView(MainWorkflowViewModel workflow)
    {
        _workflow = workflow;
        // This must run before BuildAuditStageList, which fills AuditStagePanel from the XAML.
        InitializeComponent();
        _logRefreshTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        _logRefreshTimer.Tick += LogRefreshTimer_Tick;
        BuildAuditStageList();
        // Loaded can fire again when the view is shown again, so the handler rebuilds the display
        // from shared state rather than assuming a fresh start.
        Loaded += AuditProgressView_Loaded;
    }

    private void AuditProgressView_Loaded(object sender, RoutedEventArgs e)
    {
        // A run is still in progress, so the view shows the last progress and issue count recorded
        // in the workflow and leaves the buttons in their running state.
        if (_workflow.IsAuditing)
        {
            AuditProgressBar.Value = _workflow.AuditProgress;
            ProgressValueTextBlock.Text = $"{_workflow.AuditProgress}%";
            IssueCountTextBlock.Text = _workflow.IssueCount.ToString();
            StartAuditButton.IsEnabled = false;
            StartAuditButton.Content = "正在审核……";
            StopAuditButton.IsEnabled = true;
            StatusTitleTextBlock.Text = "正在执行审核";
            StatusDescriptionTextBlock.Text = "审核任务仍在运行";
            return;
        }

        // A finished result is kept in the store and takes precedence over the idle display.
        if (AuditResultStore.HasCompletedResult && AuditResultStore.Current is not null)
        {
            ShowCompletedResult(AuditResultStore.Current);
            return;
        }

        ResetReadyState();
    }

    private async void StartAuditButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        // This guard blocks a second concurrent run started from any view bound to the same
        // workflow.
        if (_workflow.IsAuditing)
        {
            _workflow.SetFeedback("审核任务正在执行，请勿重复启动");
            return;
        }

        if (!DocumentImportStore.HasSelectedFile)
        {
            MessageBox.Show(
                "请先导入有效的Word技术方案。",
                "执行审核",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        var selectedFilePath = DocumentImportStore.SelectedFilePath;

        // The file may have been moved or deleted since it was imported.
        if (!File.Exists(selectedFilePath))
        {
            MessageBox.Show(
                "技术方案文件已经不存在，请重新导入。",
                "执行审核",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        // The old result is cleared first, so a reload during this run cannot show the previous
        // result as completed.
        AuditResultStore.Clear();
        _workflow.BeginAudit();

        // A cancelled token source cannot be reset, so each run gets a new one and the previous
        // one is disposed.
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = new CancellationTokenSource();

        PrepareRunningState();

        // Progress<T> is created here on the UI thread and posts its callbacks through the
        // captured context; UpdateProgress still routes them through UiThreadDispatcher.
        var progress = new Progress<AuditProgressInfo>(UpdateProgress);
        AuditRunResult result;

        try
        {
            result = await _auditEngine.RunAsync(
                selectedFilePath,
                AuditRuleStore.Current,
                progress,
                _cancellationTokenSource.Token);
        }
        catch (Exception exception)
        {
            // Any exception that escapes the engine is logged, marks the workflow as failed and is
            // shown to the user; the return skips the result branches.
            AppLogService.WriteError("技术方案审核执行失败。", exception);
            _workflow.FailAudit(exception.Message);
            ShowAuditError(exception.Message);
            return;
        }
        finally
        {
            // This runs on success and on exception alike, so the stop button is disabled before
            // any outcome is shown.
            StopAuditButton.IsEnabled = false;
        }

        // Cancellation arrives as a flag on the result and is checked before the error message.
        if (result.IsCancelled)
        {
            _workflow.CancelAudit();
            ShowCancelledState();
            return;
        }

        // The engine can report a failure through ErrorMessage without throwing.
        if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
        {
            _workflow.FailAudit(result.ErrorMessage);
            ShowAuditError(result.ErrorMessage);
            return;
        }

        // The result is stored before the workflow is completed, so the Loaded handler can find it
        // if the view is reloaded.
        AuditResultStore.SetResult(result);
        _workflow.CompleteAudit(result);
        ShowCompletedResult(result);
    }

    private void StopAuditButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        // This only requests cancellation. The run ends when RunAsync returns with IsCancelled,
        // and StartAuditButton_Click then shows the stopped state. Before the first run the token
        // source is null and nothing happens.
        _cancellationTokenSource?.Cancel();

        StopAuditButton.IsEnabled = false;
        CurrentCheckTextBlock.Text = "正在停止审核";
    }

    private void UpdateProgress(AuditProgressInfo progress)
    {
        UiThreadDispatcher.Run(() => UpdateProgressOnUiThread(progress));
    }

    private void UpdateProgressOnUiThread(AuditProgressInfo progress)
    {
        AuditProgressBar.Value = progress.Percentage;
        ProgressValueTextBlock.Text = $"{progress.Percentage}%";

        CurrentCheckTextBlock.Text = progress.CurrentStep;
        CheckCountTextBlock.Text = progress.TotalSteps.ToString();
        CompletedCountTextBlock.Text = progress.CompletedSteps.ToString();
        IssueCountTextBlock.Text = progress.IssueCount.ToString();
        // Mirroring progress into the workflow lets the Loaded handler restore these values later.
        _workflow.UpdateAuditProgress(progress.Percentage, progress.IssueCount);
        StatusTitleTextBlock.Text = "正在执行审核";
        StatusDescriptionTextBlock.Text = progress.CurrentStep;
        UpdateAuditStageList(progress.CompletedSteps, progress.CurrentStep);

        // The line is queued rather than added at once, so bursts of reports reach the list box in
        // batches of at most one per timer tick.
        QueueAuditLog(progress.CurrentStep);
    }

    private void QueueAuditLog(string text)
    {
        // Blank text and a repeat of the previous text are dropped. For example, the reports "A",
        // "A", "B" produce two log lines.
        if (string.IsNullOrWhiteSpace(text) || string.Equals(
                _lastLogText,
                text,
                StringComparison.Ordinal))
        {
            return;
        }

        _lastLogText = text;
        _pendingAuditLogs.Enqueue($"{DateTime.Now:HH:mm:ss}  {text}");

        // The timer is started only when it is idle; its next tick flushes everything queued and
        // stops it again.
        if (!_logRefreshTimer.IsEnabled)
        {
            _logRefreshTimer.Start();
        }
    }

    private void LogRefreshTimer_Tick(object? sender, EventArgs e)
    {
        FlushAuditLogs();
    }

    private void FlushAuditLogs()
    {
        // An empty queue returns early, which also keeps Items[Count - 1] below from being read on
        // an empty list when the Show methods call this.
        if (_pendingAuditLogs.Count == 0)
        {
            _logRefreshTimer.Stop();
            return;
        }

        while (_pendingAuditLogs.Count > 0)
        {
            AuditLogListBox.Items.Add(_pendingAuditLogs.Dequeue());
        }

        AuditLogListBox.ScrollIntoView(
            AuditLogListBox.Items[AuditLogListBox.Items.Count - 1]);

        AuditLogListBox.SelectedIndex = AuditLogListBox.Items.Count - 1;

        // The timer stops after every flush; QueueAuditLog restarts it when a new line arrives.
        _logRefreshTimer.Stop();
    }

    private void PrepareRunningState()
    {
        // Old log state is cleared so that lines from the previous run do not mix with the new
        // run.
        _lastLogText = string.Empty;
        _pendingAuditLogs.Clear();
        _logRefreshTimer.Stop();
        AuditLogListBox.Items.Clear();
        UpdateAuditStageList(0, string.Empty);

        AuditProgressBar.Value = 0;
        ProgressValueTextBlock.Text = "0%";

        CompletedCountTextBlock.Text = "0";
        IssueCountTextBlock.Text = "0";

        CurrentCheckTextBlock.Text = "正在准备审核";

        StatusIconTextBlock.Text = "…";
        StatusTitleTextBlock.Text = "正在执行审核";
        StatusDescriptionTextBlock.Text =
            "请勿移动或删除原技术方案";

        StartAuditButton.IsEnabled = false;
        StartAuditButton.Content = "正在审核……";
        StopAuditButton.IsEnabled = true;
    }

    private void ResetReadyState()
    {
        AuditProgressBar.Value = 0;
        ProgressValueTextBlock.Text = "0%";

        CompletedCountTextBlock.Text = "0";
        IssueCountTextBlock.Text = "0";

        CurrentCheckTextBlock.Text =
            DocumentImportStore.HasSelectedFile
                ? "技术方案已就绪"
                : "尚未导入技术方案";

        StatusIconTextBlock.Text = "✓";
        StatusIconTextBlock.Foreground =
            GetBrush("PrimaryBrush");
        StatusTitleTextBlock.Text = "等待开始审核";

        StatusDescriptionTextBlock.Text =
            DocumentImportStore.HasSelectedFile
                ? "点击开始审核"
                : "请先完成技术方案导入";

        // Starting is possible only once a file has been imported.
        StartAuditButton.IsEnabled =
            DocumentImportStore.HasSelectedFile;

        StartAuditButton.Content = "开始审核";
        StopAuditButton.IsEnabled = false;

        AuditLogListBox.Items.Clear();
        UpdateAuditStageList(0, string.Empty);
    }

    private void ShowCompletedResult(AuditRunResult result)
    {
        // Pending step lines are flushed first, so the summary lines below appear after them.
        FlushAuditLogs();

        AuditProgressBar.Value = 100;
        ProgressValueTextBlock.Text = "100%";

        CompletedCountTextBlock.Text = "15";
        IssueCountTextBlock.Text = result.Issues.Count.ToString();

        CurrentCheckTextBlock.Text =
            result.HasRuleExecutionFailures ? "部分规则执行失败" : "审核完成";
        // Passing the full length marks every stage as completed, and "审核完成" makes the last stage
        // current, so it takes the current style.
        UpdateAuditStageList(AuditStageNames.Length, "审核完成");

        StatusIconTextBlock.Text = "✓";
        StatusIconTextBlock.Foreground =
            GetBrush("SuccessBrush");
        StatusTitleTextBlock.Text =
            result.HasRuleExecutionFailures ? "部分规则执行失败" : "审核完成";

        // Rule execution failures take precedence. Otherwise a zero count gets its own wording.
        StatusDescriptionTextBlock.Text =
            result.HasRuleExecutionFailures
                ? $"其余规则已完成，共发现{result.Issues.Count}处问题；失败详情已写入日志"
                : result.Issues.Count == 0
                    ? "暂未发现审核问题"
                    : $"共发现{result.Issues.Count}处问题";

        StartAuditButton.Content = "重新审核";
        StartAuditButton.IsEnabled = true;
        StopAuditButton.IsEnabled = false;

        AuditLogListBox.Items.Add(
            $"{DateTime.Now:HH:mm:ss}  {result.ExecutionStatus}");

        AuditLogListBox.Items.Add(
            $"段落：{result.Statistics.ParagraphCount}，" +
            $"表格：{result.Statistics.TableCount}，" +
            $"图片：{result.Statistics.ImageCount}");

        AuditLogListBox.Items.Add(
            $"批注：{result.Statistics.CommentCount}，" +
            $"修订：{result.Statistics.RevisionCount}，" +
            $"发现问题：{result.Issues.Count}");

        AuditLogListBox.SelectedIndex =
            AuditLogListBox.Items.Count - 1;
    }

    private void ShowCancelledState()
    {
        // The progress bar and counters keep the last reported values; only the status and buttons
        // change.
        FlushAuditLogs();

        StatusIconTextBlock.Text = "■";
        StatusIconTextBlock.Foreground =
            GetBrush("WarningBrush");
        StatusTitleTextBlock.Text = "审核已停止";
        StatusDescriptionTextBlock.Text = "可以重新开始审核";
        CurrentCheckTextBlock.Text = "审核已停止";

        StartAuditButton.Content = "重新审核";
        StartAuditButton.IsEnabled = true;
        StopAuditButton.IsEnabled = false;

        AuditLogListBox.Items.Add(
            $"{DateTime.Now:HH:mm:ss}  审核已停止");

        AuditLogListBox.SelectedIndex =
            AuditLogListBox.Items.Count - 1;
    }

    private void ShowAuditError(string message)
    {
        FlushAuditLogs();

        StatusIconTextBlock.Text = "!";
        StatusIconTextBlock.Foreground =
            GetBrush("DangerBrush");
        StatusTitleTextBlock.Text = "审核失败";
        StatusDescriptionTextBlock.Text = message;
        CurrentCheckTextBlock.Text = "审核失败";

        StartAuditButton.Content = "重新审核";
        StartAuditButton.IsEnabled = true;
        StopAuditButton.IsEnabled = false;

        // The message appears both in the status area and in a modal dialog.
        MessageBox.Show(
            message,
            "执行审核",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }

    private static System.Windows.Media.Brush GetBrush(string resourceKey)
    {
        // FindResource throws when the key is missing from the application resources, and the cast
        // requires that the resource be a Brush.
        return (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource(resourceKey);
    }

    /// <summary>
    /// Each stage becomes a bordered two-column grid: a 16-pixel column for the dot and a star
    /// column for the name, which is trimmed with an ellipsis.
    /// </summary>
    private void BuildAuditStageList()
    {
        AuditStagePanel.Children.Clear();
        _auditStageViews.Clear();

        foreach (var stageName in AuditStageNames)
        {
            var container = new Border
            {
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0, 0, 0, 2),
                CornerRadius = new CornerRadius(4),
                BorderThickness = new Thickness(1)
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(16) });
            grid.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var dot = new System.Windows.Shapes.Ellipse
            {
                Width = 8,
                Height = 8,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };

            var text = new TextBlock
            {
                Text = stageName,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };

            Grid.SetColumn(text, 1);
            grid.Children.Add(dot);
            grid.Children.Add(text);
            container.Child = grid;
            AuditStagePanel.Children.Add(container);
            _auditStageViews.Add((container, dot, text));
        }

        // The rows get their initial colours here, with the first stage highlighted.
        UpdateAuditStageList(0, string.Empty);
    }

    private void UpdateAuditStageList(int completedSteps, string currentStep)
    {
        // A row counts as current when its name equals currentStep, and as completed when its
        // index is below completedSteps; the current style wins when both hold. For example,
        // completedSteps 3 with currentStep equal to AuditStageNames[3] gives rows 0 to 2 the
        // success style, row 3 the primary style and the rest the muted style.
        var currentStageIndex = Array.IndexOf(AuditStageNames, currentStep);

        // In the idle state, with no step text and nothing completed, the first stage is
        // highlighted. With completedSteps above zero and unknown text, no row is current.
        if (currentStageIndex < 0 && completedSteps == 0)
        {
            currentStageIndex = 0;
        }

        for (var index = 0; index < _auditStageViews.Count; index++)
        {
            var (container, dot, text) = _auditStageViews[index];
            var isCurrent = index == currentStageIndex;
            var isCompleted = index < completedSteps;

            container.Background = GetBrush(
                isCurrent
                    ? "PrimaryLightBrush"
                    : isCompleted
                        ? "SuccessLightBrush"
                        : "NavigationBackgroundBrush");

            container.BorderBrush = GetBrush(
                isCurrent
                    ? "PrimaryBorderBrush"
                    : isCompleted
                        ? "SuccessBrush"
                        : "DividerBrush");

            dot.Fill = GetBrush(
                isCurrent
                    ? "PrimaryBrush"
                    : isCompleted
                        ? "SuccessBrush"
                        : "MutedTextBrush");

            text.Foreground = GetBrush(
                isCurrent
                    ? "PrimaryDarkBrush"
                    : isCompleted
                        ? "SuccessBrush"
                        : "SecondaryTextBrush");

            text.FontWeight = isCurrent || isCompleted
                ? FontWeights.SemiBold
                : FontWeights.Normal;
        }
    }
}
