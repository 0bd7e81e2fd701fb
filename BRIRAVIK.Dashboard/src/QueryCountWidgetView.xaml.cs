using System.Windows.Controls;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Shows a widget's count under its title; a click raises the widget's QueryClickedCommand.
    /// </summary>
    public partial class QueryCountWidgetView : UserControl
    {
        public QueryCountWidgetView()
        {
            InitializeComponent();
        }
    }
}
