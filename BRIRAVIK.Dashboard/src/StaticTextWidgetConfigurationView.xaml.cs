using System.Windows.Controls;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Settings of a text widget.
    /// </summary>
    public partial class StaticTextWidgetConfigurationView : UserControl
    {
        public StaticTextWidgetConfigurationView()
        {
            InitializeComponent();
        }
    }
}
