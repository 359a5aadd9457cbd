/*
 * Shows the license check outcome (machine code, status message and license file location) and
 * lets the user copy the machine code or import a license file. Importing copies the chosen file
 * over OfflineLicenseService.LocalLicenseFilePath, validates again and redraws the same fields.
 * Only a valid result closes the window with DialogResult true; Exit closes it with false.
 */
using System.IO;
using System.Windows;
using ZenviRix.AuditSystem.Services;
using Microsoft.Win32;

namespace ZenviRix.AuditSystem.Dialogs;

public partial class LicenseActivationWindow : Window
{
    public LicenseActivationWindow(LicenseValidationResult validationResult)
    {
        InitializeComponent();
        DisplayResult(validationResult);
    }

    /// <summary>
    /// Also called after each import, so the fields always show the latest validation.
    /// </summary>
    private void DisplayResult(LicenseValidationResult result)
    {
        MachineCodeTextBox.Text = result.MachineCode;
        StatusTextBlock.Text = result.Message;
        LicensePathTextBlock.Text = $"授权文件位置：{result.LicenseFilePath}";
    }

    private void CopyMachineCodeButton_Click(object sender, RoutedEventArgs e)
    {
        // Clipboard access can throw, for example when another process holds the clipboard, so a
        // failure is reported instead of crashing the dialog.
        try
        {
            Clipboard.SetText(MachineCodeTextBox.Text);
            MessageBox.Show(
                "机器码已复制。",
                "软件授权",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"复制机器码失败：{ex.Message}",
                "软件授权",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void ImportLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择license.json授权文件",
            Filter = "授权文件 (license.json)|license.json|JSON文件 (*.json)|*.json",
            CheckFileExists = true,
            Multiselect = false
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            var targetPath = OfflineLicenseService.LocalLicenseFilePath;
            var targetDirectory = Path.GetDirectoryName(targetPath);
            // GetDirectoryName can return null or an empty string for a bare file name, and then
            // there is no directory to create.
            if (!string.IsNullOrWhiteSpace(targetDirectory))
            {
                Directory.CreateDirectory(targetDirectory);
            }

            // With overwrite set to true, any license already at the target path is replaced.
            File.Copy(dialog.FileName, targetPath, overwrite: true);

            var result = OfflineLicenseService.ValidateCurrentLicense();
            DisplayResult(result);

            // An invalid license keeps the window open, so the user can import a different file.
            if (!result.IsValid)
            {
                MessageBox.Show(
                    result.Message,
                    "授权校验失败",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            MessageBox.Show(
                "授权文件已导入并校验通过。",
                "软件授权",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            AppLogService.WriteError("导入授权文件失败。", ex);
            MessageBox.Show(
                $"导入授权文件失败：{ex.Message}",
                "软件授权",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void ExitButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
