using System.Windows.Controls;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Picks a plug-in widget's plugin among the loaded ones, then shows the plugin's own settings.
    /// </summary>
    public partial class PluginWidgetConfigurationView : UserControl
    {
        public PluginWidgetConfigurationView()
        {
            InitializeComponent();
        }
    }
}
