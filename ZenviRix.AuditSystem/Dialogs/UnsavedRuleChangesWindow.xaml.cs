/*
 * Three-way prompt before an action that would lose unsaved rule edits. Save and Discard close
 * with DialogResult true, Cancel closes with false, and the caller reads Decision. Closing the
 * window any other way leaves Decision at the enum's default value.
 */
using System.Windows;

namespace ZenviRix.AuditSystem.Dialogs;

public partial class UnsavedRuleChangesWindow : Window
{
    public UnsavedRuleChangesWindow(string actionDescription)
    {
        InitializeComponent();
        DescriptionTextBlock.Text = $"{actionDescription}前，请选择保存当前修改、不保存继续，或取消本次操作。";
    }

    public UnsavedRuleDecision Decision { get; private set; }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        Decision = UnsavedRuleDecision.Save;
        DialogResult = true;
    }

    private void DiscardButton_Click(object sender, RoutedEventArgs e)
    {
        Decision = UnsavedRuleDecision.Discard;
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Decision = UnsavedRuleDecision.Cancel;
        DialogResult = false;
    }
}
