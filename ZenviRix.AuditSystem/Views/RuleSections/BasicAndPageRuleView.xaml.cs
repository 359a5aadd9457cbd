using System.Windows.Controls;
using ZenviRix.AuditSystem.Models;
using ZenviRix.AuditSystem.Services;

namespace ZenviRix.AuditSystem.Views.RuleSections;

/// <summary>
/// BasicAndPageRuleView.xaml 的交互逻辑
/// </summary>
public partial class BasicAndPageRuleView : UserControl
{
    /// <summary>
    /// Public so the XAML can bind the character-check group to it through the control itself.
    /// </summary>
    public OtherRuleSettings OtherSettings => AuditRuleStore.Current.Other;

    /// <summary>
    /// Hosts PageRuleView and BodyRuleView; each binds its own settings.
    /// </summary>
    public BasicAndPageRuleView()
    {
        InitializeComponent();
    }
}
