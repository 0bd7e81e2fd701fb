using System.Windows;

namespace ShopManager.View.Dialogs
{
    /// <summary>
    /// Interaction logic for AssociationSearchDialog.xaml
    /// </summary>
    public partial class AssociationSearchDialog : Window
    {
        public AssociationSearchDialog()
        {
            InitializeComponent();
        }
    }
}
