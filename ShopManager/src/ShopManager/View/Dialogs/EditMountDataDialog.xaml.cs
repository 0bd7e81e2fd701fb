using System.Windows;

namespace ShopManager.View.Dialogs
{
    /// <summary>
    /// Interaction logic for EditMountDataDialog.xaml
    /// </summary>
    public partial class EditMountDataDialog : Window
    {
        public EditMountDataDialog()
        {
            InitializeComponent();
        }
    }
}
