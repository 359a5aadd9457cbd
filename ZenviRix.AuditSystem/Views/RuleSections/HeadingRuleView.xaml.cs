using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZenviRix.AuditSystem.Models;
using ZenviRix.AuditSystem.Services;

namespace ZenviRix.AuditSystem.Views.RuleSections;

public partial class HeadingRuleView : UserControl
{
    /// <summary>
    /// Heading section of the shared rule store, captured once here; every edit in this view
    /// changes this object directly rather than a copy owned by the view.
    /// </summary>
    private readonly HeadingRuleSettings _headingSettings;
    /// <summary>
    /// The six per-level settings in level order, so index 0 is level 1; _currentLevelIndex always
    /// indexes into this array and the level buttons use the same positions.
    /// </summary>
    private readonly HeadingLevelRuleSettings[] _levels;
    private int _currentLevelIndex;
    /// <summary>
    /// Result of the most recent batch apply, kept so Undo can revert exactly that one batch; null
    /// when there is nothing to undo.
    /// </summary>
    private HeadingBatchApplySnapshot _lastBatchSnapshot;

    private HeadingLevelRuleSettings CurrentLevel => _levels[_currentLevelIndex];

    public HeadingRuleView()
    {
        InitializeComponent();
        _headingSettings = AuditRuleStore.Current.Heading;
        _levels = [
            _headingSettings.Level1, _headingSettings.Level2, _headingSettings.Level3,
            _headingSettings.Level4, _headingSettings.Level5, _headingSettings.Level6];
        // By Loaded the bindings have pushed the level's values into the check box and combo box,
        // so the line spacing text box's enabled state is recomputed from settled control values.
        Loaded += HeadingRuleView_Loaded;
        // Starts on level 1 so DataContext is set and the XAML bindings point at a level object
        // before the view is shown.
        ShowHeadingLevel(0);
    }

    public HeadingRecognitionSettings RecognitionSettings => _headingSettings.RecognitionSettings;

    private void HeadingRuleView_Loaded(object sender, RoutedEventArgs e)
    {
        UpdateLineSpacingValueState();
    }

    private void ShowHeadingLevel(int levelIndex)
    {
        // Out-of-range indices, such as a button Tag outside 0 to 5, are ignored and the current
        // level stays shown.
        if (levelIndex < 0 || levelIndex >= _levels.Length)
        {
            return;
        }

        _currentLevelIndex = levelIndex;
        // Swapping DataContext rebinds every level-specific control to the chosen level object;
        // edits go straight into that object, and no values are copied between levels.
        DataContext = CurrentLevel;
        UpdateLevelButtonStyles();
        UpdateLineSpacingValueState();
    }

    private void ScanDocumentStylesButton_Click(object sender, RoutedEventArgs e)
    {
        if (!DocumentImportStore.HasSelectedFile)
        {
            MessageBox.Show("请先在主流程中选择一个Word文档，再扫描其中的段落样式。", "扫描当前文档样式", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // Scan receives the heading settings as well as the file path; any exception it throws
            // is shown as a warning, and the list keeps its previous items.
            var styles = HeadingStyleScanService.Scan(DocumentImportStore.SelectedFilePath, _headingSettings);
            ScannedStylesListBox.ItemsSource = styles;
        }
        catch (System.Exception exception)
        {
            MessageBox.Show("扫描Word样式失败：" + exception.Message, "扫描当前文档样式", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void MapSelectedStyleButton_Click(object sender, RoutedEventArgs e)
    {
        if (ScannedStylesListBox.SelectedItem is not HeadingStyleScanItem selected)
        {
            MessageBox.Show("请先选择一个需要映射的Word段落样式。", "标题样式映射", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Drops any existing mapping for this style before adding the new one, matching by id, or
        // by name when the selected name is non-blank, both case-insensitively; && binds tighter
        // than ||, so a blank name never matches by name. Remapping therefore moves a style to the
        // current level instead of duplicating it.
        _headingSettings.StyleMappings.RemoveAll(item =>
            string.Equals(item.StyleId, selected.StyleId, System.StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrWhiteSpace(selected.StyleName)
                && string.Equals(item.StyleName, selected.StyleName, System.StringComparison.OrdinalIgnoreCase));

        _headingSettings.StyleMappings.Add(new HeadingStyleMapping
        {
            StyleId = selected.StyleId,
            StyleName = selected.StyleName,
            HeadingLevel = CurrentLevel.LevelNumber,
        });

        // The mapped styles text prefers the id and falls back to the name, e.g. id "Heading1"
        // with name "heading 1" adds "Heading1".
        var canonicalStyle = string.IsNullOrWhiteSpace(selected.StyleId) ? selected.StyleName : selected.StyleId;
        // Splitting on both CR and LF with empty entries removed keeps CRLF from producing blank
        // lines, and trimming plus the case-insensitive Contains means an existing " heading1 "
        // line prevents a duplicate.
        var mappingLines = CurrentLevel.MappedStylesText.Split(['\r', '\n'], System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
        if (!mappingLines.Contains(canonicalStyle, System.StringComparer.OrdinalIgnoreCase))
        {
            // Rejoining with Environment.NewLine also drops any blank lines that were in the text,
            // but only when a new style is actually appended.
            CurrentLevel.MappedStylesText = string.Join(System.Environment.NewLine, mappingLines.Append(canonicalStyle));
        }

        // Rescans with the updated settings so the list is rebuilt against the new mapping; this
        // repeats the file check and error handling of the scan button.
        ScanDocumentStylesButton_Click(sender, e);
    }

    private void HeadingLevelButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
        {
            return;
        }

        // Tag holds the zero-based level index as text; a missing or non-numeric Tag leaves the
        // view unchanged.
        if (!int.TryParse(button.Tag?.ToString(), out var levelIndex))
        {
            return;
        }

        ShowHeadingLevel(levelIndex);
    }

    private void UpdateLevelButtonStyles()
    {
        // Order must match _levels, since a button is highlighted when its position equals
        // _currentLevelIndex.
        var buttons = new[] { Level1Button, Level2Button, Level3Button, Level4Button, Level5Button, Level6Button };
        for (var index = 0; index < buttons.Length; index++)
        {
            var selected = index == _currentLevelIndex;
            buttons[index].Background = GetBrush(selected ? "PrimaryBrush" : "WindowBackgroundBrush");
            buttons[index].Foreground = GetBrush(selected ? "OnPrimaryBrush" : "MainTextBrush");
            buttons[index].BorderBrush = GetBrush(selected ? "PrimaryBrush" : "BorderBrush");
            buttons[index].FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }

    private static Brush GetBrush(string resourceKey)
    {
        // FindResource throws when the key is not found in the application's resources, so every
        // key used above must exist there.
        return (Brush)Application.Current.FindResource(resourceKey);
    }

    private void ApplyBatchButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Pushes pending text edits into the settings first, so the batch copies what the user
            // currently sees rather than values from before the last edit.
            UpdateAllBindings();
            // Source level is 1-based and read from the selected item's Tag; with no selection or
            // a non-numeric Tag it defaults to level 1.
            var sourceLevel = BatchSourceLevelComboBox.SelectedItem is ComboBoxItem sourceItem
                && int.TryParse(sourceItem.Tag?.ToString(), out var parsedSourceLevel)
                    ? parsedSourceLevel
                    : 1;
            // Each checked box ORs in one flag; with nothing checked the request carries None and
            // the outcome is left to the service.
            var properties = HeadingBatchFormatProperty.None;
            if (BatchFontNameCheckBox.IsChecked == true) properties |= HeadingBatchFormatProperty.FontName;
            if (BatchFontSizeCheckBox.IsChecked == true) properties |= HeadingBatchFormatProperty.FontSize;
            if (BatchFontColorCheckBox.IsChecked == true) properties |= HeadingBatchFormatProperty.FontColor;
            if (BatchBoldCheckBox.IsChecked == true) properties |= HeadingBatchFormatProperty.Bold;
            if (BatchItalicCheckBox.IsChecked == true) properties |= HeadingBatchFormatProperty.Italic;
            if (BatchUnderlineCheckBox.IsChecked == true) properties |= HeadingBatchFormatProperty.Underline;
            if (BatchAlignmentCheckBox.IsChecked == true) properties |= HeadingBatchFormatProperty.Alignment;
            if (BatchLineSpacingCheckBox.IsChecked == true) properties |= HeadingBatchFormatProperty.LineSpacing;
            if (BatchSpaceBeforeCheckBox.IsChecked == true) properties |= HeadingBatchFormatProperty.SpaceBefore;
            if (BatchSpaceAfterCheckBox.IsChecked == true) properties |= HeadingBatchFormatProperty.SpaceAfter;
            if (BatchLeftIndentCheckBox.IsChecked == true) properties |= HeadingBatchFormatProperty.LeftIndent;
            if (BatchRightIndentCheckBox.IsChecked == true) properties |= HeadingBatchFormatProperty.RightIndent;
            if (BatchFirstIndentCheckBox.IsChecked == true) properties |= HeadingBatchFormatProperty.FirstLineIndent;

            // Converts check box position to a 1-based level, e.g. boxes 2 and 4 checked gives [2,
            // 4].
            var targetLevels = new[]
            {
                BatchTarget1CheckBox, BatchTarget2CheckBox, BatchTarget3CheckBox,
                BatchTarget4CheckBox, BatchTarget5CheckBox, BatchTarget6CheckBox,
            }
            .Select((checkBox, index) => new { checkBox, level = index + 1 })
            .Where(item => item.checkBox.IsChecked == true)
            .Select(item => item.level)
            .ToArray();

            // Only the latest snapshot is kept, so a second apply replaces the first and Undo can
            // then revert only the most recent batch.
            _lastBatchSnapshot = HeadingFormatBatchApplyService.Apply(
                _headingSettings,
                new HeadingBatchApplyRequest
                {
                    SourceLevel = sourceLevel,
                    TargetLevels = targetLevels,
                    Properties = properties,
                    IncludeRecognitionAndNumbering = BatchIncludeNumberingCheckBox.IsChecked == true,
                });
            UndoBatchButton.IsEnabled = true;
            // The listed levels come from the returned snapshot rather than from the request,
            // joined with "、", e.g. "2、4".
            BatchStatusTextBlock.Text = $"已从{sourceLevel}级应用到：{string.Join("、", _lastBatchSnapshot.TargetLevels)}级；规则方案尚未保存。";
        }
        catch (System.InvalidOperationException exception)
        {
            // Only InvalidOperationException is turned into a status message; on failure the
            // previous snapshot and the Undo button state are left as they were.
            BatchStatusTextBlock.Text = exception.Message;
        }
    }

    private void UndoBatchButton_Click(object sender, RoutedEventArgs e)
    {
        // Guards repeated clicks once the snapshot has been consumed.
        if (_lastBatchSnapshot is null)
        {
            return;
        }

        HeadingFormatBatchApplyService.Undo(_headingSettings, _lastBatchSnapshot);
        // Clearing the snapshot after undoing stops the same snapshot from being reverted twice.
        _lastBatchSnapshot = null;
        UndoBatchButton.IsEnabled = false;
        BatchStatusTextBlock.Text = "已撤销上次批量应用；规则方案尚未保存。";
    }

    private void CancelBatchButton_Click(object sender, RoutedEventArgs e)
    {
        // Only the numbering check box is reset; the other batch selections and all heading
        // settings stay as they are.
        BatchIncludeNumberingCheckBox.IsChecked = false;
        BatchStatusTextBlock.Text = "已取消当前批量选择，未修改标题格式。";
    }

    private void LineSpacingRuleState_Changed(object sender, RoutedEventArgs e)
    {
        UpdateLineSpacingValueState();
    }

    private void LineSpacingTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateLineSpacingValueState();
    }

    private void UpdateLineSpacingValueState()
    {
        // Checked and SelectionChanged handlers can fire while InitializeComponent is still
        // building the tree, before these named fields are assigned.
        if (LineSpacingValueTextBox is null || LineSpacingTypeComboBox is null || CheckLineSpacingCheckBox is null)
        {
            return;
        }

        // Prefers the combo box's live selection, which can be ahead of the bound value, and falls
        // back to the level's stored type.
        var selectedType = LineSpacingTypeComboBox.SelectedValue?.ToString() ?? CurrentLevel.LineSpacingType;
        // The value box is enabled only when the level is enabled, line spacing checking is on and
        // the fixed-value type is chosen; a disabled level keeps it disabled even with fixed value
        // selected.
        var requiresFixedValue = CurrentLevel.IsEnabled
            && CheckLineSpacingCheckBox.IsChecked == true
            && selectedType == "固定值";

        LineSpacingValueTextBox.IsEnabled = requiresFixedValue;
    }

    private void UpdateAllBindings()
    {
        FontNameComboBox.GetBindingExpression(ComboBox.TextProperty)?.UpdateSource();
        // Every text box whose value validation or batch apply reads must be listed here, or its
        // last edit may not reach the settings.
        foreach (var textBox in new[]
        {
            RecognitionValueTextBox, MappedStylesTextBox, LineSpacingValueTextBox,
            SpaceBeforeTextBox, SpaceAfterTextBox, LeftIndentTextBox,
            RightIndentTextBox, FirstLineIndentTextBox
        })
        {
            textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }
    }

    private bool ValidateCurrentLevel()
    {
        // Disabled levels skip every check below.
        if (!CurrentLevel.IsEnabled)
        {
            return true;
        }

        if (!CurrentLevel.UseWordStyleMappings
            && !CurrentLevel.UseOutlineLevel
            && !CurrentLevel.UseNumberingLevel
            && !CurrentLevel.UseNumberingPattern)
        {
            MessageBox.Show("请至少启用一种标题识别条件。", "标题格式", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // Either the mapped styles text or the recognition value is enough to pass this check.
        if (CurrentLevel.UseWordStyleMappings
            && string.IsNullOrWhiteSpace(CurrentLevel.MappedStylesText)
            && string.IsNullOrWhiteSpace(CurrentLevel.RecognitionValue))
        {
            MessageBox.Show("已启用Word样式映射，请至少填写一个映射样式。", "标题格式", MessageBoxButton.OK, MessageBoxImage.Warning);
            MappedStylesTextBox.Focus();
            return false;
        }

        if (CurrentLevel.CheckFontName && string.IsNullOrWhiteSpace(CurrentLevel.FontName))
        {
            MessageBox.Show("请输入标题字体名称。", "标题格式", MessageBoxButton.OK, MessageBoxImage.Warning);
            FontNameComboBox.Focus();
            return false;
        }

        // Each numeric check runs only when its Check flag is on, with inclusive ranges: fixed
        // line spacing 1 to 200, spacing before and after 0 to 100, first-line indent 0 to 20;
        // validation stops at the first failure.
        if (CurrentLevel.CheckLineSpacing && CurrentLevel.LineSpacingType == "固定值"
            && !ValidateNumber(LineSpacingValueTextBox, CurrentLevel.LineSpacingValue, "固定行距", 1, 200))
        {
            return false;
        }

        if (CurrentLevel.CheckSpaceBefore && !ValidateNumber(SpaceBeforeTextBox, CurrentLevel.SpaceBefore, "段前间距", 0, 100))
        {
            return false;
        }

        if (CurrentLevel.CheckSpaceAfter && !ValidateNumber(SpaceAfterTextBox, CurrentLevel.SpaceAfter, "段后间距", 0, 100))
        {
            return false;
        }

        if (CurrentLevel.CheckFirstLineIndent && !ValidateNumber(FirstLineIndentTextBox, CurrentLevel.FirstLineIndent, "首行缩进", 0, 20))
        {
            return false;
        }

        return true;
    }

    private bool ValidateNumber(TextBox textBox, string valueText, string fieldName, decimal minimum, decimal maximum)
    {
        // A comma is accepted as the decimal separator: "12,5" becomes "12.5" and parses as 12.5
        // under the invariant culture; blank text fails to parse.
        var normalized = valueText.Trim().Replace(',', '.');
        if (!decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            || value < minimum
            || value > maximum)
        {
            MessageBox.Show($"{fieldName}请输入{minimum}到{maximum}之间的数值。", "标题格式", MessageBoxButton.OK, MessageBoxImage.Warning);
            textBox.Focus();
            textBox.SelectAll();
            return false;
        }

        return true;
    }

    private void DecimalOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            return;
        }

        // Builds the text as it would read after this input replaces the selection, e.g. "12" with
        // the caret at the end plus "." gives "12." and is allowed, while "123" plus "4" gives
        // "1234" and is blocked.
        var candidate = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength);
        candidate = candidate.Insert(textBox.SelectionStart, e.Text);
        e.Handled = !IsValidDecimalInput(candidate);
    }

    private void DecimalOnly_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        // Pastes without Unicode text are cancelled outright.
        if (sender is not TextBox textBox || !e.DataObject.GetDataPresent(DataFormats.UnicodeText))
        {
            e.CancelCommand();
            return;
        }

        var pastedText = e.DataObject.GetData(DataFormats.UnicodeText)?.ToString() ?? string.Empty;
        var candidate = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength)
            .Insert(textBox.SelectionStart, pastedText);
        if (!IsValidDecimalInput(candidate))
        {
            e.CancelCommand();
        }
    }

    private static bool IsValidDecimalInput(string text)
    {
        // Empty text is allowed so the user can clear the box before typing a new value.
        if (string.IsNullOrEmpty(text))
        {
            return true;
        }

        // Allows up to three integer digits and up to two decimals after "." or ",", e.g. "150.25"
        // passes while "1000" and "1.234" are rejected.
        return Regex.IsMatch(text, @"^\d{0,3}([.,]\d{0,2})?$");
    }
}
