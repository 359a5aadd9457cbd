/*
 * Runs a four-step wizard in one window, with one page per step. The pages are built once and
 * swapped into MainContent by casting the MainWorkflowStep value to an array index. Each move goes
 * through TryNavigateTo. It first asks about unsaved rule edits, then checks the view model's
 * CanNavigateTo, and only then does ShowStep write the step to the view model and display the
 * page. View-model property changes are handled on the UI thread, so steps changed elsewhere also
 * redraw the page. Closing the window prompts when the rule profiles hold unsaved changes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using ZenviRix.AuditSystem.Dialogs;
using ZenviRix.AuditSystem.Helpers;
using ZenviRix.AuditSystem.Services;
using ZenviRix.AuditSystem.ViewModels;
using ZenviRix.AuditSystem.Views;

namespace ZenviRix.AuditSystem;

public partial class MainWindow : Window
{
    private readonly MainWorkflowViewModel _workflow;
    private readonly RuleProfileViewModel _ruleProfiles;
    private readonly RuleSettingsView _ruleSettingsView;
    /// <summary>
    /// The order must match the numeric values of MainWorkflowStep, because ShowStep and
    /// DisplayStep pick a page by casting the step to int.
    /// </summary>
    private readonly UserControl[] _pages;
    /// <summary>
    /// Set once closing is allowed, so a later Closing event passes straight through without
    /// prompting again.
    /// </summary>
    private bool _closingApproved;
    /// <summary>
    /// Set only while ShowStep calls SetCurrentStep. A CurrentStep notification handled during that
    /// call then skips DisplayStep, which ShowStep runs itself right after.
    /// </summary>
    private bool _isApplyingStep;

    public MainWindow(MainWorkflowViewModel workflow, RuleProfileViewModel ruleProfiles)
    {
        _workflow = workflow;
        _ruleProfiles = ruleProfiles;
        InitializeComponent();
        Title = "云衡暗标查询系统 正式版 V2.0.2";
        ApplyWindowIconIfAvailable();
        DataContext = _workflow;
        // Kept in its own field because save, confirm and commit calls need the concrete view.
        _ruleSettingsView = new RuleSettingsView(_ruleProfiles, _workflow);
        _pages =
        [
            _ruleSettingsView,
            new DocumentImportView(_workflow),
            new AuditProgressView(_workflow),
            new IssueSummaryView(_workflow)
        ];
        // Subscribed only after the pages and DataContext exist, because the handler redraws
        // controls.
        _workflow.PropertyChanged += Workflow_PropertyChanged;
        ShowStep(MainWorkflowStep.RuleSettings);
    }

    private void ApplyWindowIconIfAvailable()
    {
        var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico");
        // With no icon file the window keeps its default icon and nothing is logged.
        if (!File.Exists(iconPath))
        {
            return;
        }

        try
        {
            var icon = new System.Windows.Media.Imaging.BitmapImage();
            icon.BeginInit();
            icon.UriSource = new Uri(iconPath, UriKind.Absolute);
            // OnLoad reads the whole image during EndInit, so the file is not held open
            // afterwards.
            icon.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            icon.EndInit();
            Icon = icon;
        }
        catch (Exception exception)
        {
            AppLogService.WriteError("加载软件图标失败。", exception);
        }
    }

    private void ShowStep(MainWorkflowStep step)
    {
        var index = (int)step;
        // A step outside the page range is ignored: neither the view model nor the page changes.
        if (index < 0 || index >= _pages.Length)
        {
            return;
        }

        _isApplyingStep = true;
        _workflow.SetCurrentStep(step);
        _isApplyingStep = false;

        DisplayStep(step);
    }

    private void DisplayStep(MainWorkflowStep step)
    {
        var index = (int)step;
        if (index < 0 || index >= _pages.Length)
        {
            return;
        }

        MainContent.Content = _pages[index];
        // Back is disabled on the first page. The Next label reads finish on the summary step and
        // save-and-next on the rules page, matching the save that NextButton_Click performs there.
        BackButton.IsEnabled = index > 0;
        NextButton.Content = step == MainWorkflowStep.IssueSummary ? "完成" : (index == 0 ? "保存并下一步" : "下一步");
        UpdateStepButtonStyles();
        UpdateFeedbackBar();
    }

    private bool TryNavigateTo(MainWorkflowStep targetStep)
    {
        // The prompt appears only when leaving the rules page with unsaved profile changes. Cancel
        // aborts the move.
        var leavingRuleSettings = _workflow.CurrentStep == MainWorkflowStep.RuleSettings &&
                                  targetStep != MainWorkflowStep.RuleSettings &&
                                  _ruleProfiles.HasUnsavedChanges;
        if (leavingRuleSettings && _ruleSettingsView.ConfirmUnsavedChanges("离开审核规则页面") == UnsavedRuleDecision.Cancel)
        {
            return false;
        }

        if (!_workflow.CanNavigateTo(targetStep, out var message))
        {
            // On refusal the view model's message is shown, and the step buttons are restyled so
            // the unchanged current step stays highlighted.
            _workflow.SetFeedback(message);
            UpdateFeedbackBar();
            UpdateStepButtonStyles();
            return false;
        }

        ShowStep(targetStep);
        // This runs after ShowStep, so the stale-result warning is the message left in the bar for
        // the summary step.
        if (_workflow.IsAuditResultStale && targetStep >= MainWorkflowStep.IssueSummary)
        {
            _workflow.SetFeedback("当前规则已修改，原审核结果可能已过期");
            UpdateFeedbackBar();
        }

        return true;
    }

    private void UpdateStepButtonStyles()
    {
        // The buttons are listed in enum order; for example, index 2 is cast to step value 2 and
        // styles Step3Button.
        Button[] buttons =
        [
            Step1Button,
            Step2Button,
            Step3Button,
            Step4Button
        ];

        for (var index = 0; index < buttons.Length; index++)
        {
            var state = _workflow.GetStepVisualState((MainWorkflowStep)index);
            // Each visual state maps to three brush resource keys. Any state not listed falls back
            // to the disabled look.
            var (background, foreground, border) = state switch
            {
                WorkflowStepVisualState.Current => ("PrimaryBrush", "OnPrimaryBrush", "PrimaryBrush"),
                WorkflowStepVisualState.Running => ("WarningLightBrush", "WarningBrush", "WarningBrush"),
                WorkflowStepVisualState.Completed => ("SuccessLightBrush", "SuccessBrush", "SuccessBrush"),
                WorkflowStepVisualState.Available => ("PrimaryLightBrush", "PrimaryBrush", "PrimaryBorderBrush"),
                _ => ("DisabledBackgroundBrush", "MutedTextBrush", "BorderBrush")
            };

            buttons[index].Background = GetBrush(background);
            buttons[index].Foreground = GetBrush(foreground);
            buttons[index].BorderBrush = GetBrush(border);
            buttons[index].FontWeight = state is WorkflowStepVisualState.Current or WorkflowStepVisualState.Running
                ? FontWeights.SemiBold
                : FontWeights.Normal;
        }
    }

    private void UpdateFeedbackBar()
    {
        var hasFeedback = !string.IsNullOrWhiteSpace(_workflow.FeedbackMessage);
        WorkflowFeedbackBorder.Visibility = hasFeedback ? Visibility.Visible : Visibility.Collapsed;
        if (!hasFeedback)
        {
            return;
        }

        var message = _workflow.FeedbackMessage;
        // Warning colours depend on substrings of the message text; for example, the stale-result
        // message from TryNavigateTo matches the third check. Rewording a message can therefore
        // change its colour.
        var isWarning = message.Contains("请先", StringComparison.Ordinal) ||
                        message.Contains("未保存", StringComparison.Ordinal) ||
                        message.Contains("过期", StringComparison.Ordinal) ||
                        message.Contains("失败", StringComparison.Ordinal);
        WorkflowFeedbackBorder.Background = GetBrush(isWarning ? "WarningLightBrush" : "InfoLightBrush");
        WorkflowFeedbackBorder.BorderBrush = GetBrush(isWarning ? "WarningBrush" : "PrimaryBorderBrush");
        WorkflowFeedbackTextBlock.Foreground = GetBrush(isWarning ? "WarningBrush" : "InfoBrush");
    }

    private void Workflow_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // PropertyChanged may be raised off the UI thread, so handling is routed through
        // UiThreadDispatcher before any control is touched.
        UiThreadDispatcher.Run(() => Workflow_PropertyChangedOnUiThread(e));
    }

    private void Workflow_PropertyChangedOnUiThread(PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainWorkflowViewModel.FeedbackMessage))
        {
            UpdateFeedbackBar();
        }

        // A step change made by the view model itself, not through ShowStep, redraws the page
        // here.
        if (e.PropertyName == nameof(MainWorkflowViewModel.CurrentStep) && !_isApplyingStep)
        {
            DisplayStep(_workflow.CurrentStep);
        }

        // Button styles are refreshed on every property change, because the step visual states
        // come from the view model.
        UpdateStepButtonStyles();
    }

    private void StepButton_Click(object sender, RoutedEventArgs e)
    {
        // The Tag holds the step number as text. Non-numeric tags and numbers that are not defined
        // steps are ignored.
        if (sender is not Button button || !int.TryParse(button.Tag?.ToString(), out var index))
        {
            return;
        }

        if (!Enum.IsDefined(typeof(MainWorkflowStep), index))
        {
            return;
        }

        TryNavigateTo((MainWorkflowStep)index);
    }

    private void SupportWebsiteLink_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute lets the shell open the address in the default browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.support-portal.example/consult.html")
            {
                UseShellExecute = true
            });
        }
        catch (Exception exception)
        {
            AppLogService.WriteError("打开售后官网咨询页面失败。", exception);
            MessageBox.Show($"无法打开售后官网咨询页面。\n\n{exception.Message}", "打开失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // On the first step prevIndex is -1, so nothing happens.
        var prevIndex = (int)_workflow.CurrentStep - 1;
        if (prevIndex >= 0)
        {
            TryNavigateTo((MainWorkflowStep)prevIndex);
        }
    }

    private void NextButton_Click(object sender, RoutedEventArgs e)
    {
        // On the rules page, Next saves the profile first; a failed save keeps the user on that
        // page.
        if (_workflow.CurrentStep == MainWorkflowStep.RuleSettings && !_ruleSettingsView.TrySaveCurrentProfile())
        {
            return;
        }

        // On the last step, Next reports completion and stays where it is.
        if (_workflow.CurrentStep == MainWorkflowStep.IssueSummary)
        {
            _workflow.SetFeedback("全部流程已经完成");
            return;
        }

        var nextIndex = (int)_workflow.CurrentStep + 1;
        var next = (MainWorkflowStep)nextIndex;
        TryNavigateTo(next);
    }

    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (_closingApproved)
        {
            return;
        }

        // Pending edits are committed first, so edits still open in the rules view are counted
        // before HasUnsavedChanges is read.
        _ruleSettingsView.CommitPendingEdits();
        if (!_ruleProfiles.HasUnsavedChanges)
        {
            _closingApproved = true;
            return;
        }

        var choice = _ruleSettingsView.ConfirmUnsavedChanges("关闭程序");
        if (choice == UnsavedRuleDecision.Cancel)
        {
            // Cancelling keeps the window open, and _closingApproved stays false so the next close
            // attempt prompts again.
            e.Cancel = true;
            return;
        }

        _closingApproved = true;
    }

    private static System.Windows.Media.Brush GetBrush(string resourceKey)
    {
        // The lookup uses application resources; FindResource throws if the key is missing.
        return (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource(resourceKey);
    }
}
