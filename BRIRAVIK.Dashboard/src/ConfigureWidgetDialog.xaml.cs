using System.Windows;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Edits a widget's title, size and own settings; its view model is a ConfigureWidgetViewModel, which the widget's configuration view reads its lists from.
    /// </summary>
    public partial class ConfigureWidgetDialog : Window
    {
        public ConfigureWidgetDialog()
        {
            InitializeComponent();
        }
    }
}
