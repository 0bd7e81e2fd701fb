using System.Windows.Controls;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Shows a widget's ChartData as columns, one per label.
    /// </summary>
    public partial class ColumnChartWidgetView : UserControl
    {
        public ColumnChartWidgetView()
        {
            InitializeComponent();
        }
    }
}
