using System.Windows.Controls;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Picks the machine of an OEE widget; the machines come from the configure dialog's view model.
    /// </summary>
    public partial class OeeDashboardWidgetConfigurationView : UserControl
    {
        public OeeDashboardWidgetConfigurationView()
        {
            InitializeComponent();
        }
    }
}
