using System.Windows;

namespace ShopManager.View.Dialogs
{
    /// <summary>
    /// Interaction logic for CopyMachineFromShopDialog.xaml
    /// </summary>
    public partial class CopyMachineFromShopDialog : Window
    {
        public CopyMachineFromShopDialog()
        {
            InitializeComponent();
        }
    }
}
