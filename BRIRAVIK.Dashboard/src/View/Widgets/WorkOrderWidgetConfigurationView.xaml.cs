using System.Windows.Controls;

namespace BRIRAVIK.Dashboard.View.Widgets
{
    /// <summary>
    /// Settings of a work orders widget.
    /// </summary>
    public partial class WorkOrderWidgetConfigurationView : UserControl
    {
        public WorkOrderWidgetConfigurationView()
        {
            InitializeComponent();
        }
    }
}
