using System.Windows.Controls;

namespace BRIRAVIK.Dashboard.View.Widgets
{
    /// <summary>
    /// Settings of a takt time widget.
    /// </summary>
    public partial class TaktTimeConfigurationView : UserControl
    {
        public TaktTimeConfigurationView()
        {
            InitializeComponent();
        }
    }
}
