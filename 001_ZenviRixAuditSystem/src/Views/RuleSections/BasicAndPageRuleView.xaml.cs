using System.Windows.Controls;

namespace ZenviRix.AuditSystem.Views.RuleSections;

/// <summary>
/// BasicAndPageRuleView.xaml 的交互逻辑
/// </summary>
public partial class BasicAndPageRuleView : UserControl
{
    /// <summary>
    /// Hosts PageRuleView and BodyRuleView; each binds its own settings.
    /// </summary>
    public BasicAndPageRuleView()
    {
        InitializeComponent();
    }
}
