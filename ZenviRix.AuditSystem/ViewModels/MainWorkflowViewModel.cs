/*
 * Tracks the four-step audit workflow for the main window and decides which steps can be opened
 * and how each step is drawn. Its flags come from three sources: property changes on the rule
 * profile, change events of the static document-import and audit-result stores, and direct calls
 * from audit and export code. Audit code calls BeginAudit, then UpdateAuditProgress, then one of
 * CompleteAudit, CancelAudit or FailAudit; export code pairs TryBeginExport with EndExport. Most
 * flag setters go through SetWorkflowProperty, so a real change also re-raises CurrentStepName and
 * StatusLine, which are computed from those flags. CanNavigateTo and GetStepVisualState only read
 * this state.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using ZenviRix.AuditSystem.Audit;
using ZenviRix.AuditSystem.Helpers;
using ZenviRix.AuditSystem.Models;
using ZenviRix.AuditSystem.Services;

namespace ZenviRix.AuditSystem.ViewModels
{
    /// <summary>
    /// 主窗口审核流程的导航与状态模型。
    /// </summary>
    public sealed class MainWorkflowViewModel : ObservableObject
    {
        private const string ApplicationVersion = "0.13.0";
        /// <summary>
        /// Source of IsRuleSaved and HasUnsavedRuleChanges, and of the profile name shown in
        /// StatusLine.
        /// </summary>
        private readonly RuleProfileViewModel _ruleProfile;
        private MainWorkflowStep _currentStep;
        private bool _isRuleSaved;
        private bool _hasUnsavedRuleChanges;
        private bool _hasImportedWord;
        private bool _isImportedFileValid;
        private bool _isAuditing;
        private bool _isAuditCompleted;
        private bool _isAuditCancelled;
        private int _auditProgress;
        private int _issueCount;
        private bool _hasGeneratedAuditResult;
        private bool _isExporting;
        private bool _isAuditResultStale;
        private string _importedFileName = string.Empty;
        private string _lastErrorMessage = string.Empty;
        private string _feedbackMessage = string.Empty;

        /// <summary>
        /// 初始化主流程模型，并以现有核心状态初始化页面状态。
        /// </summary>
        public MainWorkflowViewModel(RuleProfileViewModel ruleProfile)
        {
            _ruleProfile = ruleProfile;
            _ruleProfile.PropertyChanged += RuleProfile_PropertyChanged;
            // Both stores are used statically, so these handlers fire for every change those
            // stores report, not only for changes made through this model.
            DocumentImportStore.SelectedFileChanged += DocumentImportStore_SelectedFileChanged;
            AuditResultStore.ResultChanged += AuditResultStore_ResultChanged;

            // Seeds every flag from the current sources. SynchronizeAuditResult runs last and
            // reads IsAuditing, which is still false here, so a stored completed result shows
            // progress as 100.
            SynchronizeRuleState();
            SynchronizeDocumentState();
            SynchronizeAuditResult();
        }

        /// <summary>
        /// 当前显示的流程步骤。
        /// </summary>
        public MainWorkflowStep CurrentStep
        {
            get => _currentStep;
            private set
            {
                // Status notifications are raised only when the step really changes, because
                // StatusLine begins with the step name.
                if (SetProperty(ref _currentStep, value))
                {
                    RaiseStatusProperties();
                }
            }
        }

        /// <summary>
        /// 当前规则配置是否已保存。
        /// </summary>
        public bool IsRuleSaved
        {
            get => _isRuleSaved;
            private set => SetWorkflowProperty(ref _isRuleSaved, value);
        }

        /// <summary>
        /// 当前规则配置是否存在未保存修改。
        /// </summary>
        public bool HasUnsavedRuleChanges
        {
            get => _hasUnsavedRuleChanges;
            private set => SetWorkflowProperty(ref _hasUnsavedRuleChanges, value);
        }

        /// <summary>
        /// 是否选择了 Word 方案文件。
        /// </summary>
        public bool HasImportedWord
        {
            get => _hasImportedWord;
            private set => SetWorkflowProperty(ref _hasImportedWord, value);
        }

        /// <summary>
        /// 已导入方案的文件名。
        /// </summary>
        public string ImportedFileName
        {
            get => _importedFileName;
            private set => SetWorkflowProperty(ref _importedFileName, value);
        }

        /// <summary>
        /// 当前选择的方案文件是否已通过文件有效性校验。
        /// </summary>
        public bool IsImportedFileValid
        {
            get => _isImportedFileValid;
            private set => SetWorkflowProperty(ref _isImportedFileValid, value);
        }

        /// <summary>
        /// 当前是否正在审核。
        /// </summary>
        public bool IsAuditing
        {
            get => _isAuditing;
            private set => SetWorkflowProperty(ref _isAuditing, value);
        }

        /// <summary>
        /// 当前审核是否已完成。
        /// </summary>
        public bool IsAuditCompleted
        {
            get => _isAuditCompleted;
            private set => SetWorkflowProperty(ref _isAuditCompleted, value);
        }

        /// <summary>
        /// 当前审核是否被停止。
        /// </summary>
        public bool IsAuditCancelled
        {
            get => _isAuditCancelled;
            private set => SetWorkflowProperty(ref _isAuditCancelled, value);
        }

        /// <summary>
        /// 审核进度百分比。
        /// </summary>
        public int AuditProgress
        {
            get => _auditProgress;
            // The value is clamped into 0..100 before it is compared, so 150 stores 100 and -5
            // stores 0. A clamped value equal to the current one raises no notification.
            private set => SetWorkflowProperty(ref _auditProgress, Math.Clamp(value, 0, 100));
        }

        /// <summary>
        /// 当前发现的问题总数。
        /// </summary>
        public int IssueCount
        {
            get => _issueCount;
            // Negative counts are stored as 0.
            private set => SetWorkflowProperty(ref _issueCount, Math.Max(0, value));
        }

        /// <summary>
        /// 是否已生成可导出的审核结果。
        /// </summary>
        public bool HasGeneratedAuditResult
        {
            get => _hasGeneratedAuditResult;
            private set => SetWorkflowProperty(ref _hasGeneratedAuditResult, value);
        }

        /// <summary>
        /// 当前是否存在正在处理中的输出任务。
        /// </summary>
        public bool IsExporting
        {
            get => _isExporting;
            private set => SetWorkflowProperty(ref _isExporting, value);
        }

        /// <summary>
        /// 最近一次错误概要。
        /// </summary>
        public string LastErrorMessage
        {
            get => _lastErrorMessage;
            private set => SetWorkflowProperty(ref _lastErrorMessage, value);
        }

        /// <summary>
        /// 当前步骤的短反馈文本。
        /// </summary>
        public string FeedbackMessage
        {
            get => _feedbackMessage;
            // Uses plain SetProperty because StatusLine does not include the feedback text, so no
            // status refresh is needed.
            private set => SetProperty(ref _feedbackMessage, value);
        }

        /// <summary>
        /// 规则修改后是否需要重新审核。
        /// </summary>
        public bool IsAuditResultStale
        {
            get => _isAuditResultStale;
            private set => SetWorkflowProperty(ref _isAuditResultStale, value);
        }

        /// <summary>
        /// 当前步骤的词条化名称。
        /// </summary>
        public string CurrentStepName => GetStepName(CurrentStep);

        /// <summary>
        /// 顶部流程状态摘要。
        /// </summary>
        public string StatusLine
        {
            get
            {
                // The file name appears only after the file passed validation. A file that is
                // selected but invalid still shows the not-imported text.
                string document = IsImportedFileValid ? ImportedFileName : "尚未导入文档";
                // A running audit takes priority over completed, and completed over cancelled. For
                // example, IsAuditing with AuditProgress 40 gives the running text with 40%.
                string audit = IsAuditing
                    ? $"正在审核 {AuditProgress}%"
                    : IsAuditCompleted
                        ? "审核完成"
                        : IsAuditCancelled
                            ? "审核已取消"
                            : "尚未审核";
                // The issue count appears only during a run or after a completed run. After a
                // cancel or a failure it is omitted, even though IssueCount may keep its last
                // value.
                string issues = IsAuditCompleted || IsAuditing
                    ? $"已发现{IssueCount}项问题"
                    : string.Empty;

                // Blank parts are dropped before the parts are joined with the full-width bar. The
                // integrity text appears only when the last integrity check did not pass. With no
                // import and no audit, the line shows the step name, the profile name, the
                // not-imported text, the not-audited text and the fixed edition label.
                return string.Join(
                    "｜",
                    new[]
                    {
                        CurrentStepName,
                        _ruleProfile.CurrentProfileName,
                        document,
                        audit,
                        issues,
                        RuleIntegrityStatus.LastResult.Passed ? string.Empty : RuleIntegrityStatus.DisplayText,
                        "正式版 V2.0.2"
                    }.Where(text => !string.IsNullOrWhiteSpace(text)));
            }
        }

        /// <summary>
        /// 设置当前步骤并清除导航反馈。
        /// </summary>
        public void SetCurrentStep(MainWorkflowStep step)
        {
            CurrentStep = step;
            // Navigating clears any feedback left by the previous step.
            FeedbackMessage = string.Empty;
        }

        /// <summary>
        /// 检查某个步骤是否可以访问。
        /// </summary>
        public bool CanNavigateTo(MainWorkflowStep step, out string message)
        {
            // Checks run in workflow order and stop at the first gate a step has not passed: a
            // running audit, a saved rule profile, a valid imported file, then a completed audit
            // with a generated result. For example, with rules saved and a valid file but no
            // audit, DocumentImport and AuditProgress return true, while IssueSummary returns
            // false with the complete-audit message.
            message = string.Empty;

            // While an audit runs, only AuditProgress stays reachable; even RuleSettings is
            // refused.
            if (IsAuditing && step != MainWorkflowStep.AuditProgress)
            {
                message = "审核正在执行，请等待完成或先停止审核";
                return false;
            }

            if (step == MainWorkflowStep.RuleSettings)
            {
                return true;
            }

            if (!IsRuleSaved)
            {
                message = "请先保存审核规则";
                return false;
            }

            if (step == MainWorkflowStep.DocumentImport)
            {
                return true;
            }

            if (!IsImportedFileValid)
            {
                message = "请先导入技术方案";
                return false;
            }

            if (step == MainWorkflowStep.AuditProgress)
            {
                return true;
            }

            if (!IsAuditCompleted || !HasGeneratedAuditResult)
            {
                message = "请先完成审核";
                return false;
            }

            return true;
        }

        /// <summary>
        /// 获取指定步骤当前应显示的视觉状态。
        /// </summary>
        public WorkflowStepVisualState GetStepVisualState(MainWorkflowStep step)
        {
            // The current step takes priority over completion, so a saved RuleSettings step still
            // shows Current while it is open.
            if (step == CurrentStep)
            {
                return IsAuditing && step == MainWorkflowStep.AuditProgress
                    ? WorkflowStepVisualState.Running
                    : WorkflowStepVisualState.Current;
            }

            // The step of a running audit shows Running even when another step is current.
            if (step == MainWorkflowStep.AuditProgress && IsAuditing)
            {
                return WorkflowStepVisualState.Running;
            }

            // During a run, every other step is locked, whatever its completion state.
            if (IsAuditing)
            {
                return WorkflowStepVisualState.Locked;
            }

            // Each step counts as completed from its own flag. Values outside the four known steps
            // are never completed.
            bool isCompleted = step switch
            {
                MainWorkflowStep.RuleSettings => IsRuleSaved,
                MainWorkflowStep.DocumentImport => IsImportedFileValid,
                MainWorkflowStep.AuditProgress => IsAuditCompleted,
                MainWorkflowStep.IssueSummary => HasGeneratedAuditResult,
                _ => false
            };

            if (isCompleted)
            {
                return WorkflowStepVisualState.Completed;
            }

            // Steps that are not completed fall back to the navigation gates, so the same rules
            // decide between Available and Locked.
            return CanNavigateTo(step, out _)
                ? WorkflowStepVisualState.Available
                : WorkflowStepVisualState.Locked;
        }

        /// <summary>
        /// 标记审核已开始。
        /// </summary>
        public void BeginAudit()
        {
            // Resets result flags and counters before the first progress update, so StatusLine
            // shows 0% and 0 issues. Until the run ends, CanNavigateTo refuses every step except
            // AuditProgress.
            IsAuditing = true;
            IsAuditCompleted = false;
            IsAuditCancelled = false;
            HasGeneratedAuditResult = false;
            IsAuditResultStale = false;
            AuditProgress = 0;
            IssueCount = 0;
            LastErrorMessage = string.Empty;
            FeedbackMessage = "正在审核技术方案";
        }

        /// <summary>
        /// 更新审核进度与已发现问题数量。
        /// </summary>
        public void UpdateAuditProgress(int percentage, int issueCount)
        {
            // Both values pass through the setter clamps; for example, (120, -1) stores 100 and 0.
            AuditProgress = percentage;
            IssueCount = issueCount;
        }

        /// <summary>
        /// 标记审核完成并生成可操作的审核结果。
        /// </summary>
        public void CompleteAudit(AuditRunResult result)
        {
            // A null result throws before any state is touched.
            ArgumentNullException.ThrowIfNull(result);

            IsAuditing = false;
            IsAuditCompleted = true;
            IsAuditCancelled = false;
            AuditProgress = 100;
            IssueCount = result.Issues.Count;
            HasGeneratedAuditResult = true;
            IsAuditResultStale = false;
            LastErrorMessage = string.Empty;
            // The view switches to IssueSummary, which CanNavigateTo now allows because
            // IsAuditCompleted and HasGeneratedAuditResult are both true.
            CurrentStep = MainWorkflowStep.IssueSummary;
            // HasRuleExecutionFailures changes only the wording; the run still counts as completed
            // with its issues.
            FeedbackMessage = result.HasRuleExecutionFailures
                ? $"部分规则执行失败，其余规则已完成，共发现{IssueCount}项问题"
                : $"审核完成，共发现{IssueCount}项问题";
        }

        /// <summary>
        /// 标记审核已取消。
        /// </summary>
        public void CancelAudit()
        {
            // AuditProgress, IssueCount, IsAuditResultStale and CurrentStep keep their current
            // values.
            IsAuditing = false;
            IsAuditCompleted = false;
            IsAuditCancelled = true;
            HasGeneratedAuditResult = false;
            FeedbackMessage = "审核已取消";
        }

        /// <summary>
        /// 标记审核失败。
        /// </summary>
        public void FailAudit(string message)
        {
            // The given message is kept as LastErrorMessage while the feedback stays generic.
            // Progress and issue count keep their last values.
            IsAuditing = false;
            IsAuditCompleted = false;
            IsAuditCancelled = false;
            HasGeneratedAuditResult = false;
            LastErrorMessage = message;
            FeedbackMessage = "审核失败，详细信息已写入日志";
        }

        /// <summary>
        /// 进入导出准备状态；若已有导出任务处理中，则返回 false。
        /// </summary>
        public bool TryBeginExport()
        {
            // A second call while IsExporting is set only updates the feedback and returns false.
            // A caller that got false should not call EndExport, since that would clear the flag
            // of the export still running.
            if (IsExporting)
            {
                FeedbackMessage = "输出任务正在处理，请勿重复操作";
                return false;
            }

            IsExporting = true;
            FeedbackMessage = "正在生成审核结果";
            return true;
        }

        /// <summary>
        /// 结束导出状态。
        /// </summary>
        public void EndExport(bool succeeded, string? errorMessage = null)
        {
            // IsExporting is cleared in every case. On a failure with a blank errorMessage, the
            // feedback and error text keep their previous values.
            IsExporting = false;
            if (succeeded)
            {
                FeedbackMessage = "审核结果导出成功";
                LastErrorMessage = string.Empty;
            }
            else if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                LastErrorMessage = errorMessage;
                FeedbackMessage = "审核结果导出失败，详细信息已写入日志";
            }
        }

        /// <summary>
        /// 更新当前步骤的短反馈文本。
        /// </summary>
        public void SetFeedback(string message)
        {
            FeedbackMessage = message;
        }

        /// <summary>
        /// 将旧版步骤编号迁移到现在的步骤编号。
        /// </summary>
        public static MainWorkflowStep MigrateLegacyStep(int storedStep)
        {
            // Values below 4 are clamped to 0..3 and cast, and values of 4 or more map to
            // IssueSummary. For example, -2 gives step 0, 2 gives step 2 and 7 gives IssueSummary.
            return storedStep < 4
                ? (MainWorkflowStep)Math.Clamp(storedStep, 0, 3)
                : MainWorkflowStep.IssueSummary;
        }

        private void RuleProfile_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Any profile property change refreshes the saved and unsaved flags. Only a
            // RulesRevision change marks an existing completed result as stale.
            SynchronizeRuleState();
            if (e.PropertyName == nameof(RuleProfileViewModel.RulesRevision) && AuditResultStore.HasCompletedResult)
            {
                IsAuditResultStale = true;
                FeedbackMessage = "当前规则已修改，原审核结果可能已过期";
            }
        }

        private void DocumentImportStore_SelectedFileChanged(object? sender, EventArgs e)
        {
            // The audit result is re-read as well, so its flags match the store after the file
            // change. The feedback is set after the sync because it depends on
            // IsImportedFileValid.
            SynchronizeDocumentState();
            SynchronizeAuditResult();
            FeedbackMessage = IsImportedFileValid
                ? "已导入文件：" + ImportedFileName
                : "已清除导入文件";
        }

        private void AuditResultStore_ResultChanged(object? sender, EventArgs e)
        {
            SynchronizeAuditResult();
            // A completed stored result that arrives while no run is in progress is shown as an
            // opened history result, and the view jumps to IssueSummary.
            if (IsAuditCompleted && !IsAuditing)
            {
                CurrentStep = MainWorkflowStep.IssueSummary;
                FeedbackMessage = "已打开历史审核结果";
            }
        }

        private void SynchronizeRuleState()
        {
            IsRuleSaved = _ruleProfile.HasSavedCurrentProfile;
            HasUnsavedRuleChanges = _ruleProfile.HasUnsavedChanges;
            // Raised by hand because the profile name in StatusLine is not a field of this model.
            // Without this call, a name change alone would not refresh the status line.
            RaiseStatusProperties();
        }

        private void SynchronizeDocumentState()
        {
            // A non-blank path sets HasImportedWord even when the store reports no valid selected
            // file. The file name is filled only for a valid file; for example, a path ending in
            // reports\plan.docx shows plan.docx.
            HasImportedWord = !string.IsNullOrWhiteSpace(DocumentImportStore.SelectedFilePath);
            IsImportedFileValid = DocumentImportStore.HasSelectedFile;
            ImportedFileName = IsImportedFileValid
                ? System.IO.Path.GetFileName(DocumentImportStore.SelectedFilePath)
                : string.Empty;
        }

        private void SynchronizeAuditResult()
        {
            AuditRunResult? result = AuditResultStore.Current;
            // The completed flag and the generated-result flag both follow the store's
            // HasCompletedResult. A missing result gives zero issues and an empty error text.
            IsAuditCompleted = AuditResultStore.HasCompletedResult;
            IsAuditCancelled = result?.IsCancelled ?? false;
            HasGeneratedAuditResult = AuditResultStore.HasCompletedResult;
            IssueCount = result?.Issues.Count ?? 0;
            LastErrorMessage = result?.ErrorMessage ?? string.Empty;

            // Progress is forced to 100 only outside a live run, so the percentage of a running
            // audit is not overwritten.
            if (IsAuditCompleted && !IsAuditing)
            {
                AuditProgress = 100;
            }

            // With no stored result, the workflow returns to the not-audited state, and the stale
            // marker is cleared too. This runs after the assignments above, so it takes precedence
            // over them.
            if (result == null)
            {
                IsAuditCompleted = false;
                IsAuditCancelled = false;
                HasGeneratedAuditResult = false;
                AuditProgress = 0;
                IssueCount = 0;
                IsAuditResultStale = false;
            }
        }

        /// <summary>
        /// Passes on SetProperty's result so callers can see whether the value changed. The status
        /// texts are re-raised only on a real change.
        /// </summary>
        private bool SetWorkflowProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (!SetProperty(ref field, value, propertyName))
            {
                return false;
            }

            RaiseStatusProperties();
            return true;
        }

        /// <summary>
        /// CurrentStepName and StatusLine have no backing fields, so their change notifications
        /// must be raised by hand whenever one of their inputs changes.
        /// </summary>
        private void RaiseStatusProperties()
        {
            OnPropertyChanged(nameof(CurrentStepName));
            OnPropertyChanged(nameof(StatusLine));
        }

        private static string GetStepName(MainWorkflowStep step)
        {
            // Unknown step values fall back to the rule-settings name.
            return step switch
            {
                MainWorkflowStep.RuleSettings => "审核规则",
                MainWorkflowStep.DocumentImport => "导入方案",
                MainWorkflowStep.AuditProgress => "执行审核",
                MainWorkflowStep.IssueSummary => "问题汇总与输出",
                _ => "审核规则"
            };
        }
    }
}
