/*
 * Drives the output page. It reads the current audit result and the imported file from shared
 * stores, shows issue counts and default output file names, lets the user pick an output folder,
 * and runs the export through the coordinator asynchronously with progress reporting and
 * cancellation. On load, saved preferences are applied and then RefreshPageData runs. Edits to the
 * file-name boxes and the output checkboxes re-run UpdatePreview. The generate handler builds an
 * ExportRequest inside a TryBeginExport/EndExport bracket on the shared workflow. The saved
 * _lastExportResult and _lastOutputFolder then decide which open and copy buttons are enabled.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using ZenviRix.AuditSystem.Models;
using ZenviRix.AuditSystem.Services;
using ZenviRix.AuditSystem.ViewModels;
using Microsoft.Win32;

namespace ZenviRix.AuditSystem.Views;

public partial class OutputView : UserControl
{
    /// <summary>
    /// Shared workflow state: IsExporting gates the generate button, and TryBeginExport/EndExport
    /// bracket each export run.
    /// </summary>
    private readonly MainWorkflowViewModel _workflow;
    private readonly ResultExportCoordinator _coordinator = new();
    private readonly OutputFileNameService _pathService = new();
    /// <summary>
    /// Non-null only from the start of an export until its finally block. UpdateOutputFolderDisplay
    /// also reads it as the "export running" flag.
    /// </summary>
    private CancellationTokenSource? _exportCancellation;
    /// <summary>
    /// Outcome of the most recent export. The open-file buttons and the copy-error button read it,
    /// and ResetResultState clears it when the source file changes.
    /// </summary>
    private ExportResult? _lastExportResult;
    /// <summary>
    /// Folder picked in the dialog, persisted as LastCustomDirectory. It is used only while the
    /// source-folder checkbox is unchecked.
    /// </summary>
    private string _manualOutputFolder = string.Empty;
    /// <summary>
    /// Source path last shown on the page. A change in this path triggers new default file names,
    /// and while it is empty UpdatePreview does nothing.
    /// </summary>
    private string _lastSourceFilePath = string.Empty;
    /// <summary>
    /// Set only after ExportAsync returns; the "open generated folder" button opens this path.
    /// </summary>
    private string _lastOutputFolder = string.Empty;
    /// <summary>
    /// Wires every control handler. Any change to a file-name box or an output checkbox recomputes
    /// the previewed names.
    /// </summary>
    public OutputView(MainWorkflowViewModel workflow)
    {
        _workflow = workflow;
        InitializeComponent();
        // WPF can raise Loaded again when the control re-enters the visual tree, so preferences
        // are reloaded and the page refreshed each time.
        Loaded += OutputView_Loaded;
        SelectOutputFolderButton.Click += SelectOutputFolderButton_Click;
        GenerateOutputButton.Click += GenerateOutputButton_Click;
        CancelOutputButton.Click += CancelOutputButton_Click;
        OpenAuditHistoryButton.Click += OpenAuditHistoryButton_Click;
        OpenLogFolderButton.Click += OpenLogFolderButton_Click;
        OpenGeneratedFolderButton.Click += (_, _) => OpenExistingPath(_lastOutputFolder, "输出文件夹");
        OpenCommentResultButton.Click += (_, _) => OpenResultFile(ExportFileKind.CommentWord);
        OpenWordSummaryResultButton.Click += (_, _) => OpenResultFile(ExportFileKind.WordSummary);
        OpenExcelSummaryResultButton.Click += (_, _) => OpenResultFile(ExportFileKind.ExcelSummary);
        OpenHtmlSummaryResultButton.Click += (_, _) => OpenResultFile(ExportFileKind.HtmlSummary);
        CopyExportErrorButton.Click += CopyExportErrorButton_Click;
        UseSourceFolderCheckBox.Checked += UseSourceFolderCheckBox_Changed;
        UseSourceFolderCheckBox.Unchecked += UseSourceFolderCheckBox_Changed;
        CommentFileNameTextBox.TextChanged += (_, _) => UpdatePreview();
        SummaryWordFileNameTextBox.TextChanged += (_, _) => UpdatePreview();
        SummaryExcelFileNameTextBox.TextChanged += (_, _) => UpdatePreview();
        SummaryHtmlFileNameTextBox.TextChanged += (_, _) => UpdatePreview();
        CreateCommentDocumentCheckBox.Checked += (_, _) => UpdatePreview();
        CreateCommentDocumentCheckBox.Unchecked += (_, _) => UpdatePreview();
        CreateSummaryWordCheckBox.Checked += (_, _) => UpdatePreview();
        CreateSummaryWordCheckBox.Unchecked += (_, _) => UpdatePreview();
        CreateSummaryExcelCheckBox.Checked += (_, _) => UpdatePreview();
        CreateSummaryExcelCheckBox.Unchecked += (_, _) => UpdatePreview();
        CreateSummaryHtmlCheckBox.Checked += (_, _) => UpdatePreview();
        CreateSummaryHtmlCheckBox.Unchecked += (_, _) => UpdatePreview();
    }
    private void OutputView_Loaded(object sender, RoutedEventArgs e)
    {
        OutputPreferences preferences = OutputPreferencesService.Load();
        _manualOutputFolder = preferences.LastCustomDirectory;
        // A blank saved author falls back to the default author name. SavePreferences stores the
        // same default, so a blank box never persists.
        CommentAuthorTextBox.Text = string.IsNullOrWhiteSpace(preferences.CommentAuthor) ? "文档审核" : preferences.CommentAuthor;
        DetailedCommentModeRadioButton.IsChecked = preferences.UseDetailedComments;
        SimpleCommentModeRadioButton.IsChecked = !preferences.UseDetailedComments;
        RefreshPageData();
    }
    /// <summary>
    /// Prefers the audit result's source path and falls back to the import store's selection. With
    /// neither, the page resets to its empty state and generation is disabled.
    /// </summary>
    private void RefreshPageData()
    {
        AuditRunResult? result = AuditResultStore.Current;
        string sourcePath = result?.SourceFilePath ?? DocumentImportStore.SelectedFilePath;
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            _lastSourceFilePath = string.Empty;
            ResetResultState();
            SourceFileNameText.Text = "尚未导入技术方案";
            OutputIssueCountText.Text = "0";
            OutputLocationSummaryText.Text = "精准 0 · 未定位 0 · 失败规则 0";
            CommentMappingSummaryText.Text = "批注尚未生成";
            OutputStatusText.Text = "等待审核";
            OutputFolderTextBox.Text = "尚未选择输出文件夹";
            GenerateOutputButton.IsEnabled = false;
            return;
        }
        SourceFileNameText.Text = Path.GetFileName(sourcePath);
        OutputIssueCountText.Text = (result?.Issues.Count ?? 0).ToString();
        // A file may be imported with no result yet; all three counts are then 0 rather than
        // computed.
        int preciselyLocated = result == null ? 0 : result.Issues.Count(ExportPresentation.IsPreciselyLocatedForOutput);
        int unlocated = result == null ? 0 : ExportPresentation.UnlocatedCount(result);
        int failedRules = result == null ? 0 : ExportPresentation.FailedRuleCount(result);
        OutputLocationSummaryText.Text = $"精准 {preciselyLocated} · 未定位 {unlocated} · 失败规则 {failedRules}";
        CommentExportStatistics? stats = result?.LastCommentExportStatistics;
        CommentMappingSummaryText.Text = stats == null ? "批注尚未生成" : $"问题 {stats.TotalIssueCount} · 批注气泡 {stats.CommentBubbleCount} · " + $"合并 {stats.MergedIssueCount} · 未定位附录 {stats.UnlocatedAppendixCount} · " + $"失败 {stats.FailedIssueCount}";
        OutputStatusText.Text = AuditResultStore.HasCompletedResult ? "可生成" : "等待审核";
        // Generation is possible only with a completed result and no export already running in the
        // workflow.
        GenerateOutputButton.IsEnabled = AuditResultStore.HasCompletedResult && !_workflow.IsExporting;
        // Default names are rewritten only when the path changes, compared case-insensitively, so
        // user-edited names survive a refresh for the same file. For example, a source "Plan.DOCM"
        // gets a comment file "Plan" + suffix + ".docm"; any other extension, such as ".doc", gets
        // ".docx". A new file also discards the previous export's results.
        if (!string.Equals(_lastSourceFilePath, sourcePath, StringComparison.OrdinalIgnoreCase))
        {
            ResetResultState();
            _lastSourceFilePath = sourcePath;
            string fileName = Path.GetFileNameWithoutExtension(sourcePath);
            string extension = Path.GetExtension(sourcePath).Equals(".docm", StringComparison.OrdinalIgnoreCase) ? ".docm" : ".docx";
            CommentFileNameTextBox.Text = fileName + "_审核批注版" + extension;
            SummaryWordFileNameTextBox.Text = fileName + "_问题汇总.docx";
            SummaryExcelFileNameTextBox.Text = fileName + "_问题汇总.xlsx";
            SummaryHtmlFileNameTextBox.Text = fileName + "_问题汇总浏览版.html";
        }
        UpdateOutputFolderDisplay();
        UpdatePreview();
    }
    private void UseSourceFolderCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        UpdateOutputFolderDisplay();
    }
    private void UpdateOutputFolderDisplay()
    {
        bool useSourceFolder = UseSourceFolderCheckBox.IsChecked == true;
        // The folder picker is disabled when the source folder is used or while an export is
        // running, since _exportCancellation is non-null then.
        SelectOutputFolderButton.IsEnabled = !useSourceFolder && _exportCancellation == null;
        string folder = GetSelectedOutputFolder();
        if (string.IsNullOrWhiteSpace(folder))
        {
            OutputFolderTextBox.Text = "尚未选择输出文件夹";
            return;
        }
        try
        {
            // If the path service throws, the catch shows a generic label for the current mode
            // instead of the folder name.
            OutputFolderTextBox.Text = _pathService.GetDisplayDirectoryName(folder, useSourceFolder);
        }
        catch
        {
            OutputFolderTextBox.Text = useSourceFolder ? "原文件所在文件夹" : "已选择自定义文件夹";
        }
    }
    /// <summary>
    /// Shows the names the files would get, built by NormalizeFileName from the typed text with the
    /// base name, suffix and extension as inputs. Unchecked outputs show a placeholder instead. The
    /// request still sends the raw box text, not this preview.
    /// </summary>
    private void UpdatePreview()
    {
        if (!IsInitialized || string.IsNullOrWhiteSpace(_lastSourceFilePath))
        {
            return;
        }
        string baseName = Path.GetFileNameWithoutExtension(_lastSourceFilePath);
        string sourceExtension = Path.GetExtension(_lastSourceFilePath).Equals(".docm", StringComparison.OrdinalIgnoreCase) ? ".docm" : ".docx";
        CommentPreviewFileNameText.Text = CreateCommentDocumentCheckBox.IsChecked == true ? OutputFileNameService.NormalizeFileName(CommentFileNameTextBox.Text, baseName, "_审核批注版", sourceExtension) : "当前未勾选生成";
        WordSummaryPreviewFileNameText.Text = CreateSummaryWordCheckBox.IsChecked == true ? OutputFileNameService.NormalizeFileName(SummaryWordFileNameTextBox.Text, baseName, "_问题汇总", ".docx") : "当前未勾选生成";
        ExcelSummaryPreviewFileNameText.Text = CreateSummaryExcelCheckBox.IsChecked == true ? OutputFileNameService.NormalizeFileName(SummaryExcelFileNameTextBox.Text, baseName, "_问题汇总", ".xlsx") : "当前未勾选生成";
        HtmlSummaryPreviewFileNameText.Text = CreateSummaryHtmlCheckBox.IsChecked == true ? OutputFileNameService.NormalizeFileName(SummaryHtmlFileNameTextBox.Text, baseName, "_问题汇总浏览版", ".html") : "当前未勾选生成";
    }
    private void OpenAuditHistoryButton_Click(object sender, RoutedEventArgs e)
    {
        Dialogs.AuditHistoryWindow dialog = new() { Owner = Window.GetWindow(this) };
        // Only an accepted dialog moves the workflow to the issue summary step and reloads this
        // page from the stores.
        if (dialog.ShowDialog() == true)
        {
            _workflow.SetCurrentStep(MainWorkflowStep.IssueSummary);
            RefreshPageData();
        }
    }
    private static void OpenLogFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // The log directory is created first if missing, so the button does not silently do
        // nothing.
        OpenExistingPath(AppLogService.LogDirectoryPath, "日志目录", createDirectory: true);
    }
    private void SelectOutputFolderButton_Click(object sender, RoutedEventArgs e)
    {
        OpenFolderDialog dialog = new() { Title = "选择审核结果输出文件夹" };
        // The dialog starts in the last manual folder, otherwise in the source file's folder, and
        // only if that directory exists. Cancelling the dialog leaves the current folder
        // unchanged.
        string initialDirectory = string.IsNullOrWhiteSpace(_manualOutputFolder) ? Path.GetDirectoryName(_lastSourceFilePath) ?? string.Empty : _manualOutputFolder;
        if (Directory.Exists(initialDirectory))
        {
            dialog.InitialDirectory = initialDirectory;
        }
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        _manualOutputFolder = dialog.FolderName;
        // A picked folder is persisted immediately, not just when an export starts.
        SavePreferences();
        UpdateOutputFolderDisplay();
    }
    /// <summary>
    /// The checks run in order: a completed result, at least one output, issues present if a
    /// comment document is wanted, a folder, and no running export. Each failure shows an inline
    /// error and returns. All of them return before TryBeginExport, so none of them owes an
    /// EndExport call.
    /// </summary>
    private async void GenerateOutputButton_Click(object sender, RoutedEventArgs e)
    {
        AuditRunResult? result = AuditResultStore.Current;
        if (result == null || !AuditResultStore.HasCompletedResult)
        {
            ShowInlineMessage("请先完成技术方案审核，再生成审核结果。", isError: true);
            return;
        }
        bool createComment = CreateCommentDocumentCheckBox.IsChecked == true;
        bool createWord = CreateSummaryWordCheckBox.IsChecked == true;
        bool createExcel = CreateSummaryExcelCheckBox.IsChecked == true;
        bool createHtml = CreateSummaryHtmlCheckBox.IsChecked == true;
        if (!createComment && !createWord && !createExcel && !createHtml)
        {
            ShowInlineMessage("请至少勾选一种输出内容。", isError: true);
            return;
        }
        // The comment document needs at least one issue to write, while the summaries may be
        // produced with zero issues.
        if (createComment && result.Issues.Count == 0)
        {
            ShowInlineMessage("当前没有审核问题，Word批注版没有可写入内容。请取消批注版，或只生成Word/Excel汇总。", isError: true);
            return;
        }
        string outputFolder = GetSelectedOutputFolder();
        if (string.IsNullOrWhiteSpace(outputFolder))
        {
            ShowInlineMessage("请选择有效的输出文件夹。", isError: true);
            return;
        }
        if (!_workflow.TryBeginExport())
        {
            ShowInlineMessage("已有导出任务正在运行，请等待或先取消。", isError: true);
            return;
        }
        // Captures the UI values at click time; later edits to the page do not affect the running
        // export.
        ExportRequest request = new() { AuditResult = result, OutputDirectory = outputFolder, UseSourceDirectory = UseSourceFolderCheckBox.IsChecked == true, CreateCommentDocument = createComment, CreateWordSummary = createWord, CreateExcelSummary = createExcel, CreateHtmlSummary = createHtml, ProjectName = AuditRuleStore.Current.Basic.ProjectName, RuleProfileName = IssueSummaryView.GetCurrentRuleProfileName(), EntityQueryEnabled = AuditRuleStore.Current.Entity.EnableEntityDetection, CommentFileName = CommentFileNameTextBox.Text, WordSummaryFileName = SummaryWordFileNameTextBox.Text, ExcelSummaryFileName = SummaryExcelFileNameTextBox.Text, HtmlSummaryFileName = SummaryHtmlFileNameTextBox.Text, CommentAuthor = CommentAuthorTextBox.Text, UseDetailedComments = DetailedCommentModeRadioButton.IsChecked == true, MergeSameLocationIssues = MergeSameLocationIssuesCheckBox.IsChecked == true };
        // Preferences are saved before the export, so they persist even if it fails.
        SavePreferences();
        _exportCancellation = new CancellationTokenSource();
        SetExportingState(exporting: true);
        // Progress<T> created on the UI thread posts its callbacks back to that thread, so the
        // handler can touch controls directly.
        Progress<ExportProgressInfo> progress = new(info =>
        {
            OutputProgressBar.Value = info.Percentage;
            OutputProgressText.Text = info.CurrentOperation;
            OutputProgressText.Foreground = (System.Windows.Media.Brush)FindResource("SecondaryTextBrush");
        });
        try
        {
            // Once ExportAsync returns, the folder and the result buttons are updated whatever the
            // outcome, so partial successes can still be opened.
            _lastExportResult = await _coordinator.ExportAsync(request, progress, _exportCancellation.Token);
            _lastOutputFolder = outputFolder;
            RefreshResultButtons();
            // Cancellation can surface as a WasCancelled result or as an
            // OperationCanceledException. Both end the export with the same reason and status.
            if (_lastExportResult.WasCancelled)
            {
                _workflow.EndExport(false, "用户取消");
                OutputStatusText.Text = "已取消";
                ShowInlineMessage($"已取消生成；成功完成 {_lastExportResult.SuccessCount} 个文件，未完成的临时文件已清理。", isError: false);
            }
            else if (_lastExportResult.Succeeded)
            {
                _workflow.EndExport(true, null);
                OutputStatusText.Text = "生成成功";
                ExportFileResult? commentFile = _lastExportResult.Find(ExportFileKind.CommentWord);
                // The mapping detail is appended only when the comment document succeeded. The
                // issue count is read from the store at this moment.
                string commentMapping = commentFile?.Succeeded == true ? $" 审核发现：{AuditResultStore.Current?.Issues.Count ?? 0}项问题；" + $"生成批注：{commentFile.CommentBubbleCount}个；" + $"其中合并问题：{commentFile.MergedIssueCount}项；" + $"未定位附录：{commentFile.UnlocatedAppendixCount}项；" + $"失败：{commentFile.FailedIssueCount}项。" : string.Empty;
                if (commentFile?.Succeeded == true)
                {
                    CommentMappingSummaryText.Text = $"问题 {AuditResultStore.Current?.Issues.Count ?? 0} · 批注气泡 {commentFile.CommentBubbleCount} · " + $"合并 {commentFile.MergedIssueCount} · 未定位附录 {commentFile.UnlocatedAppendixCount} · " + $"失败 {commentFile.FailedIssueCount}";
                }
                ShowInlineMessage($"生成完成，共成功生成 {_lastExportResult.SuccessCount} 个文件。{commentMapping}", isError: false);
                OpenRequestedResults(_lastExportResult, outputFolder);
            }
            else
            {
                _workflow.EndExport(false, "部分或全部文件生成失败");
                // Any success makes the status "partial" instead of "failed". The modal error box
                // appears only when no file was produced.
                OutputStatusText.Text = _lastExportResult.SuccessCount > 0 ? "部分成功" : "生成失败";
                ShowInlineMessage($"成功 {_lastExportResult.SuccessCount} 个，失败 {_lastExportResult.FailureCount} 个。请查看页面结果或复制错误详情。", isError: true);
                if (_lastExportResult.SuccessCount == 0)
                {
                    MessageBox.Show("审核结果未能生成。请关闭占用的Word或Excel文件、确认输出目录可写后重试。", "生成失败", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        catch (OperationCanceledException)
        {
            _workflow.EndExport(false, "用户取消");
            OutputStatusText.Text = "已取消";
            ShowInlineMessage("生成已取消，临时文件已清理。", isError: false);
        }
        catch (Exception ex)
        {
            // Any other exception is logged in full, but only a sanitized message is shown on the
            // page.
            AppLogService.WriteError("结果导出协调器启动失败。", ex);
            _workflow.EndExport(false, ex.Message);
            OutputStatusText.Text = "生成失败";
            ShowInlineMessage(AppLogService.SanitizeForDisplay(ex.Message), isError: true);
            MessageBox.Show("无法开始生成审核结果。请检查原文件和输出目录后重试。", "生成失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // The token source is cleared before SetExportingState(false). SetExportingState calls
            // UpdateOutputFolderDisplay, which sees null and re-enables the folder picker.
            _exportCancellation?.Dispose();
            _exportCancellation = null;
            SetExportingState(exporting: false);
        }
    }
    /// <summary>
    /// Only signals the token and disables itself against repeat clicks. Status and cleanup are
    /// handled in the generate handler when ExportAsync returns or throws. The null-conditional
    /// call covers a click with no export running.
    /// </summary>
    private void CancelOutputButton_Click(object sender, RoutedEventArgs e)
    {
        CancelOutputButton.IsEnabled = false;
        OutputProgressText.Text = "正在取消并清理未完成文件……";
        _exportCancellation?.Cancel();
    }
    private void SetExportingState(bool exporting)
    {
        OutputSettingsPanel.IsEnabled = !exporting;
        GenerateOutputButton.IsEnabled = !exporting && AuditResultStore.HasCompletedResult;
        CancelOutputButton.IsEnabled = exporting;
        // After an export, the progress bar stays visible as long as a last result exists.
        OutputProgressBar.Visibility = exporting || _lastExportResult != null ? Visibility.Visible : Visibility.Collapsed;
        if (exporting)
        {
            GenerateOutputButton.Content = "正在生成……";
            OutputStatusText.Text = "正在生成";
            OutputProgressBar.Value = 1;
            OutputProgressText.Text = "正在准备输出文件……";
            OutputProgressText.Foreground = (System.Windows.Media.Brush)FindResource("SecondaryTextBrush");
        }
        else
        {
            GenerateOutputButton.Content = "生成审核结果";
            UpdateOutputFolderDisplay();
        }
    }
    private string GetSelectedOutputFolder()
    {
        // Returns either the source file's folder or the manual folder. Callers treat an empty or
        // whitespace value as "no folder selected".
        return UseSourceFolderCheckBox.IsChecked == true ? Path.GetDirectoryName(_lastSourceFilePath) ?? string.Empty : _manualOutputFolder;
    }
    private void SavePreferences()
    {
        // The author is trimmed, and a blank author is stored as the default name.
        OutputPreferences preferences = new() { LastCustomDirectory = _manualOutputFolder, CommentAuthor = string.IsNullOrWhiteSpace(CommentAuthorTextBox.Text) ? "文档审核" : CommentAuthorTextBox.Text.Trim(), UseDetailedComments = DetailedCommentModeRadioButton.IsChecked == true };
        OutputPreferencesService.Save(preferences);
    }
    /// <summary>
    /// Checks the disk every time, so a file deleted or moved after export leaves its button
    /// disabled on the next refresh.
    /// </summary>
    private void RefreshResultButtons()
    {
        OpenCommentResultButton.IsEnabled = FileExists(ExportFileKind.CommentWord);
        OpenWordSummaryResultButton.IsEnabled = FileExists(ExportFileKind.WordSummary);
        OpenExcelSummaryResultButton.IsEnabled = FileExists(ExportFileKind.ExcelSummary);
        OpenHtmlSummaryResultButton.IsEnabled = FileExists(ExportFileKind.HtmlSummary);
        OpenGeneratedFolderButton.IsEnabled = Directory.Exists(_lastOutputFolder);
        CopyExportErrorButton.IsEnabled = !string.IsNullOrWhiteSpace(_lastExportResult?.ErrorDetails);
    }
    private void ResetResultState()
    {
        _lastExportResult = null;
        _lastOutputFolder = string.Empty;
        OutputProgressBar.Value = 0;
        OutputProgressBar.Visibility = Visibility.Collapsed;
        OutputProgressText.Text = "等待生成";
        CommentMappingSummaryText.Text = "批注尚未生成";
        OutputProgressText.Foreground = (System.Windows.Media.Brush)FindResource("SecondaryTextBrush");
        RefreshResultButtons();
    }
    private bool FileExists(ExportFileKind kind)
    {
        string? path = _lastExportResult?.Find(kind)?.FullPath;
        // False when there is no result, no entry of that kind, no path, or the file is gone.
        return !string.IsNullOrWhiteSpace(path) && File.Exists(path);
    }
    private void OpenResultFile(ExportFileKind kind)
    {
        ExportFileResult? file = _lastExportResult?.Find(kind);
        // With no result or entry, the path is empty, and OpenExistingPath returns silently
        // without showing a message.
        OpenExistingPath(file?.FullPath ?? string.Empty, file?.DisplayName ?? "输出文件");
    }
    private void CopyExportErrorButton_Click(object sender, RoutedEventArgs e)
    {
        // Copies ErrorDetails as the export result provides it. Nothing is copied or shown when it
        // is blank.
        string details = _lastExportResult?.ErrorDetails ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(details))
        {
            Clipboard.SetText(details);
            ShowInlineMessage("错误详情已复制，内容已移除用户名、电脑名和完整路径。", isError: false);
        }
    }
    /// <summary>
    /// Called only after a fully successful export. The comment document is opened only if
    /// requested and present on disk.
    /// </summary>
    private void OpenRequestedResults(ExportResult result, string outputFolder)
    {
        if (OpenCommentDocumentCheckBox.IsChecked == true)
        {
            string? commentPath = result.Find(ExportFileKind.CommentWord)?.FullPath;
            if (!string.IsNullOrWhiteSpace(commentPath) && File.Exists(commentPath))
            {
                OpenExistingPath(commentPath, "Word审核批注版");
            }
        }
        if (OpenOutputFolderCheckBox.IsChecked == true)
        {
            OpenExistingPath(outputFolder, "输出文件夹");
        }
    }
    /// <summary>
    /// Messages share the progress text line: a message replaces the progress text, and a later
    /// progress report replaces the message.
    /// </summary>
    private void ShowInlineMessage(string message, bool isError)
    {
        OutputProgressText.Text = message;
        OutputProgressText.Foreground = isError ? (System.Windows.Media.Brush)FindResource("DangerBrush") : (System.Windows.Media.Brush)FindResource("SecondaryTextBrush");
    }

    /// <summary>
    /// Opens a file or folder through its shell association. A path that does not exist returns
    /// silently. Failures to create or start are logged as warnings and reported to the user. Being
    /// static, it also serves the static log-folder handler.
    /// </summary>
    private static void OpenExistingPath(string path, string displayName, bool createDirectory = false)
    {
        try
        {
            if (createDirectory && !string.IsNullOrWhiteSpace(path))
            {
                Directory.CreateDirectory(path);
            }
            if (!File.Exists(path) && !Directory.Exists(path))
            {
                return;
            }
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLogService.WriteWarning($"无法打开{displayName}：{ex.Message}", null);
            MessageBox.Show($"无法打开{displayName}，请确认文件仍存在且未被其他程序锁定。", "无法打开", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
