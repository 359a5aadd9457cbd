/*
 * Shows the basic rule section: its DataContext is the current rule set's basic settings, and the
 * entity settings are exposed publicly for XAML binding through the control.
 */
using System.Windows.Controls;
using ZenviRix.AuditSystem.Models;
using ZenviRix.AuditSystem.Services;

namespace ZenviRix.AuditSystem.Views.RuleSections;

/// <summary>
/// BasicRuleView.xaml 的交互逻辑
/// </summary>
public partial class BasicRuleView : UserControl
{
    private BasicRuleSettings Settings => AuditRuleStore.Current.Basic;
    public EntityRuleSettings EntitySettings => AuditRuleStore.Current.Entity;

    public BasicRuleView()
    {
        InitializeComponent();
        DataContext = Settings;
    }
}
