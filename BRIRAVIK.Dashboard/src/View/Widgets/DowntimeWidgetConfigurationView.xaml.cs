using System.Windows.Controls;

namespace BRIRAVIK.Dashboard.View.Widgets
{
    /// <summary>
    /// Settings of a downtime widget; the machines come from the configure dialog's view model.
    /// </summary>
    public partial class DowntimeWidgetConfigurationView : UserControl
    {
        public DowntimeWidgetConfigurationView()
        {
            InitializeComponent();
        }
    }
}
