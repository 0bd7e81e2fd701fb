using System.Windows.Controls;

namespace BRIRAVIK.Dashboard.View.Widgets
{
    /// <summary>
    /// Shows a machine's downtime as totals or as a chart, as the widget's SelectedTemplate says.
    /// </summary>
    public partial class DowntimeWidgetView : UserControl
    {
        public DowntimeWidgetView()
        {
            InitializeComponent();
        }
    }
}
