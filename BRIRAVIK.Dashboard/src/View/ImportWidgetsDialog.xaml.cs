using System.Windows;

namespace BRIRAVIK.Dashboard.View
{
    /// <summary>
    /// Reads widgets from an exported file and places each on a dashboard; its view model is an ImportWidgetsViewModel.
    /// </summary>
    public partial class ImportWidgetsDialog : Window
    {
        public ImportWidgetsDialog()
        {
            InitializeComponent();
        }
    }
}
