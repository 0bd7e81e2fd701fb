using System.Windows.Controls;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Shows the shop's shared message of a shared message widget.
    /// </summary>
    public partial class SharedMessageWidgetView : UserControl
    {
        public SharedMessageWidgetView()
        {
            InitializeComponent();
        }
    }
}
