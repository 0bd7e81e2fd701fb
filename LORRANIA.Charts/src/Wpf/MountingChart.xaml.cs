/*
 * Hosts an OxyPlot chart inside a WPF control. It draws a curve from the items of ChartData, two
 * limit lines built from AarMinForce and AarMaxForce, an optional template area, a misfit warning,
 * and a crosshair readout that follows the mouse. The constructor builds the PlotModel with its
 * series, axes and text annotations once. Dependency-property callbacks then push bound values
 * into those OxyPlot objects and call InvalidatePlot: with true when series items must be re-read,
 * with false when only a redraw is needed. The three mouse handlers share the two crosshair line
 * annotations: they add them on enter, move them on move and remove them on leave.
 */
namespace LORRANIA.Charts.Wpf
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using System.Windows.Media;
    using OxyPlot;
    using OxyPlot.Annotations;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Runtime.CompilerServices;
    using LORRANIA.Charts.Annotations;
    using OxyPlot.Axes;
    using OxyPlot.Series;

    /// <summary>
    /// Interaction logic for MountingChart.xaml
    /// </summary>
    public partial class MountingChart : INotifyPropertyChanged
    {
        /// <summary>
        /// The callback forwards each new value to the Title setter, which copies it into
        /// PlotModel.Title so the chart heading follows bindings.
        /// </summary>
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title), typeof(string), typeof(MountingChart), new FrameworkPropertyMetadata(TitlePropertyChanged));

        /// <summary>
        /// The callback copies the new list into the _chartData field through the ChartData setter;
        /// the ChartData getter reads that field, not this property.
        /// </summary>
        public static readonly DependencyProperty ChartDataProperty = DependencyProperty.Register(nameof(ChartData), typeof(DataPointList), typeof(MountingChart), new FrameworkPropertyMetadata(ChartDataPropertyChanged));

        public static readonly DependencyProperty TemplateDataProperty = DependencyProperty.Register(nameof(TemplateData), typeof(DataPointList), typeof(MountingChart), new FrameworkPropertyMetadata(TemplateDataPropertyChanged));

        /// <summary>
        /// Any change rebuilds the lower limit series through RefreshMinForce; AarMaxForceProperty
        /// does the same through RefreshMaxForce.
        /// </summary>
        public static readonly DependencyProperty AarMinForceProperty = DependencyProperty.Register(nameof(AarMinForce), typeof(double?), typeof(MountingChart), new FrameworkPropertyMetadata(AarMinForceChanged));

        /// <summary>
        /// The AffectsRender and AffectsArrange flags make WPF invalidate rendering and layout
        /// whenever the value changes.
        /// </summary>
        public static readonly DependencyProperty AarMaxForceProperty = DependencyProperty.Register(nameof(AarMaxForce), typeof(double?), typeof(MountingChart), new FrameworkPropertyMetadata(AarMaxForceChanged)
        {
            AffectsRender = true,
            AffectsArrange = true,
            AffectsParentArrange = true
        });

        /// <summary>
        /// A callback runs only on a change, so the default text does not run it; HasMisfit stays
        /// false and both labels stay transparent until a different value is set.
        /// </summary>
        public static readonly DependencyProperty MisfitDescriptionProperty = DependencyProperty.Register(nameof(MisfitDescription), typeof(string), typeof(MountingChart), new FrameworkPropertyMetadata("Test Misfit", MisfitDescriptionChanged)
        {
            AffectsRender = true,
            AffectsArrange = true,
            AffectsParentArrange = true
        });

        /// <summary>
        /// The default is false, so once TemplateData is assigned the template area stays hidden
        /// until ShowTemplate is set to true.
        /// </summary>
        public static readonly DependencyProperty ShowTemplateProperty = DependencyProperty.Register(nameof(ShowTemplate), typeof(bool), typeof(MountingChart), new FrameworkPropertyMetadata(ShowTemplateChanged)
        {
            AffectsRender = true,
            AffectsArrange = true,
            AffectsParentArrange = true
        });

        /// <summary>
        /// The mouse handlers read this value on each enter and move event, so toggling it takes
        /// effect at the next mouse event.
        /// </summary>
        public static readonly DependencyProperty ShowDataCursorProperty = DependencyProperty.Register(nameof(ShowDataCursor), typeof(bool), typeof(MountingChart), new FrameworkPropertyMetadata(false, ShowDataCursorPropertyChanged)
        {
            AffectsRender = true,
            AffectsArrange = true,
            AffectsParentArrange = true
        });

        public static readonly DependencyProperty AllowPopupOnDoubleClickProperty = DependencyProperty.Register(
            nameof(AllowPopupOnDoubleClick), typeof(bool), typeof(MountingChart), new PropertyMetadata(true));
        
        private PlotModel _plotModel;
        private Brush _minimumPointColor = Brushes.Transparent;
        private Brush _maximumPointColor = Brushes.Transparent;
        private Style _dataCursorStyle;

        private DataPointList _chartData;
        private OxyColor _dataCursorColor = OxyColors.Red;
        /// <summary>
        /// These lists are handed to the limit series in the constructor, and RefreshMinForce and
        /// RefreshMaxForce clear and refill these same instances.
        /// </summary>
        private DataPointList _minimumForceData = new DataPointList();
        private DataPointList _maximumForceData = new DataPointList();
        private bool _hasMisfit;
        /// <summary>
        /// The crosshair lines are created once; the mouse handlers add them to
        /// PlotModel.Annotations and remove them, rather than creating new ones.
        /// </summary>
        private LineAnnotation xGridLine;
        private LineAnnotation yGridLine;

        public MountingChart()
        {
            InitializeComponent();

            // Hides OxyPlot's built-in tracker; the crosshair lines and DataCursorPanel show the
            // pointer position instead.
            PlotView.HideTracker();
         
            PlotModel = new PlotModel
            {
                Title = null
            };

            PlotModel.MouseEnter += PlotModelOnMouseEnter;
            PlotModel.MouseMove += PlotModelOnMouseMove;
            PlotModel.MouseLeave += PlotModelOnMouseLeave;

            // The label is shown by turning its text red in MisfitDescriptionChanged, never by
            // adding or removing it. Left and bottom alignment at data point (0,0) anchors it at
            // the axis origin.
            MisfitLabel = new TextAnnotation
            {
                Text = "MISFIT",
                FontSize = 48,
                FontWeight = 700,
                TextColor = OxyColors.Transparent,
                Layer = AnnotationLayer.BelowAxes,
                Selectable = false,
                TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Left,
                TextVerticalAlignment = OxyPlot.VerticalAlignment.Bottom,
                TextPosition = new DataPoint(0,0),
                StrokeThickness = 0
            };
            
            PlotModel.Annotations.Add(MisfitLabel);

            // This label sits in the AboveSeries layer so the curves cannot hide it, while
            // MisfitLabel sits below the axes.
            MisfitDescriptionLabel = new TextAnnotation
            {
                Text = "Misfit description goes here",
                FontSize = 18,
                TextColor = OxyColors.Transparent,
                Layer = AnnotationLayer.AboveSeries,
                Selectable = false,
                TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Left,
                TextVerticalAlignment = OxyPlot.VerticalAlignment.Middle,
                TextPosition = new DataPoint(0, 0),
                StrokeThickness = 0
            };

            PlotModel.Annotations.Add(MisfitDescriptionLabel);

            // The horizontal line takes its position from Y and the vertical one from X. Neither
            // is added to the model here; PlotModelOnMouseEnter adds them.
            xGridLine = new LineAnnotation
            {
                StrokeThickness = 1.0,
                Type = LineAnnotationType.Horizontal,
                Color = OxyColors.Red,
                LineStyle = LineStyle.Automatic
            };

            yGridLine = new LineAnnotation
            {
                StrokeThickness = 1.0,
                Type = LineAnnotationType.Vertical,
                Color = OxyColors.Red,
                LineStyle = LineStyle.Automatic
            };

            // ChartData is still null at this point, so the series starts empty until the
            // ChartData setter assigns a list. The series reads each item's Force property for X
            // and its Distance property for Y.
            ChartDataSeries = new LineSeries
            {
                ItemsSource = ChartData,
                DataFieldX = "Force",
                DataFieldY = "Distance",
                TrackerKey = "Disabled"
            };
            PlotModel.Series.Add(ChartDataSeries);

            MinForceSeries = new LineSeries
            {
                ItemsSource = MinimumForceData,
                DataFieldX = "Force",
                DataFieldY = "Distance",
                TrackerKey = "Disabled"
            };
            PlotModel.Series.Add(MinForceSeries);

            MaxForceSeries = new LineSeries
            {
                ItemsSource = MaximumForceData,
                DataFieldX = "Force",
                DataFieldY = "Distance",
                TrackerKey = "Disabled"
            };
            PlotModel.Series.Add(MaxForceSeries);

            // The template area is added after the three line series, so it comes last in the
            // series collection.
            TemplateDataSeries = new AreaSeries
            {
                ItemsSource = TemplateData,
                DataFieldX = "Force",
                DataFieldY = "Distance",
                TrackerKey = "Disabled"
            };

            PlotModel.Series.Add(TemplateDataSeries);

            // Fixed Minimum and Maximum values with pan and zoom disabled keep both axes at 0 to
            // 10 whatever the data holds; callers can change the range through YAxis and XAxis.
            YAxis = new LinearAxis
            {
                Position = AxisPosition.Left,
                Minimum = 0,
                Maximum = 10,
                IsPanEnabled = false,
                IsZoomEnabled = false
            };

            XAxis = new LinearAxis
            {
                Position = AxisPosition.Bottom,
                Minimum = 0,
                Maximum = 10,
                IsPanEnabled = false,
                IsZoomEnabled = false
            };

            PlotModel.Axes.Add(YAxis);
            PlotModel.Axes.Add(XAxis);
        }

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copying the handler to a local keeps it non-null between the check and the call,
            // even if a subscriber detaches meanwhile.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                // Exceptions thrown by any subscriber are swallowed, so a failing listener cannot
                // break the property setter that raised the event.
                try
                {
                    handler(this, new PropertyChangedEventArgs(propertyName));
                }
                catch
                {
                    // ignored
                }
            }
        }

        public PlotModel PlotModel
        {
            get => _plotModel;
            protected set
            {
                _plotModel = value; 
                OnPropertyChanged();
            }
        }

        public LineSeries ChartDataSeries { get; protected set; }

        public LineSeries MinForceSeries { get; protected set; }

        public LineSeries MaxForceSeries { get; protected set; }

        public AreaSeries TemplateDataSeries { get; protected set; }

        public Brush MinimumPointColor
        {
            get => _minimumPointColor;
            set
            {
                if (Equals(value, _minimumPointColor))
                {
                    return;
                }

                _minimumPointColor = value;
                OnPropertyChanged();
            }
        }

        public Brush MaximumPointColor
        {
            get
            {
                return _maximumPointColor;
            }
            set
            {
                if (Equals(value, _maximumPointColor))
                {
                    return;
                }
                _maximumPointColor = value;
                OnPropertyChanged();
            }
        }

        public OxyColor DataCursorBrush
        {
            get
            {
                return _dataCursorColor;
            }
            set
            {
                if (Equals(value, _dataCursorColor))
                {
                    return;
                }

                _dataCursorColor = value;
                OnPropertyChanged();

                // Both crosshair lines get the new colour, but nothing is invalidated here; the
                // change shows at the next redraw, such as the next mouse move.
                xGridLine.Color = _dataCursorColor;
                yGridLine.Color = _dataCursorColor;
            }
        }

        public Style DataCursorStyle
        {
            get
            {
                return _dataCursorStyle;
            }
            set
            {
                if (Equals(value, _dataCursorStyle))
                {
                    return;
                }
                _dataCursorStyle = value;
                // Both readout text elements share one style.
                textX.Style = textY.Style = value;
                OnPropertyChanged();
            }
        }

        private void PlotModelOnMouseEnter(object sender, OxyMouseEventArgs e)
        {
            // With the cursor off, no lines are added and the readout panel stays closed.
            if (!ShowDataCursor)
            {
                return;
            }

            // Add gridlines
            try
            {
                // The Contains checks keep each line in the collection only once, even if enter
                // fires twice without a leave between.
                if (!PlotModel.Annotations.Contains(xGridLine))
                    PlotModel.Annotations.Add(xGridLine);

                if (!PlotModel.Annotations.Contains(yGridLine))
                    PlotModel.Annotations.Add(yGridLine);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
            }


            // Opens the readout and redraws without re-reading series data.
            DataCursorPanel.IsOpen = true;
            PlotModel.InvalidatePlot(false);
        }

        private void PlotModelOnMouseMove(object sender, OxyMouseEventArgs e)
        {
            if (!ShowDataCursor)
            {
                return;
            }

            // Converts the pointer's screen position into data coordinates on the series' axes.
            // With both axes fixed at 0 to 10, a pointer at the centre of the plot area gives
            // about (5, 5).
            var dataPoint = ChartDataSeries.InverseTransform(e.Position);

            var force = dataPoint.X;
            var distance = dataPoint.Y;

            // The horizontal line follows the pointer's Y and the vertical line its X, so together
            // they cross at the pointer.
            xGridLine.Y = dataPoint.Y;
            yGridLine.X = dataPoint.X;

            PlotModel.InvalidatePlot(false);

            // N2 formats with two decimals, so a force of 3.14159 shows as 3.14.
            textX.Text = $"{force:N2}";
            textY.Text = $"{distance:N2}";
            DataCursorPanel.PlacementTarget = PlotView;
            // Places the panel 2 pixels right of the pointer and above it by textY's height plus
            // 2. For example, a pointer at (100, 50) with a 16-pixel-high textY gives offsets
            // (102, 32).
            DataCursorPanel.HorizontalOffset = e.Position.X + 2;
            DataCursorPanel.VerticalOffset = e.Position.Y - textY.ActualHeight - 2;
        }

        private void PlotModelOnMouseLeave(object sender, OxyMouseEventArgs e)
        {
            // This runs whether or not ShowDataCursor is set, so a cursor switched off while
            // hovering is still cleared; any exception here is ignored.
            try
            {
                PlotModel.Annotations.Remove(xGridLine);
                PlotModel.Annotations.Remove(yGridLine);

                DataCursorPanel.IsOpen = false;
                PlotModel.InvalidatePlot(false);
            }
            catch
            {
                // ignored
            }
        }

        private static void TitlePropertyChanged(DependencyObject d,
                DependencyPropertyChangedEventArgs e)
        {
            MountingChart mountingChart = d as MountingChart;
            // Going through the setter updates PlotModel.Title as well as the property.
            mountingChart.Title = e.NewValue as string;
        }

        public string Title
        {
            get
            {
                return (string)GetValue(TitleProperty);
            }
            set
            {
                // The comparison is against PlotModel.Title, which ends the loop with the
                // callback. Setting "A" sets PlotModel.Title to "A"; SetCurrentValue then fires
                // TitlePropertyChanged, which calls this setter again; it sees "A" equal to "A"
                // and returns.
                if (Equals(value, PlotModel?.Title))
                {
                    return;
                }

                PlotModel.Title = value;
                // SetCurrentValue changes the effective value without replacing an existing
                // binding on TitleProperty.
                SetCurrentValue(TitleProperty, value);
                OnPropertyChanged();
            }
        }

        private static void ChartDataPropertyChanged(DependencyObject d,
                DependencyPropertyChangedEventArgs e)
        {
            MountingChart mountingChart = d as MountingChart;
            mountingChart.ChartData = e.NewValue as DataPointList;
        }

        public DataPointList ChartData
        {
            get
            {
                return _chartData;
            }
            set
            {
                if (Equals(value, _chartData))
                {
                    return;
                }

                // Moves the CollectionChanged subscription from the old list to the new one, so
                // edits to a replaced list no longer trigger redraws.
                if (_chartData != null)
                {
                    _chartData.CollectionChanged -= ChartDataCollectionChanged;
                }

                _chartData = value;

                if (_chartData != null)
                {
                    _chartData.CollectionChanged += ChartDataCollectionChanged;
                }

                // Passing true to InvalidatePlot makes the series re-read the items of the new
                // source.
                ChartDataSeries.ItemsSource = _chartData;
                PlotModel.InvalidatePlot(true);
                OnPropertyChanged();
            }
        }

        private void ChartDataCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Any add, remove or reset in the bound list re-reads the series data.
            PlotModel.InvalidatePlot(true);
        }

        private static void TemplateDataPropertyChanged(DependencyObject d,
                DependencyPropertyChangedEventArgs e)
        {
            MountingChart mountingChart = d as MountingChart;
            // Rebinds the series to the new value and reapplies ShowTemplate, so a newly assigned
            // template follows the current visibility setting.
            mountingChart.TemplateDataSeries.ItemsSource = mountingChart.TemplateData;
            mountingChart.TemplateDataSeries.IsVisible = mountingChart.ShowTemplate;
            mountingChart.PlotModel.InvalidatePlot(true);
        }

        public DataPointList TemplateData
        {
            get
            {
                return (DataPointList)GetValue(TemplateDataProperty);
            }
            set
            {
                SetValue(TemplateDataProperty, value);
                // Raises the INotifyPropertyChanged event in addition to SetValue; values set on
                // the dependency property directly skip this call.
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// These four plain properties are read only by RefreshMinForce and RefreshMaxForce.
        /// Changing them does not move the limit lines until AarMinForce or AarMaxForce changes, so
        /// set them before the force values.
        /// </summary>
        public int MinDistance { get; set; }

        public int MaxDistance { get; set; }

        public int MinTime { get; set; }

        public int MaxTime { get; set; }

        private static void AarMinForceChanged(DependencyObject d,
                DependencyPropertyChangedEventArgs e)
        {
            var mountingChart = (d as MountingChart);
            mountingChart?.RefreshMinForce();
        }

        [SuppressMessage("ReSharper", "PossibleInvalidOperationException")]
        public double? AarMinForce
        {
            get
            {
                return (double?)GetValue(AarMinForceProperty);
            }
            set
            {
                SetValue(AarMinForceProperty, value);
            }
        }

        internal void RefreshMinForce()
        {
            // Clearing first means a null force leaves the series empty, which removes the line.
            MinimumForceData.Clear();

            if (!AarMinForce.HasValue)
            {
                PlotModel.InvalidatePlot(true);
                return;
            }

            // For example, with MinDistance 0, MaxDistance 10 and AarMinForce 4.5, the list gets
            // Add(0, 4.5, MinTime) and Add(10, 4.5, MaxTime), two entries sharing the same force
            // argument.
            MinimumForceData.Add(MinDistance, AarMinForce.Value, MinTime);
            MinimumForceData.Add(MaxDistance, AarMinForce.Value, MaxTime);

            PlotModel.InvalidatePlot(true);
        }

        public DataPointList MinimumForceData
        {
            get
            {
                return _minimumForceData;
            }
            set
            {
                if (Equals(value, _minimumForceData))
                {
                    return;
                }

                _minimumForceData = value;
                OnPropertyChanged();
            }
        }

        private static void AarMaxForceChanged(DependencyObject d,
                DependencyPropertyChangedEventArgs e)
        {
            var mountingChart = (d as MountingChart);
            mountingChart?.RefreshMaxForce();
        }

        internal void RefreshMaxForce()
        {
            // Builds the upper limit line the same way as RefreshMinForce, using AarMaxForce.
            MaximumForceData.Clear();

            if (!AarMaxForce.HasValue)
            {
                PlotModel.InvalidatePlot(true);
                return;
            }

            MaximumForceData.Add(MinDistance, AarMaxForce.Value, MinTime);
            MaximumForceData.Add(MaxDistance, AarMaxForce.Value, MaxTime);

            PlotModel.InvalidatePlot(true);
        }

        [SuppressMessage("ReSharper", "PossibleInvalidOperationException")]
        public double? AarMaxForce
        {
            get
            {
                return (double?)GetValue(AarMaxForceProperty);
            }
            set
            {
                SetValue(AarMaxForceProperty, value);
            }
        }

        public DataPointList MaximumForceData
        {
            get
            {
                return _maximumForceData;
            }
            set
            {
                if (Equals(value, _maximumForceData))
                {
                    return;
                }

                _maximumForceData = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Set by MisfitDescriptionChanged according to whether the description is empty.
        /// </summary>
        public bool HasMisfit
        {
            get
            {
                return _hasMisfit;
            }
            set
            {
                if (value.Equals(_hasMisfit))
                    return;
                _hasMisfit = value;
                OnPropertyChanged();
            }
        }

        public TextAnnotation MisfitLabel { get; set; }

        public TextAnnotation MisfitDescriptionLabel { get; set; }
    
        private static void MisfitDescriptionChanged(DependencyObject d,
                DependencyPropertyChangedEventArgs e)
        {
            MountingChart mountingChart = d as MountingChart;

            // Both null and an empty string count as no misfit.
            mountingChart.HasMisfit = !string.IsNullOrEmpty(mountingChart.MisfitDescription);

            // Visibility is carried by colour: opaque red when there is a misfit, transparent
            // otherwise, and both labels share that colour.
            mountingChart.MisfitLabel.TextColor = mountingChart.HasMisfit ? OxyColor.FromAColor(255, OxyColors.Red) : OxyColors.Transparent;
            mountingChart.MisfitDescriptionLabel.TextColor = mountingChart.MisfitLabel.TextColor;

            // The description label shows the new value as given, even when it is empty.
            mountingChart.MisfitDescriptionLabel.Text = e.NewValue as string;
            // Passes false because no series data changed, only annotation text and colour.
            mountingChart.PlotModel.InvalidatePlot(false);
        }

        public string MisfitDescription
        {
            get
            {
                return (string)GetValue(MisfitDescriptionProperty);
            }
            set
            {
                SetValue(MisfitDescriptionProperty, value);
            }
        }

        private static void ShowTemplateChanged(DependencyObject d,
                DependencyPropertyChangedEventArgs e)
        {
            MountingChart mountingChart = d as MountingChart;

            // Only the visibility changes; the template series keeps its items.
            mountingChart.TemplateDataSeries.IsVisible = mountingChart.ShowTemplate;
            mountingChart.PlotModel.InvalidatePlot(true);
        }

        public bool ShowTemplate
        {
            get
            {
                return (bool)GetValue(ShowTemplateProperty);
            }
            set
            {
                SetValue(ShowTemplateProperty, value);
            }
        }

        private static void ShowDataCursorPropertyChanged(DependencyObject d,
                DependencyPropertyChangedEventArgs e)
        {
        }

        public bool ShowDataCursor
        {
            get
            {
                return (bool)GetValue(ShowDataCursorProperty);
            }
            set
            {
                SetValue(ShowDataCursorProperty, value);
            }
        }

        public bool AllowPopupOnDoubleClick
        {
            get { return (bool) GetValue(AllowPopupOnDoubleClickProperty); }
            set { SetValue(AllowPopupOnDoubleClickProperty, value); }
        }

        /// <summary>
        /// The axes are exposed so callers can change the fixed 0 to 10 range set in the
        /// constructor.
        /// </summary>
        public LinearAxis YAxis { get; protected set; }
        public LinearAxis XAxis { get; protected set; }

        public event PropertyChangedEventHandler PropertyChanged;
    }

}
