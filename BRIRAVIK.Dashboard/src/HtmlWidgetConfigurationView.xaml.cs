using System.Windows.Controls;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Settings of a web page widget.
    /// </summary>
    public partial class HtmlWidgetConfigurationView : UserControl
    {
        public HtmlWidgetConfigurationView()
        {
            InitializeComponent();
        }
    }
}
