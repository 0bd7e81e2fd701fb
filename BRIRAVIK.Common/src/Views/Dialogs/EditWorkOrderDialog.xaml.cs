using System.Windows;

namespace BRIRAVIK.Common.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for EditWorkOrderDialog.xaml
    /// </summary>
    public partial class EditWorkOrderDialog : Window
    {
        /// <summary>
        /// This code-behind only loads the XAML and has no handlers.
        /// </summary>
        public EditWorkOrderDialog()
        {
            InitializeComponent();
        }
    }
}
