/*
 * Builds a bar chart of record counts per group for a dashboard widget. Refresh re-resolves the
 * GroupBy field from the query's service and calls RunThread, which lets at most one background
 * thread at a time run RefreshChartData. That method asks the query for counts per group and drops
 * the groups at or below a threshold. It totals those dropped counts into a trailing "Other" bar
 * and stores the result in ChartData. It then raises ChartData's change notice on the UI
 * dispatcher. The display and configuration templates are built lazily on first read, and neither
 * they nor ChartData are written by XML serialization.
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
    public class BarChartWidget : QueryWidget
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
                // Built on first read and cached. A template set from outside replaces the cached
                // one, and setting null makes the next read build a fresh one.
                return _widgetDataTemplate ?? (_widgetDataTemplate = new DataTemplate
                {
                    VisualTree = new FrameworkElementFactory(typeof(BarChartWidgetView))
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
                // Same lazy pattern as the display template; the column chart widget uses the same
                // configuration view type.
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
        private BarChartWidget() {}

        public BarChartWidget(Dashboard dashboard)
            : base(dashboard)
        {
            // Starting size for a new bar chart; the column chart starts at 1 by 1 instead.
            Size = new WidgetSize(2,1);
        }

        public double LegendFontSize
        {
            get
            {
                return _legendFontSize;
            }
            set
            {
                // The equality guard in this and each later setter raises PropertyChanged only
                // when the value really changes.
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

        private int? _otherThresholdPercent;
        /// <summary>
        /// Percentage of the summed counts at or below which a group is folded into "Other";
        /// RefreshChartData turns it into _otherThreshold.
        /// </summary>
        public int? OtherThresholdPercent {
            get { return _otherThresholdPercent; }
            set {
                if (value == _otherThresholdPercent) return;
                _otherThresholdPercent = value;
                OnPropertyChanged("OtherThresholdPercent");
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
                // CanGroupByDate is derived from GroupBy, so its notice is raised here as well for
                // bindings to re-read it.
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
            // A new list is built on every read.
            get { return new List<string>{"","Day", "Week", "Month", "Year"}; }
        }

        public bool CanGroupByDate {
            // True when the GroupBy field's type, after unwrapping Nullable, is DateTime or
            // DateTimeOffset; a DateTime? field qualifies, a string field does not.
            get { return GroupBy != null && ((Nullable.GetUnderlyingType(GroupBy.DataType) ?? GroupBy.DataType) == typeof(DateTime) || (Nullable.GetUnderlyingType(GroupBy.DataType) ?? GroupBy.DataType) == typeof(DateTimeOffset)); }
        }

        private IEnumerable<GroupingDataPoint> _chartData;
        /// <summary>
        /// Threshold in counts from the latest refresh, derived from OtherThresholdPercent and the
        /// total.
        /// </summary>
        private int? _otherThreshold;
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
        /// 0 when idle and 1 while a refresh thread runs; RunThread changes it atomically.
        /// </summary>
        private int _status;

        /// <summary>
        /// Runs on the thread started by RunThread. Any exception goes to debug output only, and
        /// ChartData keeps its previous value.
        /// </summary>
        private void RefreshChartData()
        {
            try
            {
                // Without a query ChartData keeps its previous value and no notice is raised.
                if (Query == null) return;
                if (!string.IsNullOrEmpty(SearchContext?.DateSearchShortcut))
                {
                    SearchContext.DateSearchShortcut = SearchContext.DateSearchShortcut;
                }
                // Each key and value from GroupCount becomes one data point, with the key as label
                // and the value as count.
                var vals = Query?.GroupCount(Parameters, SearchContext,GroupBy,DateGrouping).Select(x=> new GroupingDataPoint{Label = x.Key, Count = x.Value}).ToList();
                if (vals != null)
                {
                    var total = 0;
                    foreach (var val in vals)
                    {
                        total += val.Count;
                    }
                    // Example: counts 50, 30, 15 and 5 give a total of 100, and 10 percent gives a
                    // threshold of 10. So 50, 30 and 15 stay and 5 is dropped. The cast truncates,
                    // so a total of 99 at 10 percent gives 9, not 9.9.
                    if(OtherThresholdPercent.HasValue)
                        _otherThreshold = (int)(total * ((decimal)OtherThresholdPercent.Value / 100));
                    else
                        _otherThreshold = null;
                    // When no percent is set, the threshold is 0, which drops only empty or
                    // negative groups.
                    vals = vals.Where(c => c.Count > _otherThreshold.GetValueOrDefault()).ToList();
                    // Sum of the kept groups; the total minus this sum is the size of the Other
                    // bar.
                    var count = 0;
                    foreach (var val in vals)
                    {
                        count += val.Count;
                    }

                    // Non-date groups are sorted by ascending count, giving 15, 30, 50 in the
                    // example. Date groups keep the order GroupCount returned.
                    if (!CanGroupByDate) _chartData = vals?.OrderBy(g => g.Count).ToList();
                    else _chartData = vals.ToList();

                    // Other is added after sorting, so it follows the sorted groups whatever its
                    // size. In the example it holds 5.
                    if (total - count > 0) _chartData = _chartData.Union(new[] {new GroupingDataPoint {Label = "Other", Count = total - count}});
                    
                    // This runs off the UI thread, so the notice goes through the application
                    // dispatcher. Invoke waits until the UI thread has handled it.
                    Application.Current.Dispatcher.Invoke(() => OnPropertyChanged("ChartData"));
                }
            }
            catch (Exception exception)
            {
                System.Diagnostics.Debug.WriteLine(exception);
            }
        }

        public void RunThread()
        {
            // Only the caller that moves _status from 0 to 1 starts a thread. A call made while a
            // refresh runs is not queued; it is only traced to debug output.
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
                        // Reset in finally, so a failed refresh does not block later ones.
                        _status = 0;
                    }
                })
                {
                    // A background thread does not keep the process alive at shutdown, and the
                    // title in its name tells refresh threads apart.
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
            // Looks the field up again by Id and component type name, so GroupBy follows the
            // service's current definition. If the query or its service is null, GroupBy becomes
            // null and CanGroupByDate turns false.
            GroupBy = Query?.Service?.GetField(GroupBy?.Id, Query?.ComponentTypeName);
            // Returns at once; ChartData changes later, when the background thread finishes.
            RunThread();
        }
    } 
}
