using System.Windows;

namespace ShopManager.View.Dialogs
{
    /// <summary>
    /// Interaction logic for EditReportsView.xaml
    /// </summary>
    public partial class EditReportsView : Window
    {
        public EditReportsView()
        {
            InitializeComponent();
        }
    }
}
