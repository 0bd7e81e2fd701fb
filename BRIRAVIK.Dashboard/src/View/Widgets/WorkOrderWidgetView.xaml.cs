using System.Windows.Controls;

namespace BRIRAVIK.Dashboard.View.Widgets
{
    /// <summary>
    /// Lists a work orders widget's recent work orders, with the commands that add, edit and remove them.
    /// </summary>
    public partial class WorkOrderWidgetView : UserControl
    {
        public WorkOrderWidgetView()
        {
            InitializeComponent();
        }
    }
}
