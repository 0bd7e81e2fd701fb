using System.Windows;

namespace ShopManager.View.Dialogs
{
    /// <summary>
    /// Interaction logic for DocumentManagerDialog.xaml
    /// </summary>
    public partial class DocumentManagerDialog : Window
    {
        public DocumentManagerDialog()
        {
            InitializeComponent();
        }
    }
}
