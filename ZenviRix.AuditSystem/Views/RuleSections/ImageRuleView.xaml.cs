/*
 * Binds the image rule section to the image settings of the current rule set, which are read once
 * for DataContext. Entity settings are exposed separately.
 */
using System.Windows;
using System.Windows.Controls;
using ZenviRix.AuditSystem.Models;

namespace ZenviRix.AuditSystem.Views.RuleSections
{
    public partial class ImageRuleView : UserControl
    {
        private ImageRuleSettings Settings => Services.AuditRuleStore.Current.Image;

        public EntityRuleSettings EntitySettings => Services.AuditRuleStore.Current.Entity;

        public ImageRuleView()
        {
            InitializeComponent();
            DataContext = Settings;
        }
    }
}
