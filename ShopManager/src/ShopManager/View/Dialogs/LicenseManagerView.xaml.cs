using System.Windows;

namespace ShopManager.View.Dialogs
{
    /// <summary>
    /// Interaction logic for LicenseManagerView.xaml
    /// </summary>
    public partial class LicenseManagerView : Window
    {
        public LicenseManagerView()
        {
            InitializeComponent();
        }
    }
}
