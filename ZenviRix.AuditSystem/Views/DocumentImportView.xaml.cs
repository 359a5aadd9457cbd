/*
 * Lets the user pick one Word technical plan, through an open-file dialog or by drag-and-drop,
 * checks it, records its full path in DocumentImportStore and shows its details in the panel. Both
 * ways of choosing a file end in TrySelectFile. It runs TryValidateWordFile, then either reports
 * the error or stores the file, fills the detail fields and posts feedback through the workflow
 * view model. The drop zone switches between normal, hover, success and error looks using brushes
 * looked up from application resources. When the view loads, it checks again, without popups, any
 * path already held in the store and clears the store if that file no longer passes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using ZenviRix.AuditSystem.Services;
using ZenviRix.AuditSystem.ViewModels;

namespace ZenviRix.AuditSystem.Views;

public partial class DocumentImportView : UserControl
{
    /// <summary>
    /// Set by the constructor and used only to post feedback text for the current import.
    /// </summary>
    private readonly MainWorkflowViewModel _workflow;

    /// <summary>
    /// Each access looks the brush up again in application resources, so a missing key throws at
    /// the point of use rather than at construction.
    /// </summary>
    private static Brush NormalDropZoneBrush => GetBrush("PrimaryBorderBrush");
    private static Brush ActiveDropZoneBrush => GetBrush("PrimaryBrush");
    private static Brush SuccessBrush => GetBrush("SuccessBrush");
    private static Brush NormalTextBrush => GetBrush("SecondaryTextBrush");

    public DocumentImportView(MainWorkflowViewModel workflow)
    {
        _workflow = workflow;
        InitializeComponent();
        Loaded += DocumentImportView_Loaded;
    }

    /// <summary>
    /// Restores the panel when the view is shown again. Errors are not shown here, so a path whose
    /// file was moved or deleted just resets the store and the panel.
    /// </summary>
    private void DocumentImportView_Loaded(object sender, RoutedEventArgs e)
    {
        var selectedFile = DocumentImportStore.SelectedFilePath;
        if (string.IsNullOrWhiteSpace(selectedFile))
        {
            ResetFileInformation();
            return;
        }

        if (!TrySelectFile(selectedFile, showErrorMessage: false))
        {
            DocumentImportStore.Clear();
            ResetFileInformation();
        }
    }

    private void SelectWordFileButton_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new()
        {
            Title = "选择需要审核的Word技术方案",
            Filter = "Word技术方案 (*.docx;*.docm)|*.docx;*.docm|Word文档 (*.docx)|*.docx|启用宏的Word文档 (*.docm)|*.docm",
            Multiselect = false,
            CheckFileExists = true,
            CheckPathExists = true,
            DereferenceLinks = true
        };

        // The dialog opens in the folder of the current file only while that file still exists;
        // otherwise the dialog chooses its own start folder.
        var selectedPath = DocumentImportStore.SelectedFilePath;
        if (!string.IsNullOrWhiteSpace(selectedPath) && File.Exists(selectedPath))
        {
            dialog.InitialDirectory = Path.GetDirectoryName(selectedPath);
        }

        // ShowDialog returns a nullable bool, and both false and null mean the user cancelled.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        TrySelectFile(dialog.FileName);
    }

    private void DropZone_DragEnter(object sender, DragEventArgs e)
    {
        UpdateDragEffect(e);
    }

    private void DropZone_DragOver(object sender, DragEventArgs e)
    {
        UpdateDragEffect(e);
    }

    private void DropZone_DragLeave(object sender, DragEventArgs e)
    {
        SetDropZoneActive(false);
    }

    private void DropZone_Drop(object sender, DragEventArgs e)
    {
        SetDropZoneActive(false);

        // The drop is checked in order: file-drop data present, a non-empty string array, then
        // exactly one file. Only after that does full validation run.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            ShowImportError("请拖入DOCX或DOCM格式的Word技术方案。");
            return;
        }

        if (e.Data.GetData(DataFormats.FileDrop) is not string[] droppedFiles || droppedFiles.Length == 0)
        {
            ShowImportError("没有识别到有效文件。");
            return;
        }
        if (droppedFiles.Length > 1)
        {
            ShowImportError("一次只能导入一个Word技术方案。");
            return;
        }
        TrySelectFile(droppedFiles[0]);
    }

    /// <summary>
    /// Runs on enter and on every drag-over. It gives the Copy effect and the highlight only for a
    /// single file with a .docx or .docm extension. Existence and content are checked only on drop.
    /// </summary>
    private void UpdateDragEffect(DragEventArgs e)
    {
        var hasAllowedFile = false;
        if (e.Data.GetDataPresent(DataFormats.FileDrop) &&
            e.Data.GetData(DataFormats.FileDrop) is string[] files)
        {
            hasAllowedFile = files.Length == 1 && HasAllowedExtension(files[0]);
        }
        e.Effects = hasAllowedFile ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
        SetDropZoneActive(hasAllowedFile);
    }

    /// <summary>
    /// Returns false on any failed check. On success the store receives FullName, so a relative
    /// path is kept in its absolute form.
    /// </summary>
    private bool TrySelectFile(string filePath, bool showErrorMessage = true)
    {
        if (!TryValidateWordFile(filePath, out FileInfo? fileInfo, out string errorMessage) || fileInfo == null)
        {
            if (showErrorMessage)
            {
                ShowImportError(errorMessage);
            }
            return false;
        }
        DocumentImportStore.SetSelectedFile(fileInfo.FullName, showErrorMessage);
        ShowFileInformation(fileInfo);
        _workflow.SetFeedback($"已导入文件：{fileInfo.Name}");
        return true;
    }

    /// <summary>
    /// Checks run in this order: blank path, file exists, a "~$" name prefix, extension, non-zero
    /// length, then the package structure. For example, "~$plan.docx" is rejected by the prefix
    /// check before its extension is looked at. Even on failure, fileInfo may be non-null, so
    /// callers rely on the return value.
    /// </summary>
    private static bool TryValidateWordFile(string filePath, out FileInfo? fileInfo, out string errorMessage)
    {
        fileInfo = null;
        errorMessage = string.Empty;
        if (string.IsNullOrWhiteSpace(filePath))
        {
            errorMessage = "请选择Word技术方案。";
            return false;
        }

        try
        {
            fileInfo = new FileInfo(filePath);
            if (!fileInfo.Exists)
            {
                errorMessage = "所选文件不存在，请重新选择。";
                return false;
            }
            if (fileInfo.Name.StartsWith("~$", StringComparison.OrdinalIgnoreCase))
            {
                errorMessage = "不能导入Word临时文件，请选择正式技术方案。";
                return false;
            }
            if (!HasAllowedExtension(fileInfo.FullName))
            {
                errorMessage = "仅支持DOCX或DOCM格式的Word文件。";
                return false;
            }
            if (fileInfo.Length <= 0)
            {
                errorMessage = "所选文件内容为空，无法审核。";
                return false;
            }
            // DOCX and DOCM files are ZIP packages, and opening one to look for the main document
            // part rejects renamed or broken files. A file that is not a ZIP makes OpenRead throw
            // InvalidDataException, which is caught below. The archive is disposed when the try
            // block ends.
            using var archive = ZipFile.OpenRead(fileInfo.FullName);
            if (archive.GetEntry("word/document.xml") == null)
            {
                errorMessage = "该文件不是有效的Word技术方案，或文件结构已损坏。";
                return false;
            }
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            errorMessage = "没有权限读取该文件，请检查文件权限。";
            return false;
        }
        catch (IOException)
        {
            errorMessage = "文件无法读取，可能正在被其他程序独占或文件已经损坏。";
            return false;
        }
        catch (InvalidDataException)
        {
            errorMessage = "Word文件结构无效或已经损坏，请重新选择文件。";
            return false;
        }
        catch (Exception ex)
        {
            errorMessage = $"读取Word文件失败：{ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Path.GetExtension gives an empty string when there is no extension, which fails both tests.
    /// The comparison ignores case, so ".DOCX" passes.
    /// </summary>
    private static bool HasAllowedExtension(string filePath)
    {
        var extension = Path.GetExtension(filePath);
        return extension.Equals(".docx", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".docm", StringComparison.OrdinalIgnoreCase);
    }

    private void ShowFileInformation(FileInfo fileInfo)
    {
        FileNameTextBlock.Text = fileInfo.Name;
        FilePathTextBlock.Text = fileInfo.FullName;
        // For example, ".docm" becomes "DOCM".
        FileTypeTextBlock.Text = fileInfo.Extension.TrimStart('.').ToUpperInvariant();
        FileSizeTextBlock.Text = FormatFileSize(fileInfo.Length);
        LastModifiedTextBlock.Text = fileInfo.LastWriteTime.ToString("yyyy-MM-dd HH:mm");
        FileInformationGrid.Visibility = Visibility.Visible;
        EmptyFileStateBorder.Visibility = Visibility.Collapsed;
        StatusTextBlock.Text = "文件验证通过，可以进入下一步";
        StatusTextBlock.Foreground = SuccessBrush;
        DropZoneTitleTextBlock.Text = "技术方案已成功导入";
        DropZoneHintTextBlock.Text = "可以重新选择或拖入其他Word文件";
        DropZoneBorder.BorderBrush = SuccessBrush;
        DropZoneBorder.Background = GetBrush("SuccessLightBrush");
        ClearSelectedFileButton.Visibility = Visibility.Visible;
    }

    private void ClearSelectedFileButton_Click(object sender, RoutedEventArgs e)
    {
        DocumentImportStore.Clear();
        ResetFileInformation();
        _workflow.SetFeedback("已清除导入文件");
    }

    private void ResetFileInformation()
    {
        FileNameTextBlock.Text = "尚未选择";
        FilePathTextBlock.Text = "—";
        FileTypeTextBlock.Text = "—";
        FileSizeTextBlock.Text = "—";
        LastModifiedTextBlock.Text = "—";
        FileInformationGrid.Visibility = Visibility.Collapsed;
        EmptyFileStateBorder.Visibility = Visibility.Visible;
        StatusTextBlock.Text = "尚未选择技术方案";
        StatusTextBlock.Foreground = NormalTextBrush;
        DropZoneTitleTextBlock.Text = "将Word技术方案拖放到这里";
        DropZoneHintTextBlock.Text = "支持 DOCX、DOCM 格式";
        DropZoneBorder.BorderBrush = NormalDropZoneBrush;
        DropZoneBorder.Background = GetBrush("InfoLightBrush");
        ClearSelectedFileButton.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Does nothing while a file is selected, so hovering or leaving the drop zone does not replace
    /// the success colours set by ShowFileInformation.
    /// </summary>
    private void SetDropZoneActive(bool isActive)
    {
        if (DocumentImportStore.HasSelectedFile)
        {
            return;
        }

        DropZoneBorder.BorderBrush = isActive ? ActiveDropZoneBrush : NormalDropZoneBrush;
        DropZoneBorder.Background = GetBrush(isActive ? "PrimaryLightBrush" : "InfoLightBrush");
    }

    private static Brush GetBrush(string resourceKey)
    {
        return (Brush)Application.Current.FindResource(resourceKey);
    }

    /// <summary>
    /// Uses 1024-based units with two decimals, picking the largest unit reached. For example, 1536
    /// bytes gives "1.50 KB" and 5,242,880 gives "5.00 MB". Values under 1024 are shown as a whole
    /// byte count.
    /// </summary>
    private static string FormatFileSize(long byteCount)
    {
        if (byteCount >= 1024.0 * 1024.0 * 1024.0)
        {
            return $"{byteCount / (1024.0 * 1024.0 * 1024.0):0.00} GB";
        }
        if (byteCount >= 1024.0 * 1024.0)
        {
            return $"{byteCount / (1024.0 * 1024.0):0.00} MB";
        }
        if (byteCount >= 1024.0)
        {
            return $"{byteCount / 1024.0:0.00} KB";
        }
        return $"{byteCount} 字节";
    }

    /// <summary>
    /// The danger colours and the feedback message are set for every error. A modal box is added
    /// only when the text contains one of the listed fragments. These match the messages for
    /// damaged structure, missing permission, unreadable files and the general read failure. Input
    /// mistakes, such as a wrong extension, an empty file or several dropped files, are shown only
    /// inline.
    /// </summary>
    private void ShowImportError(string message)
    {
        StatusTextBlock.Text = message;
        StatusTextBlock.Foreground = GetBrush("DangerBrush");
        DropZoneBorder.BorderBrush = GetBrush("DangerBrush");
        DropZoneBorder.Background = GetBrush("DangerLightBrush");
        _workflow.SetFeedback(message);
        if (message.Contains("损坏", StringComparison.Ordinal) ||
            message.Contains("权限", StringComparison.Ordinal) ||
            message.Contains("无法读取", StringComparison.Ordinal) ||
            message.Contains("读取Word文件失败", StringComparison.Ordinal))
        {
            MessageBox.Show(message, "导入技术方案", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
