/*
 * Holds the adjustable look of a mounting chart and pushes it onto a MountingChart and its OxyPlot
 * model. That look covers colors, fonts, pens for the actual, minimum and maximum force series,
 * and three axis setups for force, distance and time. Each property setter raises a change
 * notification through the base class, but only when the value really changes. ApplyChartSettings
 * first settles which quantity goes on each axis, then styles the series, picks an AxisSettings
 * object for each axis from that mapping, places the misfit labels and redraws the plot. ToXml and
 * FromXml round-trip the whole object as XML, and FromXml also rewrites brace-style axis formats.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Windows.Media;
using System.Xml.Serialization;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Annotations;
using OxyPlot.Series;
using ALRATRA.Logging;
using LORRANIA.Charts.Wpf;
using System.Windows;
using System.Windows.Controls;

namespace LORRANIA.Charts
{
    /// <summary>
    /// XmlSerializer writes and reads the properties that have public getters and setters, so
    /// renaming one changes the stored XML.
    /// </summary>
    public class MountingChartSettings : Settings
    {
        /// <summary>
        /// Only consulted while an axis mapping is still unset; ApplyChartSettings uses it to
        /// choose the default pair of mapped quantities.
        /// </summary>
        private bool _rotateChart = false;
        /// <summary>
        /// Null means no quantity has been chosen for this axis yet; ApplyChartSettings fills it in
        /// on first use, and from then on the stored value wins over RotateChart.
        /// </summary>
        private AxisType? _xAxisMapping;
        private AxisType? _yAxisMapping;
        private Color _templateColor = Colors.GreenYellow;
        private Color _dataCursorColor = Colors.Red;
        private double _dataCursorFontSize = 12;
        private Color _backgroundColor = Colors.Transparent;
        private Color _chartAreaColor = Colors.White;
        private string _titleFontFamily = "Arial";
        private string _titleFontWeight = System.Windows.FontWeights.Normal.ToString();
        private double _titleFontSize = 12;
        private Color _chartForeground = Colors.Black;
        /// <summary>
        /// DataPointColor is transparent by default, so the circle markers that ApplyChartSettings
        /// turns on draw nothing visible until a color is given.
        /// </summary>
        private PenSettings _minimumForce = new PenSettings { DashStyle = DashStyle.Solid, PenColor = Colors.Lime, DataPointColor = Colors.Transparent, Thickness = 3 };
        private PenSettings _maximumForce = new PenSettings { DashStyle = DashStyle.Solid, PenColor = Colors.Red, DataPointColor = Colors.Transparent, Thickness = 3 };
        private PenSettings _actualForce = new PenSettings { DashStyle = DashStyle.Solid, PenColor = Colors.Blue, DataPointColor = Colors.Transparent, Thickness = 3 };
        /// <summary>
        /// MinorTickmarkInterval is used as a number of subdivisions, not as a step:
        /// ApplyChartSettings divides the major interval by it, so 20 / 4 puts minor gridlines
        /// every 5 tons.
        /// </summary>
        private AxisSettings _forceAxis = new AxisSettings
        {
            BackgroundColor = Colors.Transparent,
            FontFamily = "Arial",
            FontSize = 12,
            FontWeight = System.Windows.FontWeights.Normal.ToString(),
            ForegroundColor = Colors.Black,
            GridlineColor = Colors.DarkGray,
            GridlineDashStyle = DashStyle.Solid,
            GridlineThickness = 1,
            MinorGridlineColor = Colors.Transparent,
            MinorGridlineDashStyle = DashStyle.Solid,
            MinorGridlineThickness = 1,
            MajorTickmarkInterval = 20,
            MinorTickmarkInterval = 4,
            StringFormat = "0",
            Title = "Tons",
            Minimum = 0,
            Maximum = 180,
            Inverted = false
        };

        /// <summary>
        /// Distance runs from 0 to 8, and 1 / 1 makes the minor step equal to the major step, so no
        /// extra lines fall between the majors.
        /// </summary>
        private AxisSettings _distanceAxis = new AxisSettings
        {
            BackgroundColor = Colors.Transparent,
            FontFamily = "Arial",
            FontSize = 12,
            FontWeight = System.Windows.FontWeights.Normal.ToString(),
            ForegroundColor = Colors.Black,
            GridlineColor = Colors.DarkGray,
            GridlineDashStyle = DashStyle.Solid,
            GridlineThickness = 1,
            MajorTickmarkInterval = 1,
            MinorGridlineColor = Colors.Transparent,
            MinorGridlineDashStyle = DashStyle.Solid,
            MinorGridlineThickness = 1,
            MinorTickmarkInterval = 1,
            StringFormat = "0.0",
            Title = "Inches",
            Minimum = 0,
            Maximum = 8,
            Inverted = false
        };

        /// <summary>
        /// Time runs from 0 to 5000 with labels turned 90 degrees; 500 / 5 gives a minor step of
        /// 100.
        /// </summary>
        private AxisSettings _timeAxis = new AxisSettings
        {
            BackgroundColor = Colors.Transparent,
            FontFamily = "Arial",
            FontSize = 12,
            FontWeight = System.Windows.FontWeights.Normal.ToString(),
            ForegroundColor = Colors.Black,
            GridlineColor = Colors.DarkGray,
            GridlineDashStyle = DashStyle.Solid,
            GridlineThickness = 1,
            MajorTickmarkInterval = 500,
            MinorGridlineColor = Colors.Transparent,
            MinorGridlineDashStyle = DashStyle.Solid,
            MinorGridlineThickness = 1,
            MinorTickmarkInterval = 5,
            StringFormat = "0",
            Title = "ms",
            Minimum = 0,
            Maximum = 5000,
            Inverted = false,
            LabelRotationAngle = 90
        };

        /// <summary>
        /// Every setter here follows one pattern: return early when the value is unchanged so no
        /// notification fires, otherwise store it and notify under the property's name.
        /// </summary>
        public bool RotateChart
        {
            get { return _rotateChart; }
            set
            {
                if (value == _rotateChart) { return; }
                _rotateChart = value; base.OnPropertyChanged("RotateChart");
            }
        }

        public AxisType? XAxisMapping
        {
            get { return _xAxisMapping; }
            set
            {
                // object.Equals on the nullable values treats two nulls as equal, so clearing an
                // already empty mapping raises nothing.
                if (Equals(value, _xAxisMapping)) { return; }
                _xAxisMapping = value; base.OnPropertyChanged("XAxisMapping");
            }
        }

        public AxisType? YAxisMapping
        {
            get { return _yAxisMapping; }
            set
            {
                if (Equals(value, _yAxisMapping)) { return; }
                _yAxisMapping = value; base.OnPropertyChanged("YAxisMapping");
            }
        }

        public Color DataCursorColor
        {
            get { return _dataCursorColor; }
            set
            {
                if (Equals(value, _dataCursorColor)) { return; }
                _dataCursorColor = value; base.OnPropertyChanged("DataCursorColor");
            }
        }

        public double DataCursorFontSize
        {
            get { return _dataCursorFontSize; }
            set
            {
                if (value == _dataCursorFontSize) { return; }
                _dataCursorFontSize = value; base.OnPropertyChanged("DataCursorFontSize");
            }
        }

        public Color TemplateColor
        {
            get { return _templateColor; }
            set
            {
                if (value == _templateColor) { return; }
                _templateColor = value; base.OnPropertyChanged("TemplateColor");
            }
        }

        public Color BackgroundColor
        {
            get { return _backgroundColor; }
            set
            {
                if (value == _backgroundColor) { return; }
                _backgroundColor = value; base.OnPropertyChanged("BackgroundColor");
            }
        }

        public Color ChartAreaColor
        {
            get { return _chartAreaColor; }
            set
            {
                if (value == _chartAreaColor) { return; }
                _chartAreaColor = value; base.OnPropertyChanged("ChartAreaColor");
            }
        }

        public string TitleFontFamily
        {
            get { return _titleFontFamily; }
            set
            {
                if (value == _titleFontFamily) { return; }
                _titleFontFamily = value; base.OnPropertyChanged("TitleFontFamily");
            }
        }

        public string TitleFontWeight
        {
            get { return _titleFontWeight; }
            set
            {
                if (value == _titleFontWeight) { return; }
                _titleFontWeight = value; base.OnPropertyChanged("TitleFontWeight");
            }
        }

        public double TitleFontSize
        {
            get { return _titleFontSize; }
            set
            {
                if (value == _titleFontSize) { return; }
                _titleFontSize = value; base.OnPropertyChanged("TitleFontSize");
            }
        }

        public Color ChartForeground
        {
            get { return _chartForeground; }
            set
            {
                if (value == _chartForeground) { return; }
                _chartForeground = value; base.OnPropertyChanged("ChartForeground");
            }
        }

        public PenSettings MinimumForce
        {
            get { return _minimumForce; }
            set
            {
                if (value == _minimumForce) { return; }
                _minimumForce = value; base.OnPropertyChanged("MinimumForce");
            }
        }

        public PenSettings MaximumForce
        {
            get { return _maximumForce; }
            set
            {
                if (value == _maximumForce) { return; }
                _maximumForce = value; base.OnPropertyChanged("MaximumForce");
            }
        }

        public PenSettings ActualForce
        {
            get { return _actualForce; }
            set
            {
                if (value == _actualForce) { return; }
                _actualForce = value; base.OnPropertyChanged("ActualForce");
            }
        }

        public AxisSettings ForceAxis
        {
            get { return _forceAxis; }
            set
            {
                if (value == _forceAxis) { return; }
                _forceAxis = value; base.OnPropertyChanged("ForceAxis");
            }
        }

        public AxisSettings DistanceAxis
        {
            get { return _distanceAxis; }
            set
            {
                if (value == _distanceAxis) { return; }
                _distanceAxis = value; base.OnPropertyChanged("DistanceAxis");
            }
        }

        public AxisSettings TimeAxis
        {
            get { return _timeAxis; }
            set
            {
                if (value == _timeAxis) { return; }
                _timeAxis = value; base.OnPropertyChanged("TimeAxis");
            }
        }

        /// <summary>
        /// Copies every setting onto the given chart in one pass and redraws it. The body runs
        /// inside a try block, so a failure part way leaves the chart with only the settings
        /// applied before that point.
        /// </summary>
        public void ApplyChartSettings(MountingChart chart)
        {
            try
            {
                // An unrotated chart gets X = Distance and Y = Force, and a rotated one swaps
                // them. The choice is stored and announced through the properties, so on later
                // calls HasValue is true and RotateChart is no longer consulted.
                if (!XAxisMapping.HasValue) { XAxisMapping = RotateChart ? AxisType.Force : AxisType.Distance; }
                if (!YAxisMapping.HasValue) { YAxisMapping = !RotateChart ? AxisType.Force : AxisType.Distance; }

                var mainModel = chart.PlotModel;

                // OxyPlot and WPF use different color types, so each WPF Color is rebuilt channel
                // by channel with OxyColor.FromArgb, alpha included.
                chart.DataCursorBrush = OxyColor.FromArgb(DataCursorColor.A, DataCursorColor.R, DataCursorColor.G, DataCursorColor.B);
                // The data cursor text gets its own TextBlock style: its size comes from
                // DataCursorFontSize, its family from the title font, and its foreground matches
                // the cursor color.
                var style = new Style(typeof(TextBlock));
                style.Setters.Add(new Setter(TextBlock.FontSizeProperty, DataCursorFontSize));
                style.Setters.Add(new Setter(TextBlock.FontFamilyProperty, new FontFamily(TitleFontFamily)));
                style.Setters.Add(new Setter(TextBlock.ForegroundProperty, new SolidColorBrush(DataCursorColor)));
                chart.DataCursorStyle = style;

                #region Main settings
                // The WPF control brush and the OxyPlot model background both take
                // BackgroundColor, while PlotAreaBackground takes ChartAreaColor for the region
                // inside the axes.
                chart.Background = new SolidColorBrush(BackgroundColor);

                mainModel.PlotAreaBackground = OxyColor.FromArgb(ChartAreaColor.A, ChartAreaColor.R, ChartAreaColor.G, ChartAreaColor.B);
                mainModel.Background = OxyColor.FromArgb(BackgroundColor.A, BackgroundColor.R, BackgroundColor.G, BackgroundColor.B);

                mainModel.TitleFontSize = TitleFontSize;
                mainModel.TitleFont = TitleFontFamily;
                // The weight is stored as a name such as "Normal", converted to a WPF FontWeight
                // and then to its OpenType number (Normal is 400, Bold is 700), which is the form
                // OxyPlot takes.
                mainModel.TitleFontWeight = ((FontWeight)new FontWeightConverter().ConvertFrom(TitleFontWeight)).ToOpenTypeWeight();
                mainModel.TitleColor = OxyColor.FromArgb(ChartForeground.A, ChartForeground.R, ChartForeground.G, ChartForeground.B);
                mainModel.TitleHorizontalAlignment = TitleHorizontalAlignment.CenteredWithinPlotArea;
                #endregion

                #region Color Series 
                // Series styling has its own try block. An exception here only goes to debug
                // output, the series after the failing one stay unstyled, and the axis setup below
                // still runs.
                try
                {
                    var actualForceSeries = chart.ChartDataSeries;
                    actualForceSeries.Color = OxyColor.FromArgb(ActualForce.PenColor.A, ActualForce.PenColor.R, ActualForce.PenColor.G, ActualForce.PenColor.B);
                    actualForceSeries.MarkerFill = OxyColor.FromArgb(ActualForce.DataPointColor.A, ActualForce.DataPointColor.R, ActualForce.DataPointColor.G, ActualForce.DataPointColor.B);
                    actualForceSeries.MarkerStroke = actualForceSeries.MarkerFill;
                    // Markers are circles, filled and outlined in DataPointColor.
                    actualForceSeries.MarkerType = MarkerType.Circle;
                    actualForceSeries.StrokeThickness = ActualForce.Thickness;
                    // DashStyleHelper gives the dash pattern as text; it is parsed into a WPF
                    // DoubleCollection and copied into the array that OxyPlot uses for Dashes.
                    actualForceSeries.Dashes = DoubleCollection.Parse(DashStyleHelper.Value(ActualForce.DashStyle))?.ToArray();
                    // The enum value's name, for example "Distance", becomes the data field this
                    // series reads. All four series get the same names, so they all follow one
                    // axis mapping.
                    actualForceSeries.DataFieldX = XAxisMapping.ToString();
                    actualForceSeries.DataFieldY = YAxisMapping.ToString();

                    var minimumForceSeries = chart.MinForceSeries;
                    minimumForceSeries.Color = OxyColor.FromArgb(MinimumForce.PenColor.A, MinimumForce.PenColor.R, MinimumForce.PenColor.G, MinimumForce.PenColor.B);
                    minimumForceSeries.MarkerFill = OxyColor.FromArgb(MinimumForce.DataPointColor.A, MinimumForce.DataPointColor.R, MinimumForce.DataPointColor.G, MinimumForce.DataPointColor.B);
                    minimumForceSeries.MarkerStroke = minimumForceSeries.MarkerFill;
                    minimumForceSeries.MarkerType = MarkerType.Circle;
                    minimumForceSeries.StrokeThickness = MinimumForce.Thickness;
                    minimumForceSeries.Dashes = DoubleCollection.Parse(DashStyleHelper.Value(MinimumForce.DashStyle))?.ToArray();
                    minimumForceSeries.DataFieldX = XAxisMapping.ToString();
                    minimumForceSeries.DataFieldY = YAxisMapping.ToString();

                    var maximumForceSeries = chart.MaxForceSeries;
                    maximumForceSeries.Color = OxyColor.FromArgb(MaximumForce.PenColor.A, MaximumForce.PenColor.R, MaximumForce.PenColor.G, MaximumForce.PenColor.B);
                    maximumForceSeries.MarkerFill = OxyColor.FromArgb(MaximumForce.DataPointColor.A, MaximumForce.DataPointColor.R, MaximumForce.DataPointColor.G, MaximumForce.DataPointColor.B);
                    maximumForceSeries.MarkerStroke = maximumForceSeries.MarkerFill;
                    maximumForceSeries.MarkerType = MarkerType.Circle;
                    maximumForceSeries.StrokeThickness = MaximumForce.Thickness;
                    maximumForceSeries.Dashes = DoubleCollection.Parse(DashStyleHelper.Value(MaximumForce.DashStyle))?.ToArray();
                    maximumForceSeries.DataFieldX = XAxisMapping.ToString();
                    maximumForceSeries.DataFieldY = YAxisMapping.ToString();

                    var templateSeries = chart.TemplateDataSeries;
                    // The template is drawn as a filled band with no outline. Its alpha is fixed
                    // at 128, about half opaque, and the alpha of TemplateColor is ignored.
                    templateSeries.Fill = OxyColor.FromArgb(128, TemplateColor.R, TemplateColor.G, TemplateColor.B);
                    templateSeries.StrokeThickness = 0;
                    templateSeries.DataFieldX = XAxisMapping.ToString();
                    templateSeries.DataFieldY = YAxisMapping.ToString();
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex);
                }
                #endregion

                // The switch decides which AxisSettings object styles the X axis, so a rotated
                // chart styles X with ForceAxis. DistanceAxis stays in place if the mapping
                // matches none of the three cases.
                AxisSettings xAxisSettings = DistanceAxis;
                switch (XAxisMapping)
                {
                    case AxisType.Force: xAxisSettings = ForceAxis; break;
                    case AxisType.Distance: xAxisSettings = DistanceAxis; break;
                    case AxisType.Time: xAxisSettings = TimeAxis; break;
                }

                var xAxis = chart.XAxis;

                // The dash style is matched to an OxyPlot LineStyle by name. If no LineStyle has
                // that name, the axis keeps its current gridline style.
                if (Enum.TryParse(xAxisSettings.GridlineDashStyle.ToString(), out LineStyle majorLineStyle))
                {
                    xAxis.MajorGridlineStyle = majorLineStyle;
                }

                if (Enum.TryParse(xAxisSettings.MinorGridlineDashStyle.ToString(), out LineStyle minorLineStyle))
                {
                    xAxis.MinorGridlineStyle = minorLineStyle;
                }

                xAxis.TitleFontSize = xAxisSettings.FontSize;
                xAxis.TitleColor = OxyColor.FromArgb(xAxisSettings.ForegroundColor.A, xAxisSettings.ForegroundColor.R, xAxisSettings.ForegroundColor.G, xAxisSettings.ForegroundColor.B);
                // Tick labels share the title color, and tick lines below share the major gridline
                // color.
                xAxis.TextColor = xAxis.TitleColor;
                xAxis.TitleFont = xAxisSettings.FontFamily;
                xAxis.TitleFontWeight = ((FontWeight)new FontWeightConverter().ConvertFrom(xAxisSettings.FontWeight)).ToOpenTypeWeight();
                xAxis.StringFormat = xAxisSettings.StringFormat;
                xAxis.Angle = xAxisSettings.LabelRotationAngle;
                xAxis.FontSize = xAxisSettings.FontSize;
                xAxis.Font = xAxisSettings.FontFamily;
                xAxis.FontWeight = ((FontWeight)new FontWeightConverter().ConvertFrom(xAxisSettings.FontWeight)).ToOpenTypeWeight();
                xAxis.MajorGridlineColor = OxyColor.FromArgb(xAxisSettings.GridlineColor.A, xAxisSettings.GridlineColor.R, xAxisSettings.GridlineColor.G, xAxisSettings.GridlineColor.B);
                xAxis.MajorGridlineThickness = xAxisSettings.GridlineThickness;
                xAxis.TicklineColor = OxyColor.FromArgb(xAxisSettings.GridlineColor.A, xAxisSettings.GridlineColor.R, xAxisSettings.GridlineColor.G, xAxisSettings.GridlineColor.B);
                xAxis.MajorStep = xAxisSettings.MajorTickmarkInterval;
                xAxis.MinorGridlineColor = OxyColor.FromArgb(xAxisSettings.MinorGridlineColor.A, xAxisSettings.MinorGridlineColor.R, xAxisSettings.MinorGridlineColor.G, xAxisSettings.MinorGridlineColor.B);
                // Thickness is clamped to at least 1, so a stored 0 or 0.5 is drawn as 1.
                xAxis.MinorGridlineThickness = xAxisSettings.MinorGridlineThickness < 1 ? 1 : xAxisSettings.MinorGridlineThickness;
                // The major interval is split into MinorTickmarkInterval parts, for example 20 / 4
                // = 5 on the default force axis. A zero or negative count is treated as 1, which
                // avoids dividing by zero and makes the minor step equal the major step.
                xAxis.MinorStep = xAxisSettings.MajorTickmarkInterval / (xAxisSettings.MinorTickmarkInterval <= 0 ? 1 : xAxisSettings.MinorTickmarkInterval);
                xAxis.Minimum = xAxisSettings.Minimum;
                xAxis.Maximum = xAxisSettings.Maximum;
                // An inverted axis swaps StartPosition and EndPosition so the minimum is drawn at
                // the far end: with distance inverted on X, 8 sits at the left and 0 at the right.
                if (xAxisSettings.Inverted)
                {
                    xAxis.StartPosition = 1;
                    xAxis.EndPosition = 0;
                }
                else
                {
                    xAxis.StartPosition = 0;
                    xAxis.EndPosition = 1;
                }
                xAxis.Title = xAxisSettings.Title;

                // Y uses ForceAxis when its mapping matches none of the cases; otherwise it is
                // chosen exactly as X was above.
                AxisSettings yAxisSettings = ForceAxis;
                switch (YAxisMapping)
                {
                    case AxisType.Force: yAxisSettings = ForceAxis; break;
                    case AxisType.Distance: yAxisSettings = DistanceAxis; break;
                    case AxisType.Time: yAxisSettings = TimeAxis; break;
                }

                var yAxis = chart.YAxis;

                if (Enum.TryParse(yAxisSettings.GridlineDashStyle.ToString(), out LineStyle majorYLineStyle))
                {
                    yAxis.MajorGridlineStyle = majorYLineStyle;
                }

                if (Enum.TryParse(yAxisSettings.MinorGridlineDashStyle.ToString(), out LineStyle minorYLineStyle))
                {
                    yAxis.MinorGridlineStyle = minorYLineStyle;
                }

                yAxis.TitleFontSize = yAxisSettings.FontSize;
                yAxis.TitleColor = OxyColor.FromArgb(yAxisSettings.ForegroundColor.A, yAxisSettings.ForegroundColor.R, yAxisSettings.ForegroundColor.G, yAxisSettings.ForegroundColor.B);
                yAxis.TextColor = yAxis.TitleColor;
                yAxis.TitleFont = yAxisSettings.FontFamily;
                yAxis.TitleFontWeight = ((FontWeight)new FontWeightConverter().ConvertFrom(yAxisSettings.FontWeight)).ToOpenTypeWeight();
                yAxis.StringFormat = yAxisSettings.StringFormat;
                yAxis.Angle = yAxisSettings.LabelRotationAngle;
                yAxis.FontSize = yAxisSettings.FontSize;
                yAxis.Font = yAxisSettings.FontFamily;
                yAxis.FontWeight = ((FontWeight)new FontWeightConverter().ConvertFrom(yAxisSettings.FontWeight)).ToOpenTypeWeight();
                yAxis.MajorGridlineColor = OxyColor.FromArgb(yAxisSettings.GridlineColor.A, yAxisSettings.GridlineColor.R, yAxisSettings.GridlineColor.G, yAxisSettings.GridlineColor.B);
                yAxis.MajorGridlineThickness = yAxisSettings.GridlineThickness;
                yAxis.TicklineColor = OxyColor.FromArgb(yAxisSettings.GridlineColor.A, yAxisSettings.GridlineColor.R, yAxisSettings.GridlineColor.G, yAxisSettings.GridlineColor.B);
                yAxis.MajorStep = yAxisSettings.MajorTickmarkInterval;
                yAxis.MinorGridlineColor = OxyColor.FromArgb(yAxisSettings.MinorGridlineColor.A, yAxisSettings.MinorGridlineColor.R, yAxisSettings.MinorGridlineColor.G, yAxisSettings.MinorGridlineColor.B);
                yAxis.MinorGridlineThickness = yAxisSettings.MinorGridlineThickness < 1 ? 1 : yAxisSettings.MinorGridlineThickness;
                // Same rule as on X: with Y mapped to Time, the defaults give 500 / 5 = 100 ms.
                yAxis.MinorStep = yAxisSettings.MajorTickmarkInterval / (yAxisSettings.MinorTickmarkInterval <= 0 ? 1 : yAxisSettings.MinorTickmarkInterval);
                yAxis.Minimum = yAxisSettings.Minimum;
                yAxis.Maximum = yAxisSettings.Maximum;
                if (yAxisSettings.Inverted)
                {
                    yAxis.StartPosition = 1;
                    yAxis.EndPosition = 0;
                }
                else
                {
                    yAxis.StartPosition = 0;
                    yAxis.EndPosition = 1;
                }
                yAxis.Title = yAxisSettings.Title;

                // The misfit label is centered on its anchor point in both directions.
                chart.MisfitLabel.TextVerticalAlignment = OxyPlot.VerticalAlignment.Middle;
                chart.MisfitLabel.TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Center;
                // The label sits halfway along each axis. With distance 0 to 8 on X and force 0
                // to 180 on Y, that is (4, 90), the middle of the plot.
                chart.MisfitLabel.TextPosition = new DataPoint((chart.XAxis.Maximum + chart.XAxis.Minimum) * 0.5, (chart.YAxis.Maximum + chart.YAxis.Minimum) * 0.5);

                //On initial load of this setting the chart.ActualHeight will be 0 because the OxyPlot control's current height is unknown.
                //This is done to prevent stretching the chart,
                //  since the allocated page space for it is based off the height and the stretched chart would take up more room than the page can provide.
                double plotHeight = chart.ActualHeight <= 0 ? chart.Height : chart.ActualHeight;
                // Both misfit fonts scale with the plot height against a base of 300 units: a
                // 300-high plot gets 96 and a 150-high plot gets 48.
                chart.MisfitLabel.FontSize = 96 * (plotHeight / 300);

                // The description is anchored at the left edge on the Y maximum. With X inverted
                // the maximum is on the left, so x takes it. With Y inverted the maximum is at the
                // bottom, so the text is bottom-aligned and grows upward, which keeps it inside
                // the plot either way.
                chart.MisfitDescriptionLabel.TextVerticalAlignment = yAxisSettings.Inverted ? OxyPlot.VerticalAlignment.Bottom : OxyPlot.VerticalAlignment.Top;
                chart.MisfitDescriptionLabel.TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Left;
                var x = xAxisSettings.Inverted ? chart.XAxis.Maximum : chart.XAxis.Minimum;
                var y = chart.YAxis.Maximum;
                chart.MisfitDescriptionLabel.TextPosition = new DataPoint(x, y);
                // At 600 units high, this gives 18 * 2 = 36.
                chart.MisfitDescriptionLabel.FontSize = 18 * (plotHeight / 300);

                // These limits come from DistanceAxis and TimeAxis whatever axis those quantities
                // are mapped to, so they are set even when the quantity is not shown.
                chart.MinDistance = DistanceAxis.Minimum;
                chart.MaxDistance = DistanceAxis.Maximum;
                chart.MinTime = TimeAxis.Minimum;
                chart.MaxTime = TimeAxis.Maximum;

                chart.RefreshMinForce();
                chart.RefreshMaxForce();

                // Passing true makes OxyPlot re-read the series data as well as redraw, so the new
                // DataFieldX and DataFieldY take effect.
                mainModel.InvalidatePlot(true);
            }
            catch (Exception ex)
            {
                // Exceptions from the body are logged here instead of being rethrown to the
                // caller.
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Serializes the public read/write state of this object into an XML string with
        /// XmlSerializer; FromXml does the reverse.
        /// </summary>
        public string ToXml()
        {
            var serializer = new XmlSerializer(typeof(MountingChartSettings));
            using (var stringWriter = new StringWriter())
            {
                serializer.Serialize(stringWriter, this);
                return stringWriter.ToString();
            }
        }

        /// <summary>
        /// Rebuilds settings from XML made by ToXml; elements missing from the XML keep the
        /// defaults from the field initializers. A format beginning with "{", such as "{0:0.0}", is
        /// replaced with "0.#", which prints 12.5 as 12.5 and 12 as 12. Only the force and distance
        /// axes are checked.
        /// </summary>
        public static MountingChartSettings FromXml(string xml)
        {
            var serializer = new XmlSerializer(typeof(MountingChartSettings));
            using (var stringReader = new StringReader(xml))
            {
                var mountingChartSettings = (MountingChartSettings)serializer.Deserialize(stringReader);
                if (mountingChartSettings.ForceAxis.StringFormat.StartsWith("{")) mountingChartSettings.ForceAxis.StringFormat = "0.#";
                if (mountingChartSettings.DistanceAxis.StringFormat.StartsWith("{")) mountingChartSettings.DistanceAxis.StringFormat = "0.#";
                return mountingChartSettings;
            }
        }
    }
}
