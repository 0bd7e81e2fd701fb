using System.Windows;

namespace BRIRAVIK.Dashboard.View
{
    /// <summary>
    /// Flags the widgets of each dashboard to write to an export file; its view model is an ExportWidgetsViewModel.
    /// </summary>
    public partial class ExportWidgetsDialog : Window
    {
        public ExportWidgetsDialog()
        {
            InitializeComponent();
        }
    }
}
