using System.Windows;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Adds, removes, orders and sizes the dashboards of a container; its view model is a ManageDashboardsViewModel.
    /// </summary>
    public partial class ManageDashboardsDialog : Window
    {
        public ManageDashboardsDialog()
        {
            InitializeComponent();
        }
    }
}
