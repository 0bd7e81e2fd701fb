using System.Windows.Controls;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Picks an image widget's picture; the images come from the configure dialog's view model.
    /// </summary>
    public partial class ImageWidgetConfigurationView : UserControl
    {
        public ImageWidgetConfigurationView()
        {
            InitializeComponent();
        }
    }
}
