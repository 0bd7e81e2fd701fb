using System.Windows;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Arranges machines into the groups of a production totals widget; its view model is a ProductionTotalsStationsConfigurationViewModel.
    /// </summary>
    public partial class ProductionTotalsStationsConfigurationView : Window
    {
        public ProductionTotalsStationsConfigurationView()
        {
            InitializeComponent();
        }
    }
}
