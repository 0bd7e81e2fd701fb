using System.IO;
using System.Windows.Media;
using System.Xml.Serialization;
using LORRANIA.Charts.Wpf;

namespace LORRANIA.Charts
{
    /// <summary>
    /// Settings for a trend chart: colours, the four force pens and the two axes.
    /// ApplyChartSettings pushes them onto a TrendChart, and FromXml reads them. The defaults are
    /// the chart's own.
    /// </summary>
    public class TrendChartSettings : Settings
    {
        private Color _backgroundColor = Colors.White;
        private Color _chartAreaColor = Colors.White;
        private Color _chartForeground = Colors.Black;
        private Color _axisColor = Colors.Black;
        private double _axisThickness = 1;
        private Color _gridlineColor = Colors.Gray;
        private double _gridlineThickness = 1;
        private bool _drawSeparateCharts;
        /// <summary>
        /// Every pen starts 1 unit thick. ApplyChartSettings truncates thickness to int, so only
        /// whole values draw exactly as set.
        /// </summary>
        private PenSettings _minimumForce = new PenSettings { PenColor = Colors.Green, Thickness = 1 };
        private PenSettings _maximumForce = new PenSettings { PenColor = Colors.Red, Thickness = 1 };
        private PenSettings _wheel1Force = new PenSettings { PenColor = Colors.Blue, Thickness = 1 };
        private PenSettings _wheel2Force = new PenSettings { PenColor = Colors.MediumPurple, Thickness = 1 };
        /// <summary>
        /// With these defaults the X axis has 26 major ticks (0 to 25, step 1) and the Y axis has
        /// 21 (0 to 200, step 10).
        /// </summary>
        private AxisSettings _xAxis = new AxisSettings { Title = "Wheelsets", Minimum = 0, Maximum = 25, MajorTickmarkInterval = 1 };
        private AxisSettings _yAxis = new AxisSettings { Title = "Force", Minimum = 0, Maximum = 200, MajorTickmarkInterval = 10 };

        public Color BackgroundColor { get { return _backgroundColor; } set { Set(ref _backgroundColor, value); } }

        public Color ChartAreaColor { get { return _chartAreaColor; } set { Set(ref _chartAreaColor, value); } }

        public Color ChartForeground { get { return _chartForeground; } set { Set(ref _chartForeground, value); } }

        public Color AxisColor { get { return _axisColor; } set { Set(ref _axisColor, value); } }

        public double AxisThickness { get { return _axisThickness; } set { Set(ref _axisThickness, value); } }

        public Color GridlineColor { get { return _gridlineColor; } set { Set(ref _gridlineColor, value); } }

        public double GridlineThickness { get { return _gridlineThickness; } set { Set(ref _gridlineThickness, value); } }

        public bool DrawSeparateCharts { get { return _drawSeparateCharts; } set { Set(ref _drawSeparateCharts, value); } }

        /// <summary>
        /// Changing PenColor or Thickness on the held PenSettings does not go through this setter,
        /// so no PropertyChanged is raised for it.
        /// </summary>
        public PenSettings MinimumForce { get { return _minimumForce; } set { Set(ref _minimumForce, value); } }

        public PenSettings MaximumForce { get { return _maximumForce; } set { Set(ref _maximumForce, value); } }

        public PenSettings Wheel1Force { get { return _wheel1Force; } set { Set(ref _wheel1Force, value); } }

        public PenSettings Wheel2Force { get { return _wheel2Force; } set { Set(ref _wheel2Force, value); } }

        public AxisSettings XAxis { get { return _xAxis; } set { Set(ref _xAxis, value); } }

        public AxisSettings YAxis { get { return _yAxis; } set { Set(ref _yAxis, value); } }

        public void ApplyChartSettings(TrendChart chart)
        {
            chart.Color = new SolidColorBrush(BackgroundColor);
            chart.ChartColor = new SolidColorBrush(ChartAreaColor);
            chart.TitleColor = new SolidColorBrush(ChartForeground);
            chart.AxisColor = new SolidColorBrush(AxisColor);
            // The cast truncates toward zero, so a thickness of 1.9 draws as 1 and 0.5 draws as 0.
            chart.AxisThickness = (int)AxisThickness;
            chart.GridlineColor = new SolidColorBrush(GridlineColor);
            chart.GridlineThickness = (int)GridlineThickness;
            chart.DrawSeperateCharts = DrawSeparateCharts;

            // The four pens and both axes are dereferenced here, so none of them may be null when
            // this runs.
            chart.MinForceColor = new SolidColorBrush(MinimumForce.PenColor);
            chart.MinForceThickness = (int)MinimumForce.Thickness;
            chart.MaxForceColor = new SolidColorBrush(MaximumForce.PenColor);
            chart.MaxForceThickness = (int)MaximumForce.Thickness;
            chart.Wheel1ForceColor = new SolidColorBrush(Wheel1Force.PenColor);
            chart.Wheel1ForceThickness = (int)Wheel1Force.Thickness;
            chart.Wheel2ForceColor = new SolidColorBrush(Wheel2Force.PenColor);
            chart.Wheel2ForceThickness = (int)Wheel2Force.Thickness;

            chart.XAxisText = XAxis.Title;
            chart.XAxisMinimum = XAxis.Minimum;
            chart.XAxisMaximum = XAxis.Maximum;
            chart.XAxisInterval = XAxis.MajorTickmarkInterval;
            chart.XAxisInverted = XAxis.Inverted;

            chart.YAxisText = YAxis.Title;
            chart.YAxisMinimum = YAxis.Minimum;
            chart.YAxisMaximum = YAxis.Maximum;
            chart.YAxisInterval = YAxis.MajorTickmarkInterval;
            chart.YAxisInverted = YAxis.Inverted;
        }

        /// <summary>
        /// Elements missing from the XML keep the defaults; malformed XML throws.
        /// </summary>
        public static TrendChartSettings FromXml(string xml)
        {
            // XmlSerializer builds the object through the parameterless constructor, so the field
            // initializers above supply every default. The root element must be named
            // TrendChartSettings.
            var serializer = new XmlSerializer(typeof(TrendChartSettings));
            using (var stringReader = new StringReader(xml))
            {
                // A null xml throws from the StringReader constructor, and a wrong root element
                // makes Deserialize throw InvalidOperationException.
                return (TrendChartSettings)serializer.Deserialize(stringReader);
            }
        }
    }
}
