using System.Windows.Controls;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Settings of a production totals widget: how it shows, its date range and its groups of stations.
    /// </summary>
    public partial class ProductionTotalsWidgetConfigurationView : UserControl
    {
        public ProductionTotalsWidgetConfigurationView()
        {
            InitializeComponent();
        }
    }
}
