using System.Windows;

namespace ShopManager.View
{
    /// <summary>
    /// Interaction logic for ManageReportsView.xaml
    /// </summary>
    public partial class ManageReportsView : Window
    {
        public ManageReportsView()
        {
            InitializeComponent();
        }
    }
}
