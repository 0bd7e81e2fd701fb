using System.Windows;

namespace ShopManager.View.Dialogs
{
    /// <summary>
    /// Interaction logic for ViewRegistrationDialog.xaml
    /// </summary>
    public partial class ViewRegistrationDialog : Window
    {
        public ViewRegistrationDialog()
        {
            InitializeComponent();
        }
    }
}
