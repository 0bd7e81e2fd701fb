using System.Windows;

namespace ShopManager.View.Dialogs
{
    /// <summary>
    /// Interaction logic for EditAssemblyInspectionDialog.xaml
    /// </summary>
    public partial class EditAssemblyInspectionDialog : Window
    {
        public EditAssemblyInspectionDialog()
        {
            InitializeComponent();
        }
    }
}
