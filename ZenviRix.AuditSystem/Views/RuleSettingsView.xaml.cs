/*
 * Hosts the rule settings editor: five section views are swapped into one content area by category
 * buttons, and profile commands (new, save, save as, delete, import, export, switch) go through
 * the profile view model. Pending edits in bound text boxes and combo boxes are pushed into their
 * sources by walking the visual tree before saving, comparing or checking for unsaved changes.
 * Actions that would replace the current rules first pass through ConfirmUnsavedChanges, which
 * lets the user save, discard or cancel. After each profile change, the combo box selection, the
 * status line and the clear button's enabled state are refreshed. The combo box is reselected
 * under a suppression flag so its own handler does not treat that as a user switch.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using ZenviRix.AuditSystem.Models;
using ZenviRix.AuditSystem.Services;
using ZenviRix.AuditSystem.Dialogs;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using System.Windows.Input;
using System.Windows.Media;
using ZenviRix.AuditSystem.ViewModels;
using ZenviRix.AuditSystem.Views.RuleSections;

namespace ZenviRix.AuditSystem.Views;

/// <summary>
/// RuleSettingsView.xaml 的交互逻辑
/// </summary>
public partial class RuleSettingsView : UserControl
{
    /// <summary>
    /// Holds the profile list and the current profile state; it is also the DataContext and the
    /// source of the status text.
    /// </summary>
    private readonly RuleProfileViewModel _ruleProfiles;
    private readonly MainWorkflowViewModel _workflow;
    /// <summary>
    /// Created once and reused, so each section keeps its own view while hidden. The position of
    /// each view must match its category button's Tag and the button order in
    /// UpdateCategoryButtonStyles.
    /// </summary>
    private readonly UserControl[] _ruleSections;
    /// <summary>
    /// Chooses which part of the rule set the clear button compares and resets.
    /// </summary>
    private int _currentSectionIndex;
    /// <summary>
    /// True only while this code sets ProfileComboBox's selection itself, so
    /// ProfileComboBox_SelectionChanged ignores that change.
    /// </summary>
    private bool _suppressProfileSelection;

    public RuleSettingsView(RuleProfileViewModel ruleProfiles, MainWorkflowViewModel workflow)
    {
        _ruleProfiles = ruleProfiles;
        _workflow = workflow;
        InitializeComponent();
        DataContext = _ruleProfiles;
        _ruleSections =
        [
            new BasicRuleView(),
            new BasicAndPageRuleView(),
            new HeadingRuleView(),
            new BodyAndTableRuleView(),
            new RuleEnablementView(_ruleProfiles, _workflow)
        ];
        // Any change to profile state or to the profile list resyncs the status line, the clear
        // button and the combo box selection.
        _ruleProfiles.PropertyChanged += RuleProfiles_PropertyChanged;
        _ruleProfiles.Profiles.CollectionChanged += (_, _) => SelectCurrentProfileInComboBox();
        ShowRuleSection(0);
        SelectCurrentProfileInComboBox();
        UpdateProfileStatus();
    }

    /// <summary>
    /// Pushes edits that have not yet reached their sources, for example a TextBox that still has
    /// focus under the default LostFocus update trigger.
    /// </summary>
    public void CommitPendingEdits()
    {
        CommitBindings(this);
    }

    public void NavigateToBasicRequirements()
    {
        ShowRuleSection(0);
    }

    /// <summary>
    /// Commits edits, then validates the whole current rule set. Returns false with nothing saved
    /// when validation fails, and also returns false when saving throws; the exception is logged
    /// and shown. On success, saves the profile and then the enablement settings, and refreshes the
    /// UI.
    /// </summary>
    public bool TrySaveCurrentProfile()
    {
        CommitPendingEdits();
        var validation = AuditRuleValidationService.Validate(AuditRuleStore.Current);
        if (!validation.IsValid)
        {
            MessageBox.Show(validation.Message, "审核规则不完整", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        try
        {
            _ruleProfiles.SaveCurrent();
            RuleEnablementService.SaveCurrent(AuditRuleStore.Current);
            _workflow.SetFeedback(_ruleProfiles.StatusMessage);
            SelectCurrentProfileInComboBox();
            UpdateProfileStatus();
            return true;
        }
        catch (Exception ex)
        {
            AppLogService.WriteError("规则方案保存失败。", ex);
            MessageBox.Show(
                $"规则方案保存失败。\n\n{ex.Message}",
                "保存失败",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// When nothing is unsaved, returns Discard at once, so callers go ahead without a dialog.
    /// Otherwise the dialog decides. A Save choice whose save fails is turned into Cancel, so the
    /// caller does not replace rules that were not stored.
    /// </summary>
    public UnsavedRuleDecision ConfirmUnsavedChanges(string actionDescription)
    {
        CommitPendingEdits();
        if (!_ruleProfiles.HasUnsavedChanges)
        {
            return UnsavedRuleDecision.Discard;
        }

        var window = new UnsavedRuleChangesWindow(actionDescription)
        {
            Owner = Window.GetWindow(this)
        };
        window.ShowDialog();
        if (window.Decision == UnsavedRuleDecision.Save && !TrySaveCurrentProfile())
        {
            return UnsavedRuleDecision.Cancel;
        }

        return window.Decision;
    }

    /// <summary>
    /// Out-of-range indexes are ignored. For example, a button whose Tag is "7" does nothing,
    /// because only 0 to 4 exist.
    /// </summary>
    private void ShowRuleSection(int sectionIndex)
    {
        if (sectionIndex < 0 || sectionIndex >= _ruleSections.Length)
        {
            return;
        }

        _currentSectionIndex = sectionIndex;
        RuleContent.Content = _ruleSections[_currentSectionIndex];
        if (_ruleSections[_currentSectionIndex] is RuleEnablementView enablementView)
        {
            // The enablement view is reloaded each time it is shown.
            enablementView.Reload();
        }

        RuleContentScrollViewer.ScrollToTop();
        UpdateCategoryButtonStyles();
        UpdateClearCurrentSettingsState();
    }

    /// <summary>
    /// Moves the offset by the raw delta: one notch up (Delta +120) lowers VerticalOffset by 120.
    /// Marking the preview event handled keeps child controls under the pointer, such as combo
    /// boxes, from taking the wheel.
    /// </summary>
    private void RuleContentScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not ScrollViewer scrollViewer || e.Delta == 0)
        {
            return;
        }

        scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
        e.Handled = true;
    }

    private void RuleCategoryButton_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the section index as text; a missing or non-numeric Tag is
        // ignored.
        if (sender is Button button && int.TryParse(button.Tag?.ToString(), out var sectionIndex))
        {
            ShowRuleSection(sectionIndex);
        }
    }

    private void NewProfileButton_Click(object sender, RoutedEventArgs e)
    {
        // Asks about unsaved changes first, because creating a profile replaces the current rules.
        if (!CanReplaceCurrentRules("新建规则方案"))
        {
            return;
        }

        var window = new RuleProfileNameWindow("新建规则方案", "请输入新规则方案名称", "新建规则方案")
        {
            Owner = Window.GetWindow(this)
        };
        if (window.ShowDialog() == true)
        {
            _ruleProfiles.CreateNew(window.ProfileName);
            _workflow.SetFeedback(_ruleProfiles.StatusMessage);
            SelectCurrentProfileInComboBox();
            UpdateProfileStatus();
        }
    }

    private void SaveProfileButton_Click(object sender, RoutedEventArgs e)
    {
        TrySaveCurrentProfile();
    }

    /// <summary>
    /// Does not ask about unsaved changes. Edits are committed so that SaveAs sees them, and the
    /// suggested name is the current name followed by " 副本".
    /// </summary>
    private void SaveAsProfileButton_Click(object sender, RoutedEventArgs e)
    {
        CommitPendingEdits();
        var window = new RuleProfileNameWindow(
            "规则方案另存为",
            "请输入新规则方案名称",
            $"{_ruleProfiles.CurrentProfileName} 副本")
        {
            Owner = Window.GetWindow(this)
        };
        if (!window.ShowDialog().GetValueOrDefault())
        {
            return;
        }

        try
        {
            _ruleProfiles.SaveAs(window.ProfileName);
            _workflow.SetFeedback(_ruleProfiles.StatusMessage);
            SelectCurrentProfileInComboBox();
            UpdateProfileStatus();
        }
        catch (Exception ex)
        {
            AppLogService.WriteError("规则方案另存失败。", ex);
            MessageBox.Show(
                $"规则方案另存失败。\n\n{ex.Message}",
                "另存失败",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void DeleteProfileButton_Click(object sender, RoutedEventArgs e)
    {
        // Checks for unsaved changes before asking for confirmation, so a cancelled save stops the
        // delete before the Yes/No prompt appears.
        if (!CanReplaceCurrentRules("删除当前规则方案"))
        {
            return;
        }

        var confirmation = MessageBox.Show(
            $"确定删除规则方案“{_ruleProfiles.CurrentProfileName}”吗？\n\n此操作不会删除审核规则以外的任何文件。",
            "删除规则方案",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            _ruleProfiles.DeleteCurrent();
            _workflow.SetFeedback(_ruleProfiles.StatusMessage);
            SelectCurrentProfileInComboBox();
            UpdateProfileStatus();
        }
        catch (Exception ex)
        {
            AppLogService.WriteError("规则方案删除失败。", ex);
            MessageBox.Show(
                $"规则方案删除失败。\n\n{ex.Message}",
                "删除失败",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void ImportProfileButton_Click(object sender, RoutedEventArgs e)
    {
        // The busy check comes before the unsaved-changes dialog, so no prompt appears while
        // another import or export is running.
        if (_ruleProfiles.IsProfileOperationBusy || !CanReplaceCurrentRules("导入其他规则方案"))
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "导入规则方案JSON",
            Filter = "规则方案JSON (*.json)|*.json",
            CheckFileExists = true,
            Multiselect = false
        };
        if (!dialog.ShowDialog().GetValueOrDefault())
        {
            return;
        }

        // Disables both import and export until the finally block restores them, even when the
        // import throws.
        SetProfileOperationBusy(true, "正在导入……");
        try
        {
            _ruleProfiles.Import(dialog.FileName);
            _workflow.SetFeedback(_ruleProfiles.StatusMessage);
            SelectCurrentProfileInComboBox();
        }
        catch (Exception ex)
        {
            AppLogService.WriteError("规则方案导入失败，当前设置保持不变。", ex);
            MessageBox.Show(
                $"规则方案JSON损坏或内容无效，当前设置未改变，原文件未被覆盖。\n\n{ex.Message}",
                "导入失败",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            SetProfileOperationBusy(false, "导入JSON");
            UpdateProfileStatus();
        }
    }

    private void ExportProfileButton_Click(object sender, RoutedEventArgs e)
    {
        // Export only reads the current rules, so it skips the unsaved-changes prompt and only
        // commits pending edits.
        if (_ruleProfiles.IsProfileOperationBusy)
        {
            return;
        }

        CommitPendingEdits();
        // The suggested file name comes from MakeSafeFileName, so a profile name with path
        // characters still gives a usable default.
        var dialog = new SaveFileDialog
        {
            Title = "导出规则方案JSON",
            Filter = "规则方案JSON (*.json)|*.json",
            FileName = $"{MakeSafeFileName(_ruleProfiles.CurrentProfileName)}.json",
            AddExtension = true,
            DefaultExt = ".json",
            OverwritePrompt = true
        };
        if (!dialog.ShowDialog().GetValueOrDefault())
        {
            return;
        }

        SetProfileOperationBusy(true, "正在导出……");
        try
        {
            _ruleProfiles.Export(dialog.FileName);
            _workflow.SetFeedback(_ruleProfiles.StatusMessage);
        }
        catch (Exception ex)
        {
            AppLogService.WriteError("规则方案导出失败。", ex);
            MessageBox.Show(
                $"规则方案导出失败，请检查输出目录权限。\n\n{ex.Message}",
                "导出失败",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            SetProfileOperationBusy(false, "导出JSON");
            UpdateProfileStatus();
        }
    }

    /// <summary>
    /// When the section already equals the defaults, it only refreshes the button state and shows
    /// no prompt. On Yes, the section is reset and marked changed but not saved.
    /// </summary>
    private void ClearCurrentSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        CommitPendingEdits();
        if (!HasCurrentSectionSettings())
        {
            UpdateClearCurrentSettingsState();
            return;
        }

        var confirmation = MessageBox.Show(
            "是否清除当前规则页面的全部设置？\n\n只影响当前分类，不会自动保存，也不会修改其他分类。",
            "清除当前格式",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirmation == MessageBoxResult.Yes)
        {
            ResetCurrentSection();
            _ruleProfiles.MarkCurrentRulesChanged();
            _ruleProfiles.StatusMessage = "当前页面设置已清除，尚未保存";
            _workflow.SetFeedback(_ruleProfiles.StatusMessage);
            UpdateProfileStatus();
            UpdateClearCurrentSettingsState();
        }
    }

    /// <summary>
    /// Resets the same parts that SerializeCurrentSection compares for each index. Section 3 resets
    /// only CheckPersonRoles from the entity settings. Index 4 and any other value reset nothing.
    /// </summary>
    private void ResetCurrentSection()
    {
        var rules = AuditRuleStore.Current;
        switch (_currentSectionIndex)
        {
            case 0:
                rules.Basic.ResetToDefaults();
                break;
            case 1:
                rules.Page.ResetToDefaults();
                rules.Body.ResetToDefaults();
                break;
            case 2:
                // Heading levels are reset by index 0 through 5, six levels in all.
                for (var index = 0; index < 6; index++)
                {
                    rules.Heading.GetLevel(index).ResetToDefaults();
                }

                break;
            case 3:
                rules.Table.ResetToDefaults();
                rules.Image.ResetToDefaults();
                rules.Entity.CheckPersonRoles = false;
                break;
        }
    }

    /// <summary>
    /// Compares the serialized current section with the same section from a newly constructed
    /// AuditRuleSet, which is taken as the defaults, using ordinal string equality. For example, if
    /// only one page setting differs on section 1, the two JSON strings differ and the result is
    /// true.
    /// </summary>
    private bool HasCurrentSectionSettings()
    {
        var current = AuditRuleStore.Current;
        var defaults = new AuditRuleSet();
        var currentJson = SerializeCurrentSection(current);
        var defaultJson = SerializeCurrentSection(defaults);
        return !string.Equals(currentJson, defaultJson, StringComparison.Ordinal);
    }

    /// <summary>
    /// Sections that span several parts are wrapped in anonymous objects so they can be compared as
    /// one string. Indexes outside 0–3 fall back to the basic settings.
    /// </summary>
    private string SerializeCurrentSection(AuditRuleSet rules)
    {
        return _currentSectionIndex switch
        {
            0 => JsonSerializer.Serialize(rules.Basic),
            1 => JsonSerializer.Serialize(new { rules.Page, rules.Body }),
            2 => JsonSerializer.Serialize(rules.Heading),
            3 => JsonSerializer.Serialize(new { rules.Table, rules.Image, rules.Entity.CheckPersonRoles }),
            _ => JsonSerializer.Serialize(rules.Basic)
        };
    }

    /// <summary>
    /// Runs on every section switch and every profile property change, and each run serializes the
    /// section twice. It skips when the button field is null.
    /// </summary>
    private void UpdateClearCurrentSettingsState()
    {
        if (ClearCurrentSettingsButton is not null)
        {
            ClearCurrentSettingsButton.IsEnabled = HasCurrentSectionSettings();
        }
    }

    private void ProfileComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selections made by this code, items that are not profile summaries, and
        // reselection of the profile already loaded.
        if (_suppressProfileSelection ||
            ProfileComboBox.SelectedItem is not RuleProfileSummary summary ||
            summary.ProfileId == _ruleProfiles.CurrentProfileId)
        {
            return;
        }

        CommitPendingEdits();
        // When the user cancels, the combo box is put back on the current profile so it does not
        // show a profile that was never loaded.
        if (!CanReplaceCurrentRules("切换规则方案"))
        {
            SelectCurrentProfileInComboBox();
            return;
        }

        try
        {
            _ruleProfiles.LoadProfile(summary);
            _workflow.SetFeedback(_ruleProfiles.StatusMessage);
            SelectCurrentProfileInComboBox();
            UpdateProfileStatus();
        }
        catch (Exception ex)
        {
            AppLogService.WriteError("规则方案切换失败，当前设置保持不变。", ex);
            MessageBox.Show(
                $"规则方案无法读取，当前设置保持不变，原文件未被覆盖。\n\n{ex.Message}",
                "切换失败",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // After a failed load, the selection reverts as well, so the combo box matches the
            // rules still in use.
            SelectCurrentProfileInComboBox();
        }
    }

    /// <summary>
    /// Only Cancel stops the caller. Discard, and a Save that succeeded, both let the action go on.
    /// </summary>
    private bool CanReplaceCurrentRules(string actionDescription)
    {
        return ConfirmUnsavedChanges(actionDescription) != UnsavedRuleDecision.Cancel;
    }

    private void SelectCurrentProfileInComboBox()
    {
        // The flag is cleared in finally, so an exception while selecting cannot leave
        // SelectionChanged silenced for good.
        _suppressProfileSelection = true;
        try
        {
            ProfileComboBox.SelectedItem = _ruleProfiles.GetCurrentSummary();
        }
        finally
        {
            _suppressProfileSelection = false;
        }
    }

    private void UpdateProfileStatus()
    {
        // The status line reads "name｜change status｜message". Its colour uses the warning brush
        // while changes are unsaved and the success brush otherwise.
        RuleProfileStatusTextBlock.Text =
            $"{_ruleProfiles.CurrentProfileName}｜{_ruleProfiles.ChangeStatusText}｜{_ruleProfiles.StatusMessage}";
        RuleProfileStatusTextBlock.Foreground = GetBrush(
            _ruleProfiles.HasUnsavedChanges ? "WarningBrush" : "SuccessBrush");
    }

    /// <summary>
    /// The busy label goes on the import button when the text contains "导入" and on the export
    /// button otherwise. When isBusy is false, activeButtonText is ignored and both default labels
    /// come back.
    /// </summary>
    private void SetProfileOperationBusy(bool isBusy, string activeButtonText)
    {
        _ruleProfiles.IsProfileOperationBusy = isBusy;
        ImportProfileButton.IsEnabled = !isBusy;
        ExportProfileButton.IsEnabled = !isBusy;
        if (isBusy)
        {
            if (activeButtonText.Contains("导入", StringComparison.Ordinal))
            {
                ImportProfileButton.Content = activeButtonText;
            }
            else
            {
                ExportProfileButton.Content = activeButtonText;
            }
        }
        else
        {
            ImportProfileButton.Content = "导入JSON";
            ExportProfileButton.Content = "导出JSON";
        }
    }

    private void RuleProfiles_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        UpdateProfileStatus();
        UpdateClearCurrentSettingsState();
    }

    private void UpdateCategoryButtonStyles()
    {
        // The order must match _ruleSections, since the button index is compared with
        // _currentSectionIndex.
        var buttons = new[]
        {
            BasicRuleButton,
            PageAndBodyRuleButton,
            HeadingRuleButton,
            TableImageRuleButton,
            RuleEnablementButton
        };
        for (var index = 0; index < buttons.Length; index++)
        {
            var isSelected = index == _currentSectionIndex;
            buttons[index].Style = (Style)Application.Current.FindResource(
                isSelected ? "RuleCategoryCardSelectedStyle" : "RuleCategoryCardButtonStyle");
            // A resource reference rather than a fixed brush, so the foreground follows later
            // changes to the named brush resource.
            buttons[index].SetResourceReference(
                Control.ForegroundProperty,
                isSelected ? "OnPrimaryBrush" : "MainTextBrush");
        }
    }

    /// <summary>
    /// Walks the visual tree depth-first. Only controls in the tree are reached, which means the
    /// section currently in RuleContent, not the hidden ones.
    /// </summary>
    private static void CommitBindings(DependencyObject parent)
    {
        var childrenCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);

        for (var index = 0; index < childrenCount; index++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, index);
            if (child is TextBox textBox)
            {
                textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            }
            else if (child is ComboBox comboBox)
            {
                // Covers editable text as well as selection bindings; the null-conditional skips
                // properties that have no binding.
                comboBox.GetBindingExpression(ComboBox.TextProperty)?.UpdateSource();
                comboBox.GetBindingExpression(Selector.SelectedValueProperty)?.UpdateSource();
                comboBox.GetBindingExpression(Selector.SelectedItemProperty)?.UpdateSource();
            }

            CommitBindings(child);
        }
    }

    /// <summary>
    /// Replaces each character that is invalid in a file name with '_', so "A/B" becomes "A_B". A
    /// name that ends up empty or whitespace becomes "规则方案".
    /// </summary>
    private static string MakeSafeFileName(string value)
    {
        foreach (var invalidCharacter in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(invalidCharacter, '_');
        }

        return string.IsNullOrWhiteSpace(value) ? "规则方案" : value;
    }

    private static Brush GetBrush(string resourceKey)
    {
        // Throws if the key is missing from application resources or the resource is not a Brush.
        return (Brush)Application.Current.FindResource(resourceKey);
    }
}
