using System.Windows.Controls;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Picks, creates and edits the shop's shared timer of a shared timer widget, and the widget's own display settings.
    /// </summary>
    public partial class SharedCountUpDownTimerWidgetConfigurationView : UserControl
    {
        public SharedCountUpDownTimerWidgetConfigurationView()
        {
            InitializeComponent();
        }
    }
}
