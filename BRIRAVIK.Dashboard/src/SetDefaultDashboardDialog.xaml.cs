using System.Windows;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Stores chosen dashboards as the default of chosen user groups; its view model is a SetDefaultDashboardViewModel.
    /// </summary>
    public partial class SetDefaultDashboardDialog : Window
    {
        public SetDefaultDashboardDialog()
        {
            InitializeComponent();
        }
    }
}
