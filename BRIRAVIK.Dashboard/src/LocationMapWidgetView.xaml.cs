using System.Windows.Controls;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Interaction logic for LocationMapWidgetView.xaml
    /// </summary>
    public partial class LocationMapWidgetView : UserControl
    {
        public LocationMapWidgetView()
        {
            // InitializeComponent builds the XAML-defined children; named elements stay null until
            // it runs.
            InitializeComponent();
        }
    }
}
