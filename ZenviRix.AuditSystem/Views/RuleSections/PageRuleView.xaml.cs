/*
 * Binds the page rule section to the page settings of the current rule set and limits the decimal
 * text boxes to short numbers. Typed and pasted text are both checked against the text the box
 * would hold after the edit, so replacing a selection is judged correctly.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Views.RuleSections
{
    public partial class PageRuleView : UserControl
    {
        private PageRuleSettings Settings => Services.AuditRuleStore.Current.Page;

        public PageRuleView()
        {
            InitializeComponent();
            DataContext = Settings;
        }

        private void DecimalOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is not TextBox textBox)
            {
                return;
            }

            // Builds the would-be text by removing the selected range and inserting the new text
            // at the caret. Setting Handled rejects the keystroke.
            string candidate = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength);
            candidate = candidate.Insert(textBox.SelectionStart, e.Text);
            e.Handled = !IsValidDecimalInput(candidate);
        }

        private void DecimalOnly_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // A paste that carries no Unicode text is cancelled outright.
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
            // Accepts up to two digits, then optionally a dot or comma and up to two more digits.
            // For example, "12.5" and "3," pass, and "123" fails; an empty box is allowed.
            return string.IsNullOrEmpty(text) || Regex.IsMatch(text, @"^\d{0,2}([.,]\d{0,2})?$");
        }
    }
}
