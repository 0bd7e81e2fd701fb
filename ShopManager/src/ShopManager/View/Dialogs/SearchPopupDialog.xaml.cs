using System.Windows;

namespace ShopManager.View.Dialogs
{
    /// <summary>
    /// Interaction logic for SearchPopupDialog.xaml
    /// </summary>
    public partial class SearchPopupDialog : Window
    {
        public SearchPopupDialog()
        {
            InitializeComponent();
        }
    }
}
