using System.Windows;

namespace ShopManager.View.Dialogs
{
    /// <summary>
    /// Interaction logic for ChartSettingsDialog.xaml
    /// </summary>
    public partial class ChartSettingsDialog : Window
    {
        public ChartSettingsDialog()
        {
            InitializeComponent();
        }
    }
}
