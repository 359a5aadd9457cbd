using System.Windows.Controls;

namespace ZenviRix.AuditSystem.Views.RuleSections;

/// <summary>
/// BasicAndPageRuleView.xaml 的交互逻辑
/// </summary>
public partial class BasicAndPageRuleView : UserControl
{
    /// <summary>
    /// Its XAML holds no controls yet; rules for this section are bound elsewhere.
    /// </summary>
    public BasicAndPageRuleView()
    {
        InitializeComponent();
    }
}
