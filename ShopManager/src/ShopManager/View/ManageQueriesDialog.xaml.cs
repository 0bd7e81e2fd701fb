using System.Windows;

namespace ShopManager.View
{
    /// <summary>
    /// Interaction logic for ManageQueriesDialog.xaml
    /// </summary>
    public partial class ManageQueriesDialog : Window
    {
        public ManageQueriesDialog()
        {
            InitializeComponent();
        }
    }
}
