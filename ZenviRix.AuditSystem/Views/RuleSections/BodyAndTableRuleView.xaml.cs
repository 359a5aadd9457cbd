using System.Windows;
using System.Windows.Controls;
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Views.RuleSections
{
    public partial class BodyAndTableRuleView : UserControl
    {
        /// <summary>
        /// This view has no code-behind logic; it hosts TableRuleView and ImageRuleView.
        /// </summary>
        public BodyAndTableRuleView()
        {
            InitializeComponent();
        }
    }
}
