// Stand-in for OxyPlot.Wpf's PlotView (the WPF renderer of an OxyPlot PlotModel), which is not
// served here. A plain stand-in: it holds the model that the XAML binds and draws nothing.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf
{
    public class PlotView : Control
    {
        public static readonly DependencyProperty ModelProperty =
            DependencyProperty.Register(nameof(Model), typeof(PlotModel), typeof(PlotView), new PropertyMetadata(null));

        public PlotModel Model
        {
            get { return (PlotModel)GetValue(ModelProperty); }
            set { SetValue(ModelProperty, value); }
        }

        /// <summary>Hides the tracker; this stand-in shows none.</summary>
        public void HideTracker()
        {
        }
    }
}
