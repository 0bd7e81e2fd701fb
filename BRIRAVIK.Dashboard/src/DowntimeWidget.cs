/*
 * Computes and shows machine downtime for a dashboard, either as uptime/downtime totals or as
 * charts of downtime grouped by reason. Refresh starts a background thread, guarded by an
 * interlocked flag, that runs RefreshChartData. That method first asks the downtime service for
 * total downtime in the search range, then GetUptime derives uptime from it, and finally ChartData
 * is filled in the shape required by SelectedTemplate. The shared state between these steps is
 * SearchContext, DowntimeTotal, UpTimeTotal and ShiftsList, so the order downtime, then uptime,
 * then chart data must be kept.
 */
#region

using System;
using System.Collections.Generic;
using System.Data.Entity.Core;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows;
using System.Xml.Serialization;
using ALRATRA;
using ALRATRA.Logging;
using BRIRAVIK.Dashboard.View.Widgets;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;

#endregion

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    ///     Class for dashboard widget
    /// </summary>
    public class DowntimeWidget : Widget
    {
        #region  Fields
        /// <summary>
        /// Each entry names a display mode, and RefreshChartData switches on these exact strings.
        /// Renaming an entry here without changing the switch makes that mode fall through to the
        /// logged error.
        /// </summary>
        private List<string> _widgetView;
        private string _backgroundColor = "DarkGray";
        private TimeSpan? _downtime;
        private TimeSpan? _uptime;
        private List<DowntimeReason> _downtimeReasons;
        private List<ShiftSchedulingViewModel> _shiftList;
        private string _selectedTemplate;
        /// <summary>
        /// Starts at 0 rather than null, so setting MachineNumber to 0 first returns early and
        /// MachineName is not looked up.
        /// </summary>
        private short? _machineNumber = 0;
        private string _machineName;
        private DataTemplate _widgetConfigurationTemplate;
        private DataTemplate _widgetDisplayTemplate;
        private IEnumerable<TimeGroupingDataPoint> _chartData;
        /// <summary>
        /// Holds 0 while no refresh runs and 1 while a refresh thread is active; RunThread sets it
        /// and the thread clears it.
        /// </summary>
        private int _status;
        private int _labelFontSize = 18;

        #endregion

        #region Properties

        public DateSearchContext SearchContext { get; set; } = new DateSearchContext(new List<FieldDefinition>(), null,
            "All");

        /// <summary>
        /// Should hold one of the WidgetView strings; it decides which data RefreshChartData
        /// computes.
        /// </summary>
        public string SelectedTemplate
        {
            get => _selectedTemplate;
            set
            {
                if (Equals(value, _selectedTemplate)) return;
                _selectedTemplate = value;
                OnPropertyChanged(nameof(SelectedTemplate));
            }
        }

        public int LabelFontSize
        {
            get => _labelFontSize;
            set
            {
                if (Equals(value, _labelFontSize)) return;
                _labelFontSize = value;
                OnPropertyChanged(nameof(LabelFontSize));
            }
        }

        public List<string> WidgetView
        {
            get => _widgetView;
            set
            {
                if (Equals(value, _widgetView)) return;
                _widgetView = value;
                OnPropertyChanged(nameof(WidgetView));
            }
        }

        public List<DowntimeReason> DowntimeReasonList
        {
            get => _downtimeReasons;
            set
            {
                if (Equals(value, _downtimeReasons)) return;
                _downtimeReasons = value;
                OnPropertyChanged(nameof(DowntimeReasonList));
            }
        }

        public List<ShiftSchedulingViewModel> ShiftsList
        {
            get => _shiftList;
            set
            {
                if (Equals(value, _shiftList)) return;
                _shiftList = value;
                OnPropertyChanged(nameof(ShiftsList));
            }
        }


        /// <summary>
        /// The template is created once on first read, and the empty setter discards any assigned
        /// value, so the display always uses DowntimeWidgetView.
        /// </summary>
        [XmlIgnore]
        [IgnoreDataMember]
        public override DataTemplate WidgetDisplayTemplate
        {
            get
            {
                return _widgetDisplayTemplate ?? (_widgetDisplayTemplate = new DataTemplate {
                    VisualTree = new FrameworkElementFactory(typeof(DowntimeWidgetView))
                });
            }
            set { }
        }

        [XmlIgnore]
        [IgnoreDataMember]
        public override DataTemplate WidgetConfigurationTemplate
        {
            get
            {
                // Built lazily on first read unless a template was assigned through the setter
                // first.
                return _widgetConfigurationTemplate ?? (_widgetConfigurationTemplate = new DataTemplate {
                    VisualTree = new FrameworkElementFactory(typeof(DowntimeWidgetConfigurationView))
                });
            }
            set { _widgetConfigurationTemplate = value; }
        }

        /// <summary>
        ///     BackGround Color of Widget
        /// </summary>
        public string BackgroundColor
        {
            get { return _backgroundColor; }
            set
            {
                if (value == _backgroundColor) return;
                _backgroundColor = value;
                OnPropertyChanged("BackgroundColor");
            }
        }


        public TimeSpan? DowntimeTotal
        {
            get => _downtime;
            set
            {
                if (Equals(value, _downtime)) return;
                _downtime = value;
                OnPropertyChanged("DowntimeTotal");
            }
        }

        public TimeSpan? UpTimeTotal
        {
            get => _uptime;
            set
            {
                if (Equals(value, _uptime)) return;
                _uptime = value;
                OnPropertyChanged("UpTimeTotal");
            }
        }

        /// <summary>
        /// Each change queries the shop service for the machine list; if no machine has this
        /// number, MachineName becomes null.
        /// </summary>
        public short? MachineNumber
        {
            get { return _machineNumber; }
            set
            {
                if (_machineNumber == value) return;
                _machineNumber = value;
                OnPropertyChanged("MachineNumber");
                MachineName = ServiceLocator.Instance.GetService<IShopService>().GetMachines(MachineSettings.AARShopCode)
                    .FirstOrDefault(m => m.MachineNumber == _machineNumber)?.MachineName;
            }
        }

        public string MachineName
        {
            get => _machineName;
            set
            {
                if (Equals(value, _machineName)) return;
                _machineName = value;
                OnPropertyChanged("MachineName");
            }
        }

        #endregion

        #region  Constructor

        /// <summary>
        /// Leaves every field at its initializer, so Title and ShiftsList stay unset unless
        /// AfterDeserialized runs.
        /// </summary>
        private DowntimeWidget()
        {
        }

        public DowntimeWidget(Dashboard dashboard) : base(dashboard)
        {
            // Default footprint is two by two, with the first view in WidgetView selected.
            Size = new WidgetSize(2, 2);
            if (string.IsNullOrEmpty(Title)) Title = "Downtime";
            WidgetView = new List<string> {
                "Uptime/Downtime Label",
                "Uptime/Downtime Pie Chart",
                "Reason Bar chart",
                "Reason Column chart",
                "Reason Pie chart"
            };

            // Unlike the shift query, this call is not wrapped in a try block, so a failure here
            // propagates out of the constructor. It uses MachineSettings.MachineNumber, not this
            // widget's MachineNumber.
            DowntimeReasonList = ServiceLocator.Instance.GetService<IDowntimeService>()
                .GetDowntimeReasons(MachineSettings.AARShopCode, MachineSettings.MachineNumber).ToList();
            SelectedTemplate = WidgetView.FirstOrDefault();
            // A failed shift query is only logged and leaves ShiftsList null; GetUptime then falls
            // back to elapsed time.
            try {
                ShiftsList = ServiceLocator.Instance.GetService<IShiftSchedulingService>().GetShifts(MachineSettings.AARShopCode)
                    .ToList();
            } catch (EntityCommandExecutionException sqLex) {
                ALRATRA.Logging.Logger.LogException(sqLex);
            }
        }

        #endregion

        [XmlIgnore]
        [IgnoreDataMember]
        public IEnumerable<TimeGroupingDataPoint> ChartData
        {
            get { return _chartData; }
            // Raises the change notification on every assignment, even of the same value; only the
            // chart-building methods write it.
            private set
            {
                _chartData = value;
                OnPropertyChanged("ChartData");
            }
        }

        /// <summary>
        /// Queries downtime rows for this widget's machine and shop, optionally bounded by the
        /// search offsets, and sums the stop-minus-start time per reason. Any exception is logged
        /// and leaves ChartData at its previous value.
        /// </summary>
        private void GetChartData()
        {
            try {
                using (var context = BRIRAVIK.Data.Database.getEntities()) {
                    var res = context.Downtimes.Where(dt => dt.MachineNumber == MachineNumber
                                                && dt.AARShopCode == MachineSettings.AARShopCode);

                    if (SearchContext.SearchStartDateOffset.HasValue) {
                        res = res.Where(dt => dt.DownTimeStart >= SearchContext.SearchStartDateOffset.Value);
                    }

                    if (SearchContext.SearchEndDateOffset.HasValue) {
                        res = res.Where(dt => dt.DownTimeStop <= SearchContext.SearchEndDateOffset);
                    }

                    var list = res.Select(dt => new {
                        dt.MachineNumber,
                        dt.DowntimeReason.Reason,
                        dt.DownTimeStart,
                        dt.DownTimeStop
                    });
                    // An empty result sets ChartData to null rather than an empty list.
                    if (!list.Any()) {
                        ChartData = null;
                        return;
                    }

                    // ToList ends the database query after grouping; counting and summing happen
                    // in memory. Example: two stops for one reason lasting 30 and 45 minutes give
                    // Count 2 and Time 1:15:00.
                    var grouped = list.GroupBy(dt => dt.Reason).ToList()
                        .Select(g => new TimeGroupingDataPoint {
                            Label = g.Key,
                            Count = g.Count(),
                            Time = new TimeSpan(g.Aggregate(0L, (x, y) =>
                                x + (y.DownTimeStop.GetValueOrDefault().Ticks - y.DownTimeStart.Ticks)))
                        });


                    ChartData = grouped.ToList();
                }
            } catch (Exception sqLex) {
                ALRATRA.Logging.Logger.LogException(sqLex);
            }
        }

        /// <summary>
        /// Turns the two totals into chart points, with null totals becoming zero. Each key appears
        /// once, so every group has Count 1, and the aggregate just returns that key's single
        /// value.
        /// </summary>
        private void DowntimeLabelToChartData()
        {
            try {
                var res = new Dictionary<string, TimeSpan> {
                    {"Downtime", DowntimeTotal.GetValueOrDefault()},
                    {"Uptime", UpTimeTotal.GetValueOrDefault()}
                };
                var grouped = res.GroupBy(pc => pc.Key).ToList()
                    .Select(g => new TimeGroupingDataPoint {
                        Label = g.Key,
                        Count = g.Count(),
                        Time = g.Aggregate(TimeSpan.Zero, (x, y) => y.Value)
                    });


                ChartData = grouped.ToList();
            } catch (Exception sqLex) {
                ALRATRA.Logging.Logger.LogException(sqLex);
            }
        }

        /// <summary>
        /// Creates a default search context that runs from the first component created up to today
        /// when none exists, then fixes the end of the range before computing totals.
        /// </summary>
        private void RefreshChartData()
        {
            if (SearchContext == null) {
                SearchContext = new DateSearchContext(new List<FieldDefinition>(), null, "All");
                SearchContext.SearchStartDate = ServiceLocator.Instance.GetService<IComponentService>()
                    .GetFirstComponentCreated();
                SearchContext.SearchEndDate = DateTime.Today;
            }

            var endDate = DateTime.Now;
            // A search end earlier than now moves the end back; a null end offset leaves now in
            // place because the comparison is false.
            if (endDate > SearchContext.SearchEndDateOffset) endDate = SearchContext.SearchEndDateOffset.GetValueOrDefault();
            // This runs after endDate is already fixed, so the downtime query below does not see
            // the new end date.
            if (SearchContext.SearchEndDate == null) SearchContext.SearchEndDate = DateTime.Now.AddDays(1);


            // A missing start offset becomes DateTime.MinValue here, so the range reaches back
            // without limit.
            DowntimeTotal = ServiceLocator.Instance.GetService<IDowntimeService>()
                .GetDowntimeOnRange(SearchContext.SearchStartDateOffset.GetValueOrDefault(),
                    endDate,
                    MachineSettings.AARShopCode,
                    MachineNumber
                );
            // Must follow the downtime query, because uptime is computed by subtracting
            // DowntimeTotal.
            GetUptime();

            switch (SelectedTemplate) {
                case "Reason Bar chart":
                    GetChartData();
                    break;
                // The label view needs only the totals set above, so ChartData is left unchanged.
                case "Uptime/Downtime Label":
                    break;
                case "Uptime/Downtime Pie Chart":
                    DowntimeLabelToChartData();
                    break;
                case "Reason Column chart":
                    GetChartData();
                    break;
                case "Reason Pie chart":
                    GetChartData();
                    break;
                // An unknown template only logs; ChartData keeps whatever it held before.
                default:
                    Logger.LogError("Template selected it is not support: ", SelectedTemplate);
                    break;
            }
        }

        public void RunThread()
        {
            // The swap from 0 to 1 succeeds only when no refresh is active, so overlapping calls
            // are dropped with a debug message instead of queued.
            if (Interlocked.CompareExchange(ref _status, 1, 0) == 0) {
                var rt = new Thread(() => {
                    try {
                        RefreshChartData();
                    } catch (Exception ex) {
                        ALRATRA.Logging.Logger.LogException(ex);
                    } finally {
                        // Resetting in finally re-enables refreshes even when RefreshChartData
                        // throws.
                        _status = 0;
                    }
                });

                // A background thread does not keep the process alive. Property change
                // notifications are raised from this thread, not the UI thread.
                rt.IsBackground = true;
                rt.Name = "Refresh " + Title;
                rt.Start();
            } else {
                Debug.WriteLine("Refresh " + Title + " already Running.");
            }
        }

        public override void AfterDeserialized()
        {
            // Restores only Title and ShiftsList; WidgetView and DowntimeReasonList are not
            // reloaded here.
            if (string.IsNullOrEmpty(Title)) Title = "Downtime";
            try {
                ShiftsList = ServiceLocator.Instance.GetService<IShiftSchedulingService>().GetShifts(MachineSettings.AARShopCode)
                    .ToList();
            } catch (EntityCommandExecutionException sqLex) {
                ALRATRA.Logging.Logger.LogException(sqLex);
            }
        }

#pragma warning disable 628
        public override void Dispose()
#pragma warning restore 628
        {

        }

        public override void Refresh()
        {
            // Returns at once; new values arrive later through property change notifications.
            RunThread();
        }

        /// <summary>
        /// Computes uptime for the search range. When shifts exist, the daily shift hours are
        /// multiplied by the number of whole days in the range. Otherwise, the elapsed time is
        /// used. DowntimeTotal is subtracted in both cases, so a null DowntimeTotal yields a null
        /// uptime. Exceptions are logged and leave UpTimeTotal unchanged.
        /// </summary>
        private void GetUptime()
        {
            try {
                if (SearchContext.SearchStartDate == null) {
                    SearchContext.SearchStartDate = ServiceLocator.Instance.GetService<IComponentService>()
                        .GetFirstComponentCreated();
                }

                // Uptime is measured up to now, clipped to the search end, as the downtime is.
                var endDate = DateTime.Now;
                if (endDate > SearchContext.SearchEndDateOffset) endDate = SearchContext.SearchEndDateOffset.GetValueOrDefault();
                if (ShiftsList?.Any() ?? false) {
                    var totalShiftHours = new TimeSpan();
                    foreach (var shift in ShiftsList) {
                        // A shift whose EndTime is earlier than its StartTime runs past midnight.
                        totalShiftHours += shift.EndTime - shift.StartTime + (shift.EndTime < shift.StartTime ? TimeSpan.FromDays(1) : TimeSpan.Zero);
                    }

                    // Days truncates, so a 3.5-day range counts 3 days: 16h × 3 = 48h, and 5h of
                    // downtime leaves 43h of uptime. A range under one day, or a null start
                    // offset, counts zero days.
                    totalShiftHours = TimeSpan.FromTicks(totalShiftHours.Ticks *
                                                         (endDate - SearchContext.SearchStartDateOffset)
                        .GetValueOrDefault().Days);

                    UpTimeTotal = totalShiftHours - DowntimeTotal;
                    return;
                }

                // A null start offset makes this difference null, and so UpTimeTotal becomes null.
                var uptime = endDate - SearchContext.SearchStartDateOffset;
                UpTimeTotal = uptime - DowntimeTotal;
            } catch (Exception sqlEx) {
                ALRATRA.Logging.Logger.LogException(sqlEx);
            }
        }
    }
}
