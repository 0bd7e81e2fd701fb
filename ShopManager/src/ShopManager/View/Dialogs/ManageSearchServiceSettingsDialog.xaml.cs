using System.Windows;

namespace ShopManager.View.Dialogs
{
    /// <summary>
    /// Interaction logic for ManageSearchServiceSettingsDialog.xaml
    /// </summary>
    public partial class ManageSearchServiceSettingsDialog : Window
    {
        /// <summary>
        /// Loads the window's XAML; this file adds no other code-behind.
        /// </summary>
        public ManageSearchServiceSettingsDialog()
        {
            InitializeComponent();
        }
    }
}
