/*
 * Implements a WPF chart control whose settings are dependency properties: axis cursor positions,
 * inversion, intervals, ranges and labels, plus brush and thickness pairs for the minimum,
 * maximum, wheel 1 and wheel 2 force lines, the axes, the gridlines and the title. Only ChartData
 * and TitleText have change callbacks, and these push changes into the inner chart named
 * baseChart; every other property just stores a value for bindings to read. The constructor must
 * build the visual tree before it assigns ChartData, because that assignment runs a callback that
 * uses baseChart. A second namespace holds small attribute classes that only store the strings and
 * flags passed to their constructors.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Charting;
using LORRANIA.Charts.Annotations;

namespace LORRANIA.Charts.Wpf
{
    /// <summary>
    /// Interaction logic for TrendChart.xaml
    /// </summary>
    public partial class TrendChart : INotifyPropertyChanged
    {
        /// <summary>
        /// Creates the control and gives it a fresh, empty data list that belongs to this instance
        /// alone.
        /// </summary>
        public TrendChart()
        {
            // This must run before ChartData is set, because the next line triggers
            // ChartDataPropertyChanged, and that callback calls baseChart.Rebind(); the named
            // element has to exist by then.
            InitializeComponent();
            // SetCurrentValue changes the effective value without creating a local value, so a
            // binding or style applied later to ChartData still wins; because the new list differs
            // from the registered default, the change callback fires once here.
            SetCurrentValue(ChartDataProperty, new TrendPointList());
        }

        #region DepedancyProperties
        /// <summary>
        /// The property is registered as YAxisCursorPosition, the wrapper's name rather than the
        /// field's, and XAML and bindings use that registered name; the metadata default is 0.0 and
        /// there is no callback.
        /// </summary>
        [DefaultValue(double.NaN)]
        public static readonly DependencyProperty YAxisCursorProperty = DependencyProperty.Register("YAxisCursorPosition", typeof(double), typeof(TrendChart), new PropertyMetadata(0.0));

        /// <summary>
        /// Bindings and XAML call SetValue directly and skip this setter, so any logic added to a
        /// wrapper like this one would not run for them.
        /// </summary>
        public double YAxisCursorPosition
        {
            get { return (double)GetValue(YAxisCursorProperty); }
            set { SetValue(YAxisCursorProperty, value); }
        }

        /// <summary>
        /// Same pattern as the Y cursor: the registered name is XAxisCursorPosition, the default is
        /// 0.0, and a change only stores the value.
        /// </summary>
        [DefaultValue(double.NaN)]
        public static readonly DependencyProperty XAxisCursorProperty = DependencyProperty.Register("XAxisCursorPosition", typeof(double), typeof(TrendChart), new PropertyMetadata(0.0));

        public double XAxisCursorPosition
        {
            get { return (double)GetValue(XAxisCursorProperty); }
            set { SetValue(XAxisCursorProperty, value); }
        }

        /// <summary>
        /// Defaults to false; nothing in this class reads the flag, so only the bound view uses it.
        /// </summary>
        public static readonly DependencyProperty XAxisInvertedProperty = DependencyProperty.Register("XAxisInverted", typeof(bool), typeof(TrendChart), new PropertyMetadata(false));

        public bool XAxisInverted
        {
            get { return (bool)GetValue(XAxisInvertedProperty); }
            set { SetValue(XAxisInvertedProperty, value); }
        }

        public static readonly DependencyProperty YAxisInvertedProperty = DependencyProperty.Register("YAxisInverted", typeof(bool), typeof(TrendChart), new PropertyMetadata(false));

        public bool YAxisInverted
        {
            get { return (bool)GetValue(YAxisInvertedProperty); }
            set { SetValue(YAxisInvertedProperty, value); }
        }

        /// <summary>
        /// The default step is 1.0 on X, against 10.0 on Y.
        /// </summary>
        public static readonly DependencyProperty XAxisIntervalProperty = DependencyProperty.Register("XAxisInterval", typeof(double), typeof(TrendChart), new PropertyMetadata(1.0));

        public double XAxisInterval
        {
            get { return (double)GetValue(XAxisIntervalProperty); }
            set { SetValue(XAxisIntervalProperty, value); }
        }

        public static readonly DependencyProperty YAxisIntervalProperty = DependencyProperty.Register("YAxisInterval", typeof(double), typeof(TrendChart), new PropertyMetadata(10.0));

        public double YAxisInterval
        {
            get { return (double)GetValue(YAxisIntervalProperty); }
            set { SetValue(YAxisIntervalProperty, value); }
        }

        /// <summary>
        /// This default is a single TrendPointList instance, created once at registration. Each
        /// TrendChart sets its own list as the current value in its constructor.
        /// </summary>
        public static readonly DependencyProperty ChartDataProperty = DependencyProperty.Register("ChartData", typeof(TrendPointList), typeof(TrendChart), new PropertyMetadata(new TrendPointList(), ChartDataPropertyChanged));

        /// <summary>
        /// Runs only when the stored reference changes. Adding points to the same TrendPointList
        /// does not call it, so the chart rebinds only when a different list object is assigned.
        /// </summary>
        private static void ChartDataPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The cast guards against the callback being reached with an object that is not a
            // TrendChart; in that case nothing happens.
            var trendChart = d as TrendChart;

            if (trendChart == null)
            {
                return;
            }

            // Makes the inner chart re-read its data source so that the new list is shown.
            trendChart.baseChart.Rebind();
        }

        public TrendPointList ChartData
        {
            get { return (TrendPointList)GetValue(ChartDataProperty); }
            set { SetValue(ChartDataProperty, value); }
        }

        /// <summary>
        /// Defaults from Brushes are frozen shared instances, so using one as the default for every
        /// chart does not let one chart change another chart's brush.
        /// </summary>
        public static readonly DependencyProperty ColorProperty = DependencyProperty.Register("Color", typeof(Brush), typeof(TrendChart), new PropertyMetadata(Brushes.White));

        public Brush Color
        {
            get { return (Brush)GetValue(ColorProperty); }
            set { SetValue(ColorProperty, value); }
        }

        /// <summary>
        /// The callback does not run for the default "Title"; it runs only when TitleText moves
        /// away from the current value.
        /// </summary>
        public static readonly DependencyProperty TitleTextProperty = DependencyProperty.Register("TitleText", typeof(string), typeof(TrendChart), new PropertyMetadata("Title", TitlePropertyChanged));

        private static void TitlePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var trendChart = d as TrendChart;

            if (trendChart == null)
            {
                return;
            }

            // The "as string" cast turns a null value into null content, which clears the chart's
            // title rather than throwing an exception.
            trendChart.baseChart.DefaultView.ChartTitle.Content = e.NewValue as string;
        }

        public string TitleText
        {
            get { return (string)GetValue(TitleTextProperty); }
            set { SetValue(TitleTextProperty, value); }
        }

        /// <summary>
        /// The metadata default is "Wheelsets"; this string is the X axis label used by bindings.
        /// </summary>
        [DefaultValue("# Wheelsets")]
        public static readonly DependencyProperty XAxisTextProperty = DependencyProperty.Register("XAxisText", typeof(string), typeof(TrendChart), new PropertyMetadata("Wheelsets"));

        public string XAxisText
        {
            get { return (string)GetValue(XAxisTextProperty); }
            set { SetValue(XAxisTextProperty, value); }
        }

        /// <summary>
        /// With the default maximum of 25 and an XAxisInterval of 1.0, the X range of 0 to 25 spans
        /// 25 steps.
        /// </summary>
        public static readonly DependencyProperty XAxisMinimumProperty = DependencyProperty.Register("XAxisMinimum", typeof(double), typeof(TrendChart), new PropertyMetadata(0.0));

        public double XAxisMinimum
        {
            get { return (double)GetValue(XAxisMinimumProperty); }
            set { SetValue(XAxisMinimumProperty, value); }
        }

        /// <summary>
        /// Nothing here compares this value with XAxisMinimum; the two are stored independently.
        /// </summary>
        public static readonly DependencyProperty XAxisMaximumProperty = DependencyProperty.Register("XAxisMaximum", typeof(double), typeof(TrendChart), new PropertyMetadata(25.0));

        public double XAxisMaximum
        {
            get { return (double)GetValue(XAxisMaximumProperty); }
            set { SetValue(XAxisMaximumProperty, value); }
        }

        [DefaultValue("US TONS")]
        public static readonly DependencyProperty YAxisTextProperty = DependencyProperty.Register("YAxisText", typeof(string), typeof(TrendChart), new PropertyMetadata("Force"));

        public string YAxisText
        {
            get { return (string)GetValue(YAxisTextProperty); }
            set { SetValue(YAxisTextProperty, value); }
        }

        /// <summary>
        /// With YAxisMaximum at 200 and YAxisInterval at 10.0, the default Y range of 0 to 200
        /// spans 20 steps.
        /// </summary>
        [DefaultValue(0)]
        public static readonly DependencyProperty YAxisMinimumProperty = DependencyProperty.Register("YAxisMinimum", typeof(double), typeof(TrendChart), new PropertyMetadata(0.0));

        public double YAxisMinimum
        {
            get { return (double)GetValue(YAxisMinimumProperty); }
            set { SetValue(YAxisMinimumProperty, value); }
        }

        /// <summary>
        /// The metadata default is 200.0; no callback or coercion is attached.
        /// </summary>
        [DefaultValue(double.NaN)]
        public static readonly DependencyProperty YAxisMaximumProperty = DependencyProperty.Register("YAxisMaximum", typeof(double), typeof(TrendChart), new PropertyMetadata(200.0));

        public double YAxisMaximum
        {
            get { return (double)GetValue(YAxisMaximumProperty); }
            set { SetValue(YAxisMaximumProperty, value); }
        }

        /// <summary>
        /// The minimum and maximum force lines each pair a brush with an int thickness, green and
        /// red by default.
        /// </summary>
        public static readonly DependencyProperty MinForceColorProperty = DependencyProperty.Register("MinForceColor", typeof(Brush), typeof(TrendChart), new PropertyMetadata(Brushes.Green));

        public Brush MinForceColor
        {
            get { return (Brush)GetValue(MinForceColorProperty); }
            set { SetValue(MinForceColorProperty, value); }
        }

        /// <summary>
        /// Thicknesses are ints with a default of 1, so a bound value must convert to a whole
        /// number.
        /// </summary>
        public static readonly DependencyProperty MinForceThicknessProperty = DependencyProperty.Register("MinForceThickness", typeof(int), typeof(TrendChart), new PropertyMetadata(1));

        public int MinForceThickness
        {
            get { return (int)GetValue(MinForceThicknessProperty); }
            set { SetValue(MinForceThicknessProperty, value); }
        }

        public static readonly DependencyProperty MaxForceColorProperty = DependencyProperty.Register("MaxForceColor", typeof(Brush), typeof(TrendChart), new PropertyMetadata(Brushes.Red));

        public Brush MaxForceColor
        {
            get { return (Brush)GetValue(MaxForceColorProperty); }
            set { SetValue(MaxForceColorProperty, value); }
        }

        public static readonly DependencyProperty MaxForceThicknessProperty = DependencyProperty.Register("MaxForceThickness", typeof(int), typeof(TrendChart), new PropertyMetadata(1));

        public int MaxForceThickness
        {
            get { return (int)GetValue(MaxForceThicknessProperty); }
            set { SetValue(MaxForceThicknessProperty, value); }
        }

        /// <summary>
        /// Wheel 1 and wheel 2 follow the same brush and thickness pairing, blue and medium purple
        /// by default.
        /// </summary>
        public static readonly DependencyProperty Wheel1ForceColorProperty = DependencyProperty.Register("Wheel1ForceColor", typeof(Brush), typeof(TrendChart), new PropertyMetadata(Brushes.Blue));

        public Brush Wheel1ForceColor
        {
            get { return (Brush)GetValue(Wheel1ForceColorProperty); }
            set { SetValue(Wheel1ForceColorProperty, value); }
        }

        public static readonly DependencyProperty Wheel1ForceThicknessProperty = DependencyProperty.Register("Wheel1ForceThickness", typeof(int), typeof(TrendChart), new PropertyMetadata(1));

        public int Wheel1ForceThickness
        {
            get { return (int)GetValue(Wheel1ForceThicknessProperty); }
            set { SetValue(Wheel1ForceThicknessProperty, value); }
        }

        public static readonly DependencyProperty Wheel2ForceColorProperty = DependencyProperty.Register("Wheel2ForceColor", typeof(Brush), typeof(TrendChart), new PropertyMetadata(Brushes.MediumPurple));

        public Brush Wheel2ForceColor
        {
            get { return (Brush)GetValue(Wheel2ForceColorProperty); }
            set { SetValue(Wheel2ForceColorProperty, value); }
        }

        public static readonly DependencyProperty Wheel2ForceThicknessProperty = DependencyProperty.Register("Wheel2ForceThickness", typeof(int), typeof(TrendChart), new PropertyMetadata(1));

        public int Wheel2ForceThickness
        {
            get { return (int)GetValue(Wheel2ForceThicknessProperty); }
            set { SetValue(Wheel2ForceThicknessProperty, value); }
        }

        /// <summary>
        /// ChartColor, AxisColor, GridlineColor and TitleColor are plain stored brushes; none of
        /// them feeds back into baseChart from this class.
        /// </summary>
        public static readonly DependencyProperty ChartColorProperty = DependencyProperty.Register("ChartColor", typeof(Brush), typeof(TrendChart), new PropertyMetadata(Brushes.White));

        public Brush ChartColor
        {
            get { return (Brush)GetValue(ChartColorProperty); }
            set { SetValue(ChartColorProperty, value); }
        }

        public static readonly DependencyProperty AxisColorProperty = DependencyProperty.Register("AxisColor", typeof(Brush), typeof(TrendChart), new PropertyMetadata(Brushes.Black));

        public Brush AxisColor
        {
            get { return (Brush)GetValue(AxisColorProperty); }
            set { SetValue(AxisColorProperty, value); }
        }

        /// <summary>
        /// Axis and gridline thicknesses follow the same int convention, with a default of 1.
        /// </summary>
        public static readonly DependencyProperty AxisThicknessProperty = DependencyProperty.Register("AxisThickness", typeof(int), typeof(TrendChart), new PropertyMetadata(1));

        public int AxisThickness
        {
            get { return (int)GetValue(AxisThicknessProperty); }
            set { SetValue(AxisThicknessProperty, value); }
        }

        public static readonly DependencyProperty GridlineColorProperty = DependencyProperty.Register("GridlineColor", typeof(Brush), typeof(TrendChart), new PropertyMetadata(Brushes.Gray));

        public Brush GridlineColor
        {
            get { return (Brush)GetValue(GridlineColorProperty); }
            set { SetValue(GridlineColorProperty, value); }
        }

        public static readonly DependencyProperty GridlineThicknessProperty = DependencyProperty.Register("GridlineThickness", typeof(int), typeof(TrendChart), new PropertyMetadata(1));

        public int GridlineThickness
        {
            get { return (int)GetValue(GridlineThicknessProperty); }
            set { SetValue(GridlineThicknessProperty, value); }
        }

        public static readonly DependencyProperty TitleColorProperty = DependencyProperty.Register("TitleColor", typeof(Brush), typeof(TrendChart), new PropertyMetadata(Brushes.Black));

        public Brush TitleColor
        {
            get { return (Brush)GetValue(TitleColorProperty); }
            set { SetValue(TitleColorProperty, value); }
        }

        /// <summary>
        /// A bool with a default of false and no callback, so changing it has an effect only
        /// through whatever binds to it.
        /// </summary>
        public static readonly DependencyProperty DrawSeperateChartsProperty = DependencyProperty.Register("DrawSeperateCharts", typeof(bool), typeof(TrendChart), new PropertyMetadata(false));

        public bool DrawSeperateCharts
        {
            get { return (bool)GetValue(DrawSeperateChartsProperty); }
            set { SetValue(DrawSeperateChartsProperty, value); }
        }
        #endregion

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Dependency-property changes reach bindings through the WPF property system, not through
        /// this event; the event serves members that call OnPropertyChanged.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills propertyName with the calling member's name when it is omitted;
        /// for example, a call from a setter named Foo raises the event with "Foo".
        /// </summary>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            // Copying the delegate to a local means a handler removed on another thread between
            // the null check and the call cannot leave a null reference to invoke.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}

namespace LORRANIA.Charts.Annotations
{
    /// <summary>
    /// Can be placed on methods, more than once on the same method, and is inherited by overrides.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true, Inherited = true)]
    public sealed class ContractAnnotationAttribute : Attribute
    {
        /// <summary>
        /// Chains to the two-argument constructor with forceFullStates set to false.
        /// </summary>
        public ContractAnnotationAttribute([NotNull] string contract)
            : this(contract, false)
        {
        }

        public ContractAnnotationAttribute([NotNull] string contract, bool forceFullStates)
        {
            // Both values are fixed at construction, since the property setters are private.
            this.Contract = contract;
            this.ForceFullStates = forceFullStates;
        }

        /// <summary>
        ///     Contains annotation contract.
        /// </summary>
        public string Contract { get; private set; }

        /// <summary>
        ///     Indicates whether a full check of inducted states is required.
        /// </summary>
        public bool ForceFullStates { get; private set; }
    }

    /// <summary>
    /// Applies to properties, fields and parameters, and stores an optional name.
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, Inherited = true)]
    public sealed class HtmlElementAttributesAttribute : Attribute
    {
        /// <summary>
        /// This constructor does not assign Name, so Name keeps its default value of null.
        /// </summary>
        public HtmlElementAttributesAttribute()
        {
        }

        public HtmlElementAttributesAttribute([NotNull] string name)
        {
            Name = name;
        }

        [NotNull]
        public string Name { get; private set; }
    }

    /// <summary>
    /// Applies to the same targets as HtmlElementAttributesAttribute but requires a name, which it
    /// stores unchanged in Name.
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, Inherited = true)]
    public sealed class HtmlAttributeValueAttribute : Attribute
    {
        public HtmlAttributeValueAttribute([NotNull] string name)
        {
            Name = name;
        }

        [NotNull]
        public string Name { get; private set; }
    }
}
