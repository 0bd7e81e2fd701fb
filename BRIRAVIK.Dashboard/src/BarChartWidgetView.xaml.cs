using System.Windows.Controls;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Shows a widget's ChartData as bars, one per label, the first at the bottom.
    /// </summary>
    public partial class BarChartWidgetView : UserControl
    {
        public BarChartWidgetView()
        {
            InitializeComponent();
        }
    }
}
