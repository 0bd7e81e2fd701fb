/*
 * Builds a column chart of record counts per group for a dashboard widget. Refresh looks the
 * GroupBy field up again through the query's service and then calls RunThread. RunThread starts a
 * background thread running RefreshChartData unless one is already running. RefreshChartData asks
 * the query for counts per group, removes the groups at or below a threshold and sorts the rest by
 * descending count unless they are date groups. It appends an "Other" column for the removed
 * counts and announces ChartData on the UI dispatcher. The templates and ChartData are not written
 * by XML serialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;
using ALRATRA.Logging;
using BRIRAVIK.ServiceClients;
using BRIRAVIK.Services.Search;

namespace BRIRAVIK.Dashboard
{
    public class ColumnChartWidget : QueryWidget
    {
        private DataTemplate _widgetDataTemplate;
        private DataTemplate _widgetConfigurationTemplate;
        private double _legendFontSize = 16;
        private double _labelFontSize = 16;
        private double _labelXRotation = 60;

        [XmlIgnore]
        public override DataTemplate WidgetDisplayTemplate
        {
            get
            {
                // Created on the first read and reused afterwards. Setting null makes the next
                // read build a fresh template.
                return _widgetDataTemplate ?? (_widgetDataTemplate = new DataTemplate
                {
                    VisualTree = new FrameworkElementFactory(typeof(ColumnChartWidgetView))
                });
            }
            set
            {
                _widgetDataTemplate = value;
            }
        }

        [XmlIgnore]
        public override DataTemplate WidgetConfigurationTemplate
        {
            get
            {
                // Built lazily in the same way; the bar chart widget uses the same configuration
                // view type.
                return _widgetConfigurationTemplate ?? (_widgetConfigurationTemplate = new DataTemplate
                {
                    VisualTree = new FrameworkElementFactory(typeof(ChartWidgetConfigurationView))
                });
            }
            set
            {
                _widgetConfigurationTemplate = value;
            }
        } 
        private ColumnChartWidget() {}

        public ColumnChartWidget(Dashboard dashboard)
            : base(dashboard)
        {
            // A new column chart starts at size 1 by 1, while the bar chart starts at 2 by 1.
            Size = new WidgetSize(1,1);
        }

        public double LegendFontSize
        {
            get
            {
                return _legendFontSize;
            }
            set
            {
                // Like every later setter, this one returns early on an equal value, so no
                // PropertyChanged is raised for a non-change.
                if (Equals(value, _legendFontSize)) return;
                _legendFontSize = value;
                OnPropertyChanged("LegendFontSize");
            }
        }

        public double LabelFontSize {
            get
            {
                return _labelFontSize;
            }
            set
            {
                if (Equals(value, _labelFontSize)) return;
                _labelFontSize = value;
                OnPropertyChanged("LabelFontSize");
            }
        }

        public double LabelXRotation {
            get
            {
                return _labelXRotation;
            }
            set
            {
                if (Equals(value, _labelXRotation)) return;
                _labelXRotation = value;
                OnPropertyChanged("LabelXRotation");
            }
        }

        private FieldDefinition _groupBy;
        public FieldDefinition GroupBy
        {
            get { return _groupBy; }
            set
            {
                if (Equals(value, _groupBy)) return;
                _groupBy = value;
                OnPropertyChanged("GroupBy");
                // Changing GroupBy can change CanGroupByDate, so both notices are raised.
                OnPropertyChanged("CanGroupByDate");
            }
        }

        private FieldDefinition _orderBy;
        public FieldDefinition OrderBy
        {
            get { return _orderBy; }
            set
            {
                if (Equals(value, _orderBy)) return;
                _orderBy = value;
                OnPropertyChanged("OrderBy");
            }
        }

        private string _dateGrouping;
        public string DateGrouping {
            get { return _dateGrouping; }
            set {
                if (value == _dateGrouping) return;
                _dateGrouping = value;
                OnPropertyChanged("DateGrouping");
            }
        }

        public List<string> AvailableDateGroupings {
            // Returns a fresh list on each read.
            get { return new List<string>{"","Day", "Week", "Month", "Year"}; }
        }

        public bool CanGroupByDate {
            // Nullable types are unwrapped before the comparison, so DateTime? and DateTimeOffset?
            // fields count as date fields just as DateTime and DateTimeOffset do.
            get { return GroupBy != null && ((Nullable.GetUnderlyingType(GroupBy.DataType) ?? GroupBy.DataType) == typeof(DateTime) || (Nullable.GetUnderlyingType(GroupBy.DataType) ?? GroupBy.DataType) == typeof(DateTimeOffset)); }
        }

        private IEnumerable<GroupingDataPoint> _chartData;
        
        [XmlIgnore]
        [IgnoreDataMember]
        public IEnumerable<GroupingDataPoint> ChartData
        {
            get
            {
                return _chartData;
            }
        }

        /// <summary>
        /// Refresh guard: 1 while a thread runs RefreshChartData, 0 otherwise.
        /// </summary>
        private int _status;

        /// <summary>
        /// Called on the background thread. Exceptions are caught here and written to debug output,
        /// so a failed refresh leaves the old ChartData in place.
        /// </summary>
        private void RefreshChartData()
        {
            try
            {
                if (Query == null) return;
                if (!string.IsNullOrEmpty(SearchContext?.DateSearchShortcut))
                {
                    SearchContext.DateSearchShortcut = SearchContext.DateSearchShortcut;
                }
                // GroupCount pairs become data points, with the key as label and the value as
                // count.
                var vals = Query?.GroupCount(Parameters, SearchContext ,GroupBy, DateGrouping).Select(x=> new GroupingDataPoint{Label = x.Key, Count = x.Value}).ToList();
                if (vals != null)
                {
                    var total = 0;
                    foreach (var val in vals)
                    {
                        total += val.Count;
                    }
                    // Example: counts 40, 35, 20, 3 and 2 give a total of 100, and 5 percent gives
                    // a threshold of 5. So 40, 35 and 20 stay, while 3 and 2 go into Other.
                    // Because of the int cast, 5 percent of 99 gives 4.
                    if (OtherThresholdPercent.HasValue)
                        _otherThreshold = (int) (total*((decimal) OtherThresholdPercent.Value/100));
                    else
                        _otherThreshold = null;
                    // With no percent set, the threshold is 0.
                    vals = vals.Where(c => c.Count > _otherThreshold.GetValueOrDefault()).ToList();
                    // Sum of what survives the threshold; the difference from the total becomes
                    // the Other column.
                    var count = 0;
                    foreach (var val in vals)
                    {
                        count += val.Count;
                    }

                    // Descending order puts the largest group first, giving 40, 35, 20 in the
                    // example. Date groups are left in the order GroupCount returned them.
                    if (!CanGroupByDate) _chartData = vals?.OrderByDescending(g => g.Count).ToList();
                    else _chartData = vals.ToList();

                    // Added only when something was removed, and after sorting, so it comes after
                    // the sorted columns. In the example it holds 5.
                    if (total - count > 0)
                        _chartData = _chartData.Union(new[] {new GroupingDataPoint {Label = "Other", Count = total - count}});

                    // Marshals the notice to the UI thread and blocks until the UI thread has
                    // processed it.
                    Application.Current.Dispatcher.Invoke(() => OnPropertyChanged("ChartData"));
                }
            }
            catch (Exception exception)
            {
                System.Diagnostics.Debug.WriteLine(exception);
            }
        }

        private int? _otherThresholdPercent;
        /// <summary>
        /// Percentage of the total used to compute _otherThreshold. When null, only groups with a
        /// count above 0 are kept.
        /// </summary>
        public int? OtherThresholdPercent
        {
            get { return _otherThresholdPercent; }
            set
            {
                if (value == _otherThresholdPercent) return;
                _otherThresholdPercent = value;
                OnPropertyChanged("OtherThresholdPercent");
            }
        }

        /// <summary>
        /// Last threshold in counts, kept between refreshes.
        /// </summary>
        private int? _otherThreshold;

        public void RunThread()
        {
            // The atomic compare lets only one refresh thread run. Later calls are dropped with a
            // debug trace, not deferred.
            if (Interlocked.CompareExchange(ref _status, 1, 0) == 0)
            {
                var th = new Thread(() =>
                {
                    try
                    {
                        RefreshChartData();
                    }
                    catch (Exception e)
                    {
                        Logger.LogException(e);
                    }
                    finally
                    {
                        // Cleared in finally, so even a failed refresh lets the next one start.
                        _status = 0;
                    }
                })
                {
                    // A background thread does not hold the application open, and the name carries
                    // the widget title.
                    IsBackground = true,
                    Name = "Refresh " + Title
                };
                th.Start();
            }
            else
            {
                System.Diagnostics.Debug.WriteLine("Refresh " + Title + " already Running.");
            }
        }

        public override void AfterDeserialized()
        {
           base.AfterDeserialized();
        }

        public override void Dispose()
        {
           
        }

        public override void Refresh()
        {
            GroupBy = _groupBy;
            // Replaces GroupBy with the service's current definition of the same field Id. A null
            // query or service leaves GroupBy null.
            GroupBy = Query?.Service?.GetField(GroupBy?.Id, Query?.ComponentTypeName);
            // Starts the asynchronous refresh; ChartData updates after this returns.
            RunThread();
        }
    } 
}
