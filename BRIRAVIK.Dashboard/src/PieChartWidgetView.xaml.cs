using System.Windows.Controls;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Shows each point of a widget's ChartData as its share of the whole, with a legend.
    /// </summary>
    public partial class PieChartWidgetView : UserControl
    {
        public PieChartWidgetView()
        {
            InitializeComponent();
        }
    }
}
