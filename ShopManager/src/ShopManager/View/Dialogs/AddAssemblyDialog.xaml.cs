using System.Windows;

namespace ShopManager.View.Dialogs
{
    /// <summary>
    /// Interaction logic for AddAssemblyDialog.xaml
    /// </summary>
    public partial class AddAssemblyDialog : Window
    {
        public AddAssemblyDialog()
        {
            InitializeComponent();
        }
    }
}
