using System.Windows;

namespace ShopManager.View.Dialogs
{
    /// <summary>
    /// Interaction logic for EditNoteDialog.xaml
    /// </summary>
    public partial class EditNoteDialog : Window
    {
        /// <summary>
        /// Loads the window's XAML; the only other code-behind is the OK handler below.
        /// </summary>
        public EditNoteDialog()
        {
            InitializeComponent();
        }

        private void Ok_OnClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog, which then returns
            // true.
            DialogResult = true;
        }
    }
}
