/*
 * Edits the body rule settings from AuditRuleStore.Current.Body, which also serves as the data
 * context. Loading, toggling the line spacing check and changing the spacing type all rerun one
 * update that enables the spacing value box. Typed or pasted text in decimal boxes is first built
 * as the text would look after the edit, then tested against one pattern and rejected if it fails.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZenviRix.AuditSystem.Models;
using ZenviRix.AuditSystem.Services;

namespace ZenviRix.AuditSystem.Views.RuleSections;

public partial class BodyRuleView : UserControl
{
    private BodyRuleSettings Settings => AuditRuleStore.Current.Body;

    public BodyRuleView()
    {
        InitializeComponent();
        DataContext = Settings;
        Loaded += BodyRuleView_Loaded;
    }

    private void BodyRuleView_Loaded(object sender, RoutedEventArgs e)
    {
        UpdateLineSpacingValueState();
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
        // These handlers can fire while InitializeComponent is still building the view, before
        // every named element is assigned.
        if (LineSpacingValueTextBox == null || LineSpacingTypeComboBox == null || CheckLineSpacingCheckBox == null)
        {
            return;
        }

        // With no selection, the stored setting decides, so the box state still matches the
        // settings.
        var selectedType = LineSpacingTypeComboBox.SelectedValue?.ToString() ?? Settings.LineSpacingType;
        var enabled = CheckLineSpacingCheckBox.IsChecked == true && selectedType == "固定值";
        LineSpacingValueTextBox.IsEnabled = enabled;
    }

    private void DecimalOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            return;
        }

        // The selected text is removed first because typing replaces it.
        var nextText = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength);
        nextText = nextText.Insert(textBox.SelectionStart, e.Text);
        e.Handled = !IsValidDecimalInput(nextText);
    }

    private void DecimalOnly_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        // Non-text pastes are cancelled outright.
        if (sender is not TextBox textBox || !e.DataObject.GetDataPresent(DataFormats.UnicodeText))
        {
            e.CancelCommand();
            return;
        }

        var pasteText = e.DataObject.GetData(DataFormats.UnicodeText)?.ToString() ?? string.Empty;
        var nextText = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength);
        nextText = nextText.Insert(textBox.SelectionStart, pasteText);

        if (!IsValidDecimalInput(nextText))
        {
            e.CancelCommand();
        }
    }

    private static bool IsValidDecimalInput(string text)
    {
        // Empty text is allowed so the box can be cleared.
        if (string.IsNullOrEmpty(text))
        {
            return true;
        }

        // Up to three digits, then optionally a dot or comma and up to two digits: "12,5" passes,
        // while "1234" and "1.234" fail.
        return System.Text.RegularExpressions.Regex.IsMatch(text, @"^\d{0,3}([.,]\d{0,2})?$");
    }
}
