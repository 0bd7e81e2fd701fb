using System.Windows;

namespace ShopManager.View.Dialogs
{
    /// <summary>
    /// Interaction logic for ManageMaterialsDialog.xaml
    /// </summary>
    public partial class ManageMaterialsDialog : Window
    {
        public ManageMaterialsDialog()
        {
            InitializeComponent();
        }
    }
}
