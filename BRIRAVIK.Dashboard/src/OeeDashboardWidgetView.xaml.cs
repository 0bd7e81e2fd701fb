using System.Windows.Controls;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Shows a machine's count against its quota and the countdown to its next unit.
    /// </summary>
    public partial class OeeDashboardWidgetView : UserControl
    {
        public OeeDashboardWidgetView()
        {
            InitializeComponent();
        }
    }
}
