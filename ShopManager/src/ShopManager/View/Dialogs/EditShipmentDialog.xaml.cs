using System.Windows;

namespace ShopManager.View.Dialogs
{
    /// <summary>
    /// Interaction logic for EditShipmentDialog.xaml
    /// </summary>
    public partial class EditShipmentDialog : Window
    {
        public EditShipmentDialog()
        {
            InitializeComponent();
        }
    }
}
