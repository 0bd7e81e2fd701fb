using System.Windows;

namespace ShopManager.View.Dialogs
{
    /// <summary>
    /// Interaction logic for ManageServersDialog.xaml
    /// </summary>
    public partial class ManageServersDialog : Window
    {
        public ManageServersDialog()
        {
            InitializeComponent();
        }
    }
}
