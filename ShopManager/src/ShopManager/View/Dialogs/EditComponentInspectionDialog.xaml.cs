using System.Windows;

namespace ShopManager.View.Dialogs
{
    /// <summary>
    /// Interaction logic for EditComponentInspectionDialog.xaml
    /// </summary>
    public partial class EditComponentInspectionDialog : Window
    {
        public EditComponentInspectionDialog()
        {
            // Loads the window's XAML. The code-behind adds no behavior of its own.
            InitializeComponent();
        }
    }
}
