/*
 * Modal prompt for a rule profile name. The caller supplies the title, the prompt and a starting
 * name, and reads the trimmed ProfileName after DialogResult comes back true.
 */
using System.Windows;

namespace ZenviRix.AuditSystem.Dialogs;

public partial class RuleProfileNameWindow : Window
{
    public RuleProfileNameWindow(string title, string prompt, string initialName)
    {
        InitializeComponent();
        Title = title;
        PromptTextBlock.Text = prompt;
        ProfileNameTextBox.Text = initialName;
        // Focus and select-all wait for Loaded, so the user's first keystroke replaces the initial
        // name.
        Loaded += (_, _) =>
        {
            ProfileNameTextBox.Focus();
            ProfileNameTextBox.SelectAll();
        };
    }

    public string ProfileName => ProfileNameTextBox.Text.Trim();

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        // A blank or all-space name keeps the dialog open and shows an inline message instead of
        // closing.
        if (string.IsNullOrWhiteSpace(ProfileName))
        {
            ValidationTextBlock.Text = "规则方案名称不能为空。";
            ValidationTextBlock.Visibility = Visibility.Visible;
            ProfileNameTextBox.Focus();
            return;
        }

        DialogResult = true;
    }
}
