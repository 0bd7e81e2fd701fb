using System.Windows.Controls;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Shows an image widget's picture.
    /// </summary>
    public partial class ImageWidgetView : UserControl
    {
        public ImageWidgetView()
        {
            InitializeComponent();
        }
    }
}
