// Stand-in for Telerik's RadChart (Telerik.Windows.Controls.Charting assembly), a chart renderer
// that can't be had here. A plain stand-in: it holds what 013's TrendChart.xaml sets and draws
// nothing.
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Telerik.Windows.Controls.Charting;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]
[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls.Charting")]

namespace Telerik.Windows.Controls
{
    public class RadChart : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(RadChart), new PropertyMetadata(null));

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public ChartDefaultView DefaultView { get; set; } = new ChartDefaultView();

        public Collection<SeriesMapping> SeriesMappings { get; } = new Collection<SeriesMapping>();

        /// <summary>Reads ItemsSource again; this stand-in has nothing to redraw.</summary>
        public void Rebind()
        {
        }
    }
}

namespace Telerik.Windows.Controls.Charting
{
    public class ChartDefaultView
    {
        public ChartTitle ChartTitle { get; set; } = new ChartTitle();
    }

    public class ChartTitle : ContentControl
    {
    }

    public class SeriesMapping
    {
        public SeriesDefinition SeriesDefinition { get; set; }

        public Collection<ItemMapping> ItemMappings { get; } = new Collection<ItemMapping>();
    }

    public abstract class SeriesDefinition
    {
    }

    public class LineSeriesDefinition : SeriesDefinition
    {
    }

    public class ItemMapping : DependencyObject
    {
        public DataPointMember DataPointMember { get; set; }
    }

    public enum DataPointMember
    {
        XValue,
        YValue
    }
}
