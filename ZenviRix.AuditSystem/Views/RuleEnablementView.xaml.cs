/*
 * Hosts a WPF editor for rule on/off switches, backed by a RuleEnablementViewModel it creates
 * itself. Save, import, export and edit notifications all write a status string to the profile
 * view model's StatusMessage and forward the same text as workflow feedback. Each button handler
 * runs its model calls inside a try block, so failures are logged and shown in an error message
 * box instead of propagating out of the click handler. A successful import is saved immediately
 * afterwards.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ZenviRix.AuditSystem.Views;

public partial class RuleEnablementView : UserControl
{
    private readonly ViewModels.RuleEnablementViewModel _viewModel;
    private readonly ViewModels.RuleProfileViewModel _profiles;
    private readonly ViewModels.MainWorkflowViewModel _workflow;

    public RuleEnablementView(ViewModels.RuleProfileViewModel profiles,
        ViewModels.MainWorkflowViewModel workflow)
    {
        _profiles = profiles;
        _workflow = workflow;
        // The view model receives OnRulesChanged as its change callback. It is built before
        // InitializeComponent, so it is ready to become the DataContext.
        _viewModel = new ViewModels.RuleEnablementViewModel(OnRulesChanged);
        InitializeComponent();
        DataContext = _viewModel;
    }

    /// <summary>
    /// Gives the host a way to refresh the view model without recreating the control.
    /// </summary>
    public void Reload() => _viewModel.Reload();

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _viewModel.Save();
            _profiles.StatusMessage = "规则开关配置已保存";
            // The status is set on the profile model first, then read back and forwarded, so both
            // show identical text.
            _workflow.SetFeedback(_profiles.StatusMessage);
        }
        catch (Exception exception)
        {
            Services.AppLogService.WriteError("规则开关配置保存失败。", exception);
            MessageBox.Show("规则开关配置保存失败。\n\n" + exception.Message, "保存失败",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ImportButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "导入规则开关配置 JSON",
            Filter = "规则开关配置 (*.json)|*.json",
            CheckFileExists = true,
            Multiselect = false
        };
        // ShowDialog returns a nullable bool, so a null result and a cancelled dialog both exit
        // here without touching the model.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            _viewModel.Import(dialog.FileName);
            // Save runs only if Import did not throw. An exception from either call goes to the
            // catch below.
            _viewModel.Save();
            _profiles.StatusMessage = "规则开关配置已导入并保存";
            _workflow.SetFeedback(_profiles.StatusMessage);
        }
        catch (Exception exception)
        {
            Services.AppLogService.WriteError("规则开关配置导入失败。", exception);
            MessageBox.Show("规则开关配置无效，当前状态保持不变。\n\n" + exception.Message, "导入失败",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "导出规则开关配置 JSON",
            Filter = "规则开关配置 (*.json)|*.json",
            FileName = "RuleEnablement.json",
            AddExtension = true,
            DefaultExt = ".json",
            OverwritePrompt = true
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // Export does not call Save, so exporting leaves the saved configuration unchanged.
            _viewModel.Export(dialog.FileName);
            _profiles.StatusMessage = "规则开关配置已导出";
            _workflow.SetFeedback(_profiles.StatusMessage);
        }
        catch (Exception exception)
        {
            Services.AppLogService.WriteError("规则开关配置导出失败。", exception);
            MessageBox.Show("规则开关配置导出失败。\n\n" + exception.Message, "导出失败",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Marks the configuration as unsaved. The message stays until a later save, import or export
    /// replaces it.
    /// </summary>
    private void OnRulesChanged()
    {
        _profiles.StatusMessage = "规则开关已修改，尚未保存配置";
        _workflow.SetFeedback(_profiles.StatusMessage);
    }
}
