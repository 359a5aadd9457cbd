/*
 * Shows the current audit result as a filterable issue list with summary counts and a detail pane,
 * and exports it as a Word copy with comments, an offline HTML summary, or a CSV file. Each load
 * rebuilds the rows from AuditResultStore.Current, groups them into category filter items, and
 * wraps them in a collection view whose filter reads the four filter fields below. Every filter
 * change refreshes that view, and UpdateFilteredState then keeps the grid selection, the
 * empty-state panel and the detail pane consistent with what is visible. The Word and HTML exports
 * must claim the workflow's export slot with TryBeginExport and release it with EndExport, so only
 * one export runs at a time.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using ZenviRix.AuditSystem.Helpers;
using ZenviRix.AuditSystem.Models;
using ZenviRix.AuditSystem.ViewModels;
using ZenviRix.AuditSystem.Services;
using ZenviRix.AuditSystem.Word;

namespace ZenviRix.AuditSystem.Views;

public partial class IssueSummaryView : UserControl
{
    /// <summary>
    /// Rows for the current result, sorted by issue sequence; the grid reads them through
    /// _issueView, and the CSV export reads them directly.
    /// </summary>
    private readonly ObservableCollection<IssueSummaryRow> _issueRows = [];
    /// <summary>
    /// Category list entries: an "all" entry with an empty Category first, then one entry per
    /// category label.
    /// </summary>
    private readonly ObservableCollection<CategoryFilterItem> _categoryItems = [];
    private readonly MainWorkflowViewModel _workflow;
    /// <summary>
    /// Stays null while no valid result is loaded. The filter and count logic then falls back to
    /// _issueRows, which is empty in that state.
    /// </summary>
    private ICollectionView? _issueView;
    /// <summary>
    /// These flags block re-entry into their export handlers while an export is running. The two
    /// async handlers set them only after the save dialog has been accepted and the workflow export
    /// slot has been claimed.
    /// </summary>
    private bool _isGeneratingCommentedWord;
    private bool _isGeneratingHtmlSummary;
    private bool _isExportingSummary;
    /// <summary>
    /// Controls whether the detail panel or the collapsed hint is visible. A successful load and a
    /// click on any count card set it to true.
    /// </summary>
    private bool _detailsExpanded;

    /// <summary>
    /// An empty string in any of these filter fields means that filter is off.
    /// </summary>
    private string _selectedCategory = string.Empty;
    private string _selectedSeverity = string.Empty;
    private string _selectedLocationStatus = string.Empty;
    private string _searchText = string.Empty;

    public IssueSummaryView(MainWorkflowViewModel workflow)
    {
        _workflow = workflow;
        InitializeComponent();
        // 审核结果视图保留审核执行后的输出面板能力。
        OutputHost.Content = new OutputView(_workflow);
        // The view reloads on every Loaded event, so it picks up a result that was produced while
        // it was not shown.
        Loaded += IssueSummaryView_Loaded;
        // A result stored while this page is shown (e.g. restored from the audit history) reloads it.
        AuditResultStore.ResultChanged += (_, _) => UiThreadDispatcher.Run(() =>
        {
            // Results stored while the view is unloaded are ignored here. The next Loaded event
            // picks them up instead.
            if (IsLoaded)
            {
                LoadAuditResult();
            }
        });
    }

    private void IssueSummaryView_Loaded(object sender, RoutedEventArgs e)
    {
        LoadAuditResult();
    }

    private void LoadAuditResult()
    {
        // All previous state is dropped first, so the list and categories never mix rows from two
        // results.
        _issueRows.Clear();
        _categoryItems.Clear();
        _issueView = null;
        UpdateIssueDetailsVisibility();

        var result = AuditResultStore.Current;
        // A missing, unfinished, cancelled or failed result is shown as "no result", with zero
        // counts and only the "all" category entry.
        if (result is null || !result.IsCompleted || result.IsCancelled ||
            !string.IsNullOrWhiteSpace(result.ErrorMessage))
        {
            UpdateSummaryCounts([]);
            BuildCategoryItems();
            IssueDataGrid.ItemsSource = _issueRows;
            ShowEmptyState("暂无审核结果", "请先完成技术方案审核。");
            ClearIssueDetails();
            UpdateDirectOutputAvailability(null);
            return;
        }

        // Rows are created in Sequence order, which is the order used for the grid and the CSV
        // export.
        foreach (var issue in result.Issues.OrderBy(issue => issue.Sequence))
        {
            _issueRows.Add(new IssueSummaryRow(issue));
        }

        UpdateSummaryCounts(result.Issues);
        BuildCategoryItems();

        _issueView = CollectionViewSource.GetDefaultView(_issueRows);
        // The filter is attached to the default view of _issueRows, so the grid sees only the rows
        // FilterIssue accepts after each Refresh.
        _issueView.Filter = FilterIssue;
        _detailsExpanded = true;
        UpdateIssueDetailsVisibility();

        IssueDataGrid.ItemsSource = _issueView;

        // Resetting the selectors raises their SelectionChanged handlers only when the index
        // actually changes. The explicit ApplyFilters call below therefore still runs the filter
        // when every selector was already at index 0.
        SeverityComboBox.SelectedIndex = 0;
        LocationStatusComboBox.SelectedIndex = 0;
        CategoryListBox.SelectedIndex = 0;
        ApplyFilters();
        UpdateDirectOutputAvailability(result);
    }
    private void UpdateDirectOutputAvailability(AuditRunResult? result)
    {
        // This uses the same validity test as LoadAuditResult. Both buttons also stay disabled
        // while this view or the workflow is exporting.
        bool isAvailable = result is not null &&
            result.IsCompleted &&
            !result.IsCancelled &&
            string.IsNullOrWhiteSpace(result.ErrorMessage);

        AuditCompletionStatusText.Text = isAvailable
            ? $"审核完成，已发现{result!.Issues.Count}项问题"
            : "等待审核完成";
        GenerateCommentedWordButton.ToolTip = isAvailable && result!.Issues.Count == 0
            ? "本次审核未发现需要生成批注的问题"
            : isAvailable ? "根据当前审核结果生成Word批注副本" : "请先完成审核";
        GenerateHtmlSummaryButton.ToolTip = isAvailable
            ? "根据当前审核结果生成离线问题汇总网页"
            : "请先完成审核";

        // The Word copy needs at least one issue to comment on, while the HTML summary can also be
        // produced for a result with zero issues.
        GenerateCommentedWordButton.IsEnabled = isAvailable &&
            result!.Issues.Count > 0 &&
            !_isGeneratingCommentedWord &&
            !_workflow.IsExporting;
        GenerateHtmlSummaryButton.IsEnabled = isAvailable &&
            !_isGeneratingHtmlSummary &&
            !_workflow.IsExporting;
    }

    /// <summary>
    /// A count card's Tag selects the matching severity filter, and the search and category filters
    /// are reset. For example, Tag "Format" sets SeverityComboBox to index 2, and an unknown or
    /// missing Tag selects index 0. This relies on the combo box items being in the order all,
    /// Serious, Format, Tip.
    /// </summary>
    private void IssueCountCard_Click(object sender, RoutedEventArgs e)
    {
        string target = (sender as Button)?.Tag?.ToString() ?? "All";
        _detailsExpanded = true;
        UpdateIssueDetailsVisibility();
        SearchTextBox.Clear();
        CategoryListBox.SelectedIndex = 0;
        SeverityComboBox.SelectedIndex = target switch
        {
            "Serious" => 1,
            "Format" => 2,
            "Tip" => 3,
            _ => 0
        };
        ApplyFilters();
    }

    private void CollapseIssueDetailsButton_Click(object sender, RoutedEventArgs e)
    {
        _detailsExpanded = false;
        UpdateIssueDetailsVisibility();
    }

    private void UpdateIssueDetailsVisibility()
    {
        // The method returns quietly when the named panel elements are not available yet, so it
        // can be called safely at any point.
        if (IssueDetailsPanel == null ||
            IssueDetailsCollapsedHint == null)
        {
            return;
        }

        IssueDetailsPanel.Visibility = _detailsExpanded ? Visibility.Visible : Visibility.Collapsed;
        IssueDetailsCollapsedHint.Visibility = _detailsExpanded ? Visibility.Collapsed : Visibility.Visible;
    }

    private void UpdateSummaryCounts(IEnumerable<AuditIssue> issues)
    {
        // The issues are materialized once because they are counted several times below.
        var issueList = issues.ToList();
        // The total card counts NotLocated and Low confidence as "unlocated". The
        // separate unlocated card uses ExportPresentation.IsUnlocatedForOutput instead, so the two
        // numbers can differ.
        int unlocated = issueList.Count(issue => issue.Confidence is LocationConfidence.NotLocated or LocationConfidence.Low);
        // For example, 5 issues of which 2 are NotLocated or Low produce the text "5（未定位2）", and 0
        // unlocated issues produce just "5".
        TotalIssueCountTextBlock.Text = unlocated > 0
            ? $"{issueList.Count}（未定位{unlocated}）"
            : issueList.Count.ToString();
        SeriousIssueCountTextBlock.Text = issueList.Count(issue => issue.Severity == AuditIssueSeverity.Serious).ToString();
        FormatIssueCountTextBlock.Text = issueList.Count(issue => issue.Severity == AuditIssueSeverity.Format).ToString();
        TipIssueCountTextBlock.Text = issueList.Count(issue => issue.Severity == AuditIssueSeverity.Tip).ToString();
        PreciseIssueCountTextBlock.Text = issueList.Count(ExportPresentation.IsPreciselyLocatedForOutput).ToString();
        UnlocatedIssueCountTextBlock.Text = issueList.Count(ExportPresentation.IsUnlocatedForOutput).ToString();
        // The failed-rule count comes from the stored result rather than from the issues argument,
        // and it shows 0 when nothing is stored.
        var result = AuditResultStore.Current;
        FailedRuleCountTextBlock.Text = result is null
            ? "0"
            : ExportPresentation.FailedRuleCount(result).ToString();
    }

    /// <summary>
    /// This expects _categoryItems to have been cleared beforehand; LoadAuditResult does that
    /// before every call.
    /// </summary>
    private void BuildCategoryItems()
    {
        _categoryItems.Add(new CategoryFilterItem
        {
            Category = string.Empty,
            DisplayText = $"全部问题  {_issueRows.Count}"
        });

        // Rows with a blank category are grouped under the same fallback label that FilterIssue
        // uses, so selecting that entry matches exactly those rows. Grouping is case-sensitive,
        // but FilterIssue compares case-insensitively, so labels that differ only in case match
        // each other's rows.
        foreach (var group in _issueRows
            .GroupBy(row => string.IsNullOrWhiteSpace(row.Category) ? "其他问题" : row.Category)
            .OrderBy(group => group.Key))
        {
            _categoryItems.Add(new CategoryFilterItem
            {
                Category = group.Key,
                DisplayText = $"{group.Key}  {group.Count()}"
            });
        }

        CategoryListBox.ItemsSource = _categoryItems;
    }

    private void CategoryListBox_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        _selectedCategory = CategoryListBox.SelectedItem is CategoryFilterItem item
            ? item.Category
            : string.Empty;
        ApplyFilters();
    }

    private void SeverityComboBox_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        // A selected value that is not a string turns the severity filter off.
        _selectedSeverity = SeverityComboBox.SelectedValue as string ?? string.Empty;
        ApplyFilters();
    }

    private void LocationStatusComboBox_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        _selectedLocationStatus = LocationStatusComboBox.SelectedValue as string ?? string.Empty;
        ApplyFilters();
    }

    private void SearchTextBox_TextChanged(
        object sender,
        TextChangedEventArgs e)
    {
        // The search text is trimmed, so a search made only of spaces turns the search filter off.
        _searchText = SearchTextBox.Text.Trim();
        ApplyFilters();
    }

    private void ClearFilterButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting the selectors raises their handlers only when the index changes. The fields are
        // therefore also reset explicitly before a single final refresh.
        SearchTextBox.Clear();
        SeverityComboBox.SelectedIndex = 0;
        LocationStatusComboBox.SelectedIndex = 0;
        CategoryListBox.SelectedIndex = 0;
        _selectedCategory = string.Empty;
        _selectedSeverity = string.Empty;
        _selectedLocationStatus = string.Empty;
        _searchText = string.Empty;
        ApplyFilters();
    }

    private void ApplyFilters()
    {
        // Without a view there is nothing to refresh, but the count text and empty state are still
        // updated.
        if (_issueView is null)
        {
            UpdateFilteredState();
            return;
        }

        _issueView.Refresh();
        UpdateFilteredState();
    }

    /// <summary>
    /// A row is visible only if it passes every active filter. Category and severity use
    /// case-insensitive equality, location status accepts only "Precise" or "Unlocated" as active
    /// values, and the search is a case-insensitive substring match on row.SearchText.
    /// </summary>
    private bool FilterIssue(object item)
    {
        if (item is not IssueSummaryRow row)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(_selectedCategory) &&
            !string.Equals(string.IsNullOrWhiteSpace(row.Category) ? "其他问题" : row.Category, _selectedCategory, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(_selectedSeverity) &&
            !string.Equals(row.SeverityCode, _selectedSeverity, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }


        if (_selectedLocationStatus == "Precise" && !row.IsPreciselyLocatedForOutput)
        {
            return false;
        }

        if (_selectedLocationStatus == "Unlocated" && !row.IsUnlocatedForOutput)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(_searchText) &&
            !row.SearchText.Contains(_searchText, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    private void OutputExpander_Expanded(object sender, RoutedEventArgs e)
    {
        // 导出输出区展开后强制刷新自身的测量/排列，避免复用原折叠状态留下空白。
        (OutputHost?.Content as FrameworkElement)?.InvalidateMeasure();
    }
    private void UpdateFilteredState()
    {
        // Enumerating the view applies the filter, so this is the number of visible rows. Without
        // a view it counts all rows.
        int filteredCount = _issueView?.Cast<object>().Count() ?? _issueRows.Count;
        FilteredCountTextBlock.Text = $"共{filteredCount}条问题";

        // Different empty-state texts tell "the result has no issues" apart from "the filters hide
        // every issue".
        if (filteredCount <= 0)
        {
            ShowEmptyState(
                _issueRows.Count == 0 ? "暂无审核问题" : "没有符合条件的问题",
                _issueRows.Count == 0 ? "本次审核暂未发现问题。" : "请调整分类、级别或搜索关键词。");
            IssueDataGrid.SelectedItem = null;
            ClearIssueDetails();
            return;
        }

        EmptyStateBorder.Visibility = Visibility.Collapsed;
        IssueDataGrid.Visibility = Visibility.Visible;

        // The current selection is kept if it is still visible. Otherwise the first visible row is
        // selected and scrolled into view, which also refreshes the detail pane through
        // SelectionChanged.
        var firstVisible = _issueView?.Cast<object>().FirstOrDefault();
        if (IssueDataGrid.SelectedItem is null ||
            _issueView?.Cast<object>().Contains(IssueDataGrid.SelectedItem) != true)
        {
            IssueDataGrid.SelectedItem = firstVisible;
            if (firstVisible is not null)
            {
                IssueDataGrid.ScrollIntoView(firstVisible);
            }
        }
    }

    private void IssueDataGrid_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        if (IssueDataGrid.SelectedItem is not IssueSummaryRow row)
        {
            ClearIssueDetails();
            return;
        }

        // A PageText of "—" means there is no page number, so only the location is shown. Blank
        // text fields are shown as "—".
        DetailLocationTextBlock.Text = row.PageText == "—"
            ? row.Location
            : $"第{row.PageText}页 · {row.Location}";
        DetailMessageTextBlock.Text = string.IsNullOrWhiteSpace(row.Message)
            ? "—"
            : row.Message;
        DetailExpectedTextBlock.Text = string.IsNullOrWhiteSpace(row.Expected)
            ? "—"
            : row.Expected;
        DetailActualTextBlock.Text = string.IsNullOrWhiteSpace(row.Actual)
            ? "—"
            : row.Actual;
        DetailSeverityTextBlock.Text = row.SeverityText;
    }

    private void CopyIssueDescriptionButton_Click(object sender, RoutedEventArgs e)
    {
        if (IssueDataGrid.SelectedItem is not IssueSummaryRow row)
        {
            MessageBox.Show("请先选择一条问题。", "问题汇总", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The copied text has six lines separated by CRLF, one per field, in this order: page,
        // paragraph location, issue type, expected, actual, short description.
        var text =
            $"页码：{row.PageText}\r\n" +
            $"段落位置：{row.ParagraphLocation}\r\n" +
            $"问题类型：{row.IssueType}\r\n" +
            $"要求值：{row.Expected}\r\n" +
            $"实际值：{row.Actual}\r\n" +
            $"简短说明：{row.ShortDescription}";

        Clipboard.SetText(text);
        MessageBox.Show("问题说明已复制。", "问题汇总", MessageBoxButton.OK, MessageBoxImage.Information);
    }


    /// <summary>
    /// The checks run in a fixed order before any work starts: re-entry, an existing source file, a
    /// .docx or .docm extension, a complete result, at least one issue, the save dialog, and
    /// finally claiming the workflow export slot.
    /// </summary>
    private async void GenerateCommentedWordButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isGeneratingCommentedWord)
        {
            _workflow.SetFeedback("Word批注版正在生成，请勿重复操作");
            return;
        }

        var sourceFilePath = DocumentImportStore.SelectedFilePath;
        var auditResult = AuditResultStore.Current;

        if (string.IsNullOrWhiteSpace(sourceFilePath) ||
            !File.Exists(sourceFilePath))
        {
            MessageBox.Show(
                "没有找到已导入的Word技术方案，请重新导入方案。",
                "无法生成批注版",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // The extension is lower-cased, so ".DOCX" is also accepted. The output file reuses this
        // extension, so a macro-enabled source produces a macro-enabled copy.
        var extension = Path.GetExtension(sourceFilePath).ToLowerInvariant();
        if (extension is not (".docx" or ".docm"))
        {
            MessageBox.Show(
                "当前批注版功能只支持 .docx 和 .docm 文件。",
                "文件格式不支持",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        if (auditResult is null ||
            !auditResult.IsCompleted ||
            auditResult.IsCancelled ||
            !string.IsNullOrWhiteSpace(auditResult.ErrorMessage))
        {
            MessageBox.Show(
                "当前还没有完整的审核结果，请先执行技术方案审核。",
                "无法生成批注版",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        if (auditResult.Issues.Count == 0)
        {
            MessageBox.Show(
                "当前审核没有发现问题，不需要生成Word批注版。",
                "没有审核问题",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var initialDirectory = Path.GetDirectoryName(sourceFilePath)
            ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

        var baseName = Path.GetFileNameWithoutExtension(sourceFilePath);

        // The suggested name is the source base name, a fixed suffix, the current timestamp and
        // the source extension. OverwritePrompt makes the dialog ask before an existing file is
        // replaced.
        var saveDialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "保存Word审核批注版",
            InitialDirectory = initialDirectory,
            FileName =
                $"{baseName}_审核批注版_{DateTime.Now:yyyyMMdd_HHmmss}{extension}",
            DefaultExt = extension,
            AddExtension = true,
            OverwritePrompt = true,
            CheckPathExists = true,
            Filter = extension == ".docm"
                ? "启用宏的Word文档 (*.docm)|*.docm"
                : "Word文档 (*.docx)|*.docx"
        };

        if (saveDialog.ShowDialog() != true)
        {
            return;
        }

        if (!_workflow.TryBeginExport())
        {
            return;
        }

        // The current button text is saved so the finally block can restore it after the temporary
        // "generating" caption.
        string originalButtonText =
            GenerateCommentedWordButton.Content?.ToString() ??
            "生成Word批注版";

        _isGeneratingCommentedWord = true;
        GenerateCommentedWordButton.IsEnabled = false;
        GenerateCommentedWordButton.Content = "正在生成……";

        try
        {
            var outputPath = saveDialog.FileName;

            // The Word processing runs on a worker thread so the UI stays responsive. auditResult
            // was captured before the await, so the results below are written to that result
            // object even if the store changes in the meantime.
            var exportResult = await Task.Run(() =>
                WordCommentExportService.Generate(
                    sourceFilePath,
                    auditResult.Issues,
                    outputPath));

            // 记录每条问题真实对应的新批注，供HTML预览回跳使用。
            auditResult.IssueExportMappings = new List<IssueExportMapping>(exportResult.Mappings);

            // 覆盖本次问题汇总中的导出阶段统计，保留审核阶段的无效规则/定位统计。
            auditResult.LastCommentExportStatistics =
                new CommentExportStatistics
                {
                    TotalIssueCount = exportResult.TotalIssueCount,
                    CommentBubbleCount = exportResult.AddedCommentCount,
                    CommentedIssueCount = exportResult.CommentedIssueCount,
                    MergedIssueCount = exportResult.MergedIssueCount,
                    UnlocatedAppendixCount = exportResult.UnlocatedAppendixCount,
                    SkippedByRuleCount = exportResult.SkippedByRuleCount,
                    FailedIssueCount = exportResult.FailedIssueCount,
                    SanitizedCharacterCount = exportResult.SanitizedCharacterCount
                };

            string message =
                "Word审核批注版已生成。\n\n" +
                $"审核问题：{exportResult.TotalIssueCount}项\n" +
                $"生成批注：{exportResult.AddedCommentCount}个\n" +
                $"其中合并问题：{exportResult.MergedIssueCount}项\n" +
                $"未定位附录：{exportResult.UnlocatedAppendixCount}项\n" +
                $"输出失败：{exportResult.FailedIssueCount}项\n\n" +
                $"保存位置：\n{exportResult.OutputFilePath}";

            if (exportResult.Warnings.Count > 0)
            {
                message += "\n\n部分问题没有精确定位，但不影响已经成功生成的批注。";
            }

            // The export slot is released before the completion dialog is shown, so the workflow
            // is not held as exporting while the dialog waits for the user.
            _workflow.EndExport(true);
            _workflow.SetFeedback("Word批注版生成成功：" + Path.GetFileName(exportResult.OutputFilePath));

            var openResult = MessageBox.Show(
                message + "\n\n选择“是”打开文件，选择“否”打开所在文件夹。",
                "生成完成",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);

            if (openResult == MessageBoxResult.Yes)
            {
                OpenGeneratedWordFile(exportResult.OutputFilePath);
            }
            else if (openResult == MessageBoxResult.No)
            {
                OpenGeneratedOutputDirectory(exportResult.OutputFilePath);
            }
        }
        catch (OperationCanceledException)
        {
            _workflow.EndExport(false);
            _workflow.SetFeedback("生成Word批注版的操作已取消");

            MessageBox.Show(
                "生成Word批注版的操作已取消。",
                "操作取消",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            AppLogService.WriteError("生成Word批注版失败。", exception);

            _workflow.EndExport(false, exception.Message);

            MessageBox.Show(
                "生成Word批注版失败。\n\n" +
                exception.Message,
                "生成失败",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // Each normal and error path has already called EndExport. This check releases the
            // slot only if it is somehow still held, so it is never released twice.
            if (_workflow.IsExporting)
            {
                _workflow.EndExport(false);
            }

            _isGeneratingCommentedWord = false;
            GenerateCommentedWordButton.Content = originalButtonText;
            // Availability is recomputed instead of simply re-enabling the button, so the issue
            // count and the workflow export state still apply.
            UpdateDirectOutputAvailability(AuditResultStore.Current);
        }
    }

    /// <summary>
    /// If the file is missing, the user gets a warning instead of an exception. UseShellExecute
    /// lets the operating system open the file with its associated program, and any launch failure
    /// is shown together with the file path.
    /// </summary>
    private static void OpenGeneratedWordFile(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            MessageBox.Show(
                "生成的Word文件不存在或已被移动。",
                "无法打开文件",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = filePath,
                UseShellExecute = true
            });
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                "Word批注版已经生成，但系统无法自动打开文件。\n\n" +
                exception.Message +
                "\n\n文件位置：\n" +
                filePath,
                "无法自动打开",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// This opens the folder that contains the output file through the shell. Both the Word export
    /// and the HTML export use it for the "No" choice.
    /// </summary>
    private static void OpenGeneratedOutputDirectory(string filePath)
    {
        string? directory = Path.GetDirectoryName(filePath);

        if (string.IsNullOrWhiteSpace(directory) ||
            !Directory.Exists(directory))
        {
            MessageBox.Show(
                "生成文件所在目录不存在或已被移动。",
                "无法打开目录",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = directory,
                UseShellExecute = true
            });
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                "文件已经生成，但系统无法自动打开所在文件夹。\n\n" +
                exception.Message +
                "\n\n文件位置：\n" +
                filePath,
                "无法自动打开",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
    /// <summary>
    /// Unlike the Word export, this requires only a complete result: zero issues are allowed, and
    /// no imported source file is needed.
    /// </summary>
    private async void GenerateHtmlSummaryButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isGeneratingHtmlSummary)
        {
            _workflow.SetFeedback("浏览器问题汇总版正在生成，请勿重复操作");
            return;
        }

        var auditResult = AuditResultStore.Current;
        if (auditResult is null ||
            !auditResult.IsCompleted ||
            auditResult.IsCancelled ||
            !string.IsNullOrWhiteSpace(auditResult.ErrorMessage))
        {
            MessageBox.Show(
                "当前还没有完整的审核结果，请先执行技术方案审核。",
                "无法生成浏览器问题汇总版",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var defaultExt = ".html";
        var filter = "HTML文件 (*.html)|*.html";

        // When no document was imported or its folder no longer exists, the save dialog starts on
        // the desktop, and the file name uses a fixed fallback base name.
        var initialDirectory = Path.GetDirectoryName(DocumentImportStore.SelectedFilePath);
        if (string.IsNullOrWhiteSpace(initialDirectory) || !Directory.Exists(initialDirectory))
        {
            initialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }

        var sourceName = Path.GetFileNameWithoutExtension(DocumentImportStore.SelectedFilePath);
        if (string.IsNullOrWhiteSpace(sourceName))
        {
            sourceName = "技术方案";
        }

        var saveDialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "保存浏览器问题汇总版",
            InitialDirectory = initialDirectory,
            FileName = sourceName + "_审核问题汇总_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + defaultExt,
            DefaultExt = defaultExt,
            AddExtension = true,
            OverwritePrompt = true,
            CheckPathExists = true,
            Filter = filter
        };

        if (saveDialog.ShowDialog() != true)
        {
            return;
        }

        if (!_workflow.TryBeginExport())
        {
            return;
        }

        _isGeneratingHtmlSummary = true;
        GenerateHtmlSummaryButton.Content = "正在生成...";
        GenerateHtmlSummaryButton.IsEnabled = false;

        try
        {
            // The request turns off every artifact except the HTML summary. The project name, the
            // rule profile name and the entity-detection flag come from the current rule settings.
            var request = new ExportRequest
            {
                AuditResult = auditResult,
                // 这里只提交HTML，避免其他产物生成失败时影响浏览器汇总版。
                CreateCommentDocument = false,
                CreateWordSummary = false,
                CreateExcelSummary = false,
                CreateHtmlSummary = true,
                ProjectName = AuditRuleStore.Current.Basic.ProjectName,
                RuleProfileName = GetCurrentRuleProfileName(),
                EntityQueryEnabled = AuditRuleStore.Current.Entity.EnableEntityDetection
            };

            var service = new HtmlSummaryExportService();
            // The export runs without a cancellation token, so it cannot be cancelled from this
            // view.
            await service.ExportAsync(request, saveDialog.FileName, CancellationToken.None);

            _workflow.EndExport(true);
            _workflow.SetFeedback("浏览器问题汇总版生成成功：" + Path.GetFileName(saveDialog.FileName));

            var result = MessageBox.Show(
                "浏览器问题汇总版已生成。\n\n保存位置：\n" + saveDialog.FileName + "\n\n选择“是”打开文件，选择“否”打开所在文件夹。",
                "生成完成",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);

            if (result == MessageBoxResult.Yes)
            {
                OpenGeneratedHtmlFile(saveDialog.FileName);
            }
            else if (result == MessageBoxResult.No)
            {
                OpenGeneratedOutputDirectory(saveDialog.FileName);
            }
        }
        catch (Exception exception)
        {
            AppLogService.WriteError("生成浏览器问题汇总版失败。", exception);
            _workflow.EndExport(false, exception.Message);

            MessageBox.Show(
                "生成浏览器问题汇总版失败。\n\n" + exception.Message,
                "生成失败",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // This is the same guard as in the Word export: the export slot is released here only
            // if no earlier path released it.
            if (_workflow.IsExporting)
            {
                _workflow.EndExport(false);
            }

            _isGeneratingHtmlSummary = false;
            // The caption is reset to a fixed label rather than to the previous button content.
            GenerateHtmlSummaryButton.Content = "问题汇总网页版本";
            UpdateDirectOutputAvailability(AuditResultStore.Current);
        }
    }

    /// <summary>
    /// Returns the name of the last used rule profile. A fixed default label is returned when there
    /// is no last profile id, no profile with that id, a blank profile name, or an exception, which
    /// is logged.
    /// </summary>
    internal static string GetCurrentRuleProfileName()
    {
        try
        {
            var last = RuleProfileService.LoadLastProfileId();
            if (last.ProfileId is { } id)
            {
                var profile = RuleProfileService.GetCatalog().Profiles.FirstOrDefault(p => p.ProfileId == id);
                if (profile is not null && !string.IsNullOrWhiteSpace(profile.ProfileName))
                {
                    return profile.ProfileName;
                }
            }
        }
        catch (Exception exception)
        {
            AppLogService.WriteError("读取当前规则方案名称失败。", exception);
        }

        return "当前规则方案";
    }

    private static void OpenGeneratedHtmlFile(string filePath)
    {
        try
        {
            // A missing file is raised as an exception inside the try, so it is reported through
            // the same warning dialog as a launch failure.
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("生成的浏览器问题汇总版不存在。", filePath);
            }

            Process.Start(new ProcessStartInfo(filePath)
            {
                UseShellExecute = true
            });
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                "浏览器问题汇总版已经生成，但系统无法自动打开。\n\n" + exception.Message,
                "无法自动打开",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
    /// <summary>
    /// This export runs synchronously on the UI thread. It writes every row of the current result,
    /// not just the rows left visible by the filters.
    /// </summary>
    private void ExportIssueSummaryButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isExportingSummary)
        {
            _workflow.SetFeedback("问题汇总正在导出，请勿重复操作");
            return;
        }

        var auditResult = AuditResultStore.Current;
        // Only IsCompleted is checked here, so a completed result that was cancelled or has an
        // error message still gets this far. Its row list is empty in that case, so only the
        // header line is written.
        if (auditResult is null || !auditResult.IsCompleted)
        {
            MessageBox.Show(
                "当前没有可导出的审核结果。",
                "导出问题汇总",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var projectName = AuditRuleStore.Current.Basic.ProjectName;
        if (string.IsNullOrWhiteSpace(projectName))
        {
            projectName = "技术方案";
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "导出问题汇总",
            Filter = "CSV文件 (*.csv)|*.csv",
            FileName = $"{MakeSafeFileName(projectName)}_" +
                $"问题汇总_{DateTime.Now:yyyyMMdd_HHmm}.csv",
            AddExtension = true,
            DefaultExt = ".csv",
            OverwritePrompt = true
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            _isExportingSummary = true;
            ExportIssueSummaryButton.IsEnabled = false;
            ExportIssueSummaryButton.Content = "正在导出……";

            var filePath = dialog.FileName;

            var csv = new StringBuilder();
            // The twelve header columns must stay in the same order as the fields joined for each
            // row below.
            csv.AppendLine(
                "序号,级别,分类,RuleId,IssueCode,页码,位置," +
                "问题,正确要求,当前情况,精准定位,已写入批注");

            foreach (var row in _issueRows)
            {
                csv.AppendLine(string.Join(
                    ",",
                    EscapeCsv(row.Sequence.ToString()),
                    EscapeCsv(row.SeverityText),
                    EscapeCsv(row.Category),
                    EscapeCsv(row.RuleId),
                    EscapeCsv(row.IssueCode),
                    EscapeCsv(row.PageText),
                    EscapeCsv(row.Location),
                    EscapeCsv(row.Message),
                    EscapeCsv(row.Expected),
                    EscapeCsv(row.Actual),
                    EscapeCsv(row.IsPreciselyLocated ? "是" : "否"),
                    EscapeCsv(row.WasCommentExported ? "是" : "否")));
            }

            // A UTF-8 byte order mark is written so that spreadsheet programs detect the encoding
            // of the non-ASCII text.
            File.WriteAllText(
                filePath,
                csv.ToString(),
                new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

            _workflow.SetFeedback("问题汇总导出成功");
            MessageBox.Show(
                "问题汇总导出成功。",
                "导出完成",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            AppLogService.WriteError(
                "问题汇总导出失败。",
                exception);

            MessageBox.Show(
                "问题汇总导出失败。\r\n\r\n" +
                exception.Message,
                "导出失败",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            _isExportingSummary = false;
            // The button is re-enabled unconditionally because this export does not depend on the
            // workflow export state.
            ExportIssueSummaryButton.IsEnabled = true;
            ExportIssueSummaryButton.Content = "导出问题汇总";
        }
    }

    private void ShowEmptyState(string title, string description)
    {
        EmptyStateTitleTextBlock.Text = title;
        EmptyStateDescriptionTextBlock.Text = description;
        EmptyStateBorder.Visibility = Visibility.Visible;
        IssueDataGrid.Visibility = Visibility.Collapsed;
    }

    private void ClearIssueDetails()
    {
        DetailLocationTextBlock.Text = "尚未选择问题";
        DetailMessageTextBlock.Text = "请选择左侧问题列表中的一条问题。";
        DetailExpectedTextBlock.Text = "—";
        DetailActualTextBlock.Text = "—";
        DetailSeverityTextBlock.Text = "—";
    }

    /// <summary>
    /// Every value is wrapped in quotes and inner quotes are doubled, so commas and line breaks
    /// stay inside one field. For example, He said "ok" becomes "He said ""ok""", and null becomes
    /// "".
    /// </summary>
    private static string EscapeCsv(string value)
    {
        string text = value ?? string.Empty;
        text = text.Replace("\"", "\"\"");
        return $"\"{text}\"";
    }

    /// <summary>
    /// Invalid characters are removed rather than replaced. For example, on Windows "A/B:C" becomes
    /// "ABC", and a name with nothing left falls back to a fixed default.
    /// </summary>
    private static string MakeSafeFileName(string fileName)
    {
        var invalidCharacters = Path.GetInvalidFileNameChars();

        var result = new string(
            fileName
                .Where(character => !invalidCharacters.Contains(character))
                .ToArray());

        return string.IsNullOrWhiteSpace(result)
            ? "技术方案"
            : result;
    }

}
