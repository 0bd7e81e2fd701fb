using System.Windows;

namespace ShopManager.View.Dialogs
{
    /// <summary>
    /// Interaction logic for ManageSharedWidgets.xaml
    /// </summary>
    public partial class ManageSharedWidgets : Window
    {
        public ManageSharedWidgets()
        {
            InitializeComponent();
        }
    }
}
