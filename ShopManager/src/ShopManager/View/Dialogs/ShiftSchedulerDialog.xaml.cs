using System.Windows;

namespace ShopManager.View.Dialogs
{
    /// <summary>
    /// Interaction logic for ShiftSchedulerDialog.xaml
    /// </summary>
    public partial class ShiftSchedulerDialog : Window
    {
        public ShiftSchedulerDialog()
        {
            InitializeComponent();
        }
    }
}
