using System.Windows.Controls;

namespace BRIRAVIK.Dashboard.View.Widgets
{
    /// <summary>
    /// Shows a takt time widget's intervals between units, with its station, date range and statistics.
    /// </summary>
    public partial class TaktTimeWidget : UserControl
    {
        public TaktTimeWidget()
        {
            InitializeComponent();
        }
    }
}
