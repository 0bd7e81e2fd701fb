using System.Windows;

namespace ShopManager.View
{
    /// <summary>
    /// Interaction logic for ManageUsersDialog.xaml
    /// </summary>
    public partial class ManageUsersDialog : Window
    {
        public ManageUsersDialog()
        {
            InitializeComponent();
        }
    }
}
