using System.Windows;

namespace ShopManager.View.Dialogs
{
    /// <summary>
    /// Interaction logic for DowntimeManagerDialog.xaml
    /// </summary>
    public partial class DowntimeManagerDialog : Window
    {
        public DowntimeManagerDialog()
        {
            InitializeComponent();
        }
    }
}
