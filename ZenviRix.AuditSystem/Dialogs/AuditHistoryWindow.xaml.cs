/*
 * Window that lists recent audit history records from AuditHistoryService. From it the user can
 * restore a completed result into AuditResultStore, open the original source file or the history
 * folder, or delete one record. The list is reloaded on construction, on Refresh and after a
 * successful delete, and every action reads the current DataGrid row through SelectedEntry.
 * Restoring sets DialogResult, so the window must be opened with ShowDialog.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using ZenviRix.AuditSystem.Services;

namespace ZenviRix.AuditSystem.Dialogs;

public partial class AuditHistoryWindow : Window
{
    public AuditHistoryWindow()
    {
        InitializeComponent();
        LoadHistory();
    }

    /// <summary>
    /// Null when nothing is selected or the selected row is not an AuditHistoryEntry.
    /// </summary>
    private AuditHistoryEntry? SelectedEntry =>
        HistoryDataGrid.SelectedItem as AuditHistoryEntry;

    private void LoadHistory()
    {
        // Asks for at most 100 entries; the summary shows how many were actually returned.
        var entries = AuditHistoryService.LoadRecent(100);
        HistoryDataGrid.ItemsSource = entries;
        SummaryTextBlock.Text = $"共{entries.Count}条，最多保留100条";
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        LoadHistory();
    }

    private void OpenSourceButton_Click(object sender, RoutedEventArgs e)
    {
        OpenSelectedSource();
    }

    private void HistoryDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        RestoreSelectedResult();
    }

    private void ViewResultButton_Click(object sender, RoutedEventArgs e)
    {
        RestoreSelectedResult();
    }

    private void RestoreSelectedResult()
    {
        var entry = SelectedEntry;
        // A missing selection and an unreadable or unfinished record end in the same warning,
        // because only a completed result can be restored.
        var result = entry is null
            ? null
            : AuditHistoryService.LoadResult(entry.HistoryFilePath);

        if (result is not { IsCompleted: true })
        {
            MessageBox.Show(
                "请选择一条可读取的已完成审核记录。",
                "审核历史",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Setting DialogResult to true tells the caller of ShowDialog that a historical result was
        // restored.
        AuditResultStore.RestoreHistoricalResult(result);
        DialogResult = true;
        Close();
    }

    private void OpenSelectedSource()
    {
        var entry = SelectedEntry;
        if (entry is null)
        {
            MessageBox.Show(
                "请先选择一条审核记录。",
                "审核历史",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // A rooted path that no longer exists means the file was moved or deleted. A bare file
        // name means the history kept only the name, so the user must open the file by hand.
        if (!File.Exists(entry.SourceFilePath))
        {
            var detail = Path.IsPathRooted(entry.SourceFilePath)
                ? $"原技术方案已移动或删除：\n\n{Path.GetFileName(entry.SourceFilePath)}"
                : $"为保护本地路径隐私，审核历史只保存原文件名称：\n\n{Path.GetFileName(entry.SourceFilePath)}\n\n请从原文件夹中手动打开。";
            MessageBox.Show(detail, "审核历史", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        OpenPath(entry.SourceFilePath);
    }

    private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // Created first so the shell has an existing folder to open even before any history has
        // been saved.
        Directory.CreateDirectory(AuditHistoryService.HistoryDirectoryPath);
        OpenPath(AuditHistoryService.HistoryDirectoryPath);
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        var entry = SelectedEntry;
        if (entry is null)
        {
            MessageBox.Show(
                "请先选择一条审核记录。",
                "审核历史",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var answer = MessageBox.Show(
            $"确定删除“{entry.SourceFileName}”的审核历史吗？\n不会删除原技术方案。",
            "删除审核历史",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        // Only the history record is removed, and the list is reloaded only when the deletion
        // succeeds.
        if (!AuditHistoryService.Delete(entry.HistoryFilePath))
        {
            MessageBox.Show(
                "删除失败，请检查文件占用或目录权限。",
                "审核历史",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        LoadHistory();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private static void OpenPath(string path)
    {
        try
        {
            // UseShellExecute lets the shell open a document with its associated program or a
            // folder in the file browser; any failure is shown as a warning instead of being
            // thrown.
            Process.Start(new ProcessStartInfo(path)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"无法打开：{ex.Message}",
                "审核历史",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
}
