using System.Windows;

namespace ShopManager.View.Dialogs
{
    /// <summary>
    /// Interaction logic for ScrapReasonDialog.xaml
    /// </summary>
    public partial class ScrapReasonDialog : Window
    {
        public ScrapReasonDialog()
        {
            InitializeComponent();
        }
    }
}
