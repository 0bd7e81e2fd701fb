using System.Windows;

namespace ShopManager.View.Dialogs
{
    /// <summary>
    /// Interaction logic for MountDataDetailsView.xaml
    /// </summary>
    public partial class MountDataDetailsView : Window
    {
        public MountDataDetailsView()
        {
            InitializeComponent();
        }
    }
}
