using System.Windows.Controls;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Settings of a timer widget.
    /// </summary>
    public partial class CountUpDownTimerWidgetConfigurationView : UserControl
    {
        public CountUpDownTimerWidgetConfigurationView()
        {
            InitializeComponent();
        }
    }
}
