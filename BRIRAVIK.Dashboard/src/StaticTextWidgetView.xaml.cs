using System.Windows.Controls;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Shows a text widget's text.
    /// </summary>
    public partial class StaticTextWidgetView : UserControl
    {
        public StaticTextWidgetView()
        {
            InitializeComponent();
        }
    }
}
