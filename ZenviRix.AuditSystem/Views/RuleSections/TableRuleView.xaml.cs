/*
 * Binds the table rule section to the table settings of the current rule set. Decimal inputs are
 * limited like the page section's, but with up to three whole digits. The line-spacing value box
 * is enabled only when it applies, and that state is recomputed on load, when the line-spacing
 * check box changes and when the spacing-type selection changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Views.RuleSections
{
    public partial class TableRuleView : UserControl
    {
        private TableRuleSettings Settings => Services.AuditRuleStore.Current.Table;

        public TableRuleView()
        {
            InitializeComponent();
            DataContext = Settings;
            Loaded += TableRuleView_Loaded;
        }

        private void TableRuleView_Loaded(object sender, RoutedEventArgs e)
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
            // The handlers can run before the named controls are connected, for example while the
            // XAML is loading, so the method returns early when a control is missing.
            if (LineSpacingValueTextBox == null || LineSpacingTypeComboBox == null || CheckLineSpacingCheckBox == null)
            {
                return;
            }

            // Falls back to the stored setting when the combo box has no selected value yet.
            string selectedLineSpacingType = LineSpacingTypeComboBox.SelectedValue?.ToString()
                ?? Settings.LineSpacingType;
            // The value box is enabled only when the check box is checked and the fixed-value type
            // is selected. Any other type, or an unchecked box, disables it.
            bool shouldEnableLineSpacingValue =
                CheckLineSpacingCheckBox.IsChecked == true &&
                selectedLineSpacingType == "固定值";

            LineSpacingValueTextBox.IsEnabled = shouldEnableLineSpacingValue;
        }

        private void DecimalOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is not TextBox textBox)
            {
                return;
            }

            // The candidate text is the box text with the selection replaced by the typed text.
            string candidate = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength);
            candidate = candidate.Insert(textBox.SelectionStart, e.Text);
            e.Handled = !IsValidDecimalInput(candidate);
        }

        private void DecimalOnly_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (sender is not TextBox textBox || !e.DataObject.GetDataPresent(DataFormats.UnicodeText))
            {
                e.CancelCommand();
                return;
            }

            string pastedText = e.DataObject.GetData(DataFormats.UnicodeText)?.ToString() ?? string.Empty;
            string candidate = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength);
            candidate = candidate.Insert(textBox.SelectionStart, pastedText);

            if (!IsValidDecimalInput(candidate))
            {
                e.CancelCommand();
            }
        }

        private static bool IsValidDecimalInput(string text)
        {
            // Accepts up to three digits, then optionally a dot or comma and up to two decimals.
            // For example, "120,5" passes, while "1234" and "1.234" fail.
            return string.IsNullOrEmpty(text) || Regex.IsMatch(text, @"^\d{0,3}([.,]\d{0,2})?$");
        }
    }
}
