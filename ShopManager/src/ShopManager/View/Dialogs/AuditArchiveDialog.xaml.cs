using System.Windows;

namespace ShopManager.View.Dialogs
{
    /// <summary>
    /// Interaction logic for AuditArchiveDialog.xaml
    /// </summary>
    public partial class AuditArchiveDialog : Window
    {
        public AuditArchiveDialog()
        {
            InitializeComponent();
        }
    }
}
