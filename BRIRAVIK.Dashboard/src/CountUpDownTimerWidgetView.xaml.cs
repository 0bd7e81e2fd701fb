using System.Windows.Controls;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Shows a timer widget's value between its prefix and postfix.
    /// </summary>
    public partial class CountUpDownTimerWidgetView : UserControl
    {
        public CountUpDownTimerWidgetView()
        {
            InitializeComponent();
        }
    }
}
