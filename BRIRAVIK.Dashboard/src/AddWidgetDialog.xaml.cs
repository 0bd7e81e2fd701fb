using System.Windows;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Lists the widget types to add; its view model is an AddWidgetViewModel.
    /// </summary>
    public partial class AddWidgetDialog : Window
    {
        public AddWidgetDialog()
        {
            InitializeComponent();
        }
    }
}
