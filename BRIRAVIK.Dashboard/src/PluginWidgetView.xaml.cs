using System.Windows.Controls;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Shows a plug-in widget's plugin through the plugin's own template.
    /// </summary>
    public partial class PluginWidgetView : UserControl
    {
        public PluginWidgetView()
        {
            InitializeComponent();
        }
    }
}
