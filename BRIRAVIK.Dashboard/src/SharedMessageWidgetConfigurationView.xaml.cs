using System.Windows.Controls;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Picks, creates and edits the shop's shared message of a shared message widget.
    /// </summary>
    public partial class SharedMessageWidgetConfigurationView : UserControl
    {
        public SharedMessageWidgetConfigurationView()
        {
            InitializeComponent();
        }
    }
}
