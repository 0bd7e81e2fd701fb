/*
 * A dashboard widget that totals production counts across configured station groups, filtered by a
 * date search context, and shows the result as a number or as a pie, bar or column chart. Refresh
 * starts a background thread, guarded by an interlocked flag so only one refresh runs at a time.
 * That thread makes every station recount, sums the group and overall totals, shapes chart points
 * for the chosen display type, and raises the ChartData change on the UI dispatcher. The display
 * type also picks the view template, and the stations dialog replaces the group list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Serialization;
using ALRATRA.Logging;
using BRIRAVIK.Data;
using BRIRAVIK.Common;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Search;

namespace BRIRAVIK.Dashboard
{
	public class ProductionTotalsWidget : Widget
	{
		public ProductionTotalsWidget()
		{
		}

		public ProductionTotalsWidget(Dashboard dashboard)
			: base(dashboard)
		{
            SearchContext = new DateSearchContext(new List<FieldDefinition>(), null, "All");
		}

		[XmlIgnore]
		[IgnoreDataMember]
		public List<String> DisplayTypes { get; } = new List<string>() { "Count", "Pie Chart", "Bar Chart", "Column Chart" };

		#region Fields

		private DataTemplate _widgetConfigurationTemplate;
		private int? _count;
		private string _displayType;
        private IEnumerable<GroupingDataPoint> _chartData;
		private DelegateCommand _queryClickedCommand;
		private DelegateCommand _configureStationsCommand;
		/// <summary>
		/// 0 means idle and 1 means a refresh thread is running; RunThread sets it with Interlocked
		/// and the thread's finally block clears it.
		/// </summary>
		private int _status;
        private readonly TimeSpan _offsetHours = DateTimeOffset.Now.Offset;
	    private string _backgroundColor = "DarkGray";
	    private string _title = "Production Totals";
	    private List<ProductionTotalsGroup> _groups = new List<ProductionTotalsGroup>();
	    private double _labelFontSize = 16;
	    private double _labelXRotation = 60;

	    #endregion //Fields

		#region Properties

	    public double LabelFontSize
	    {
	        get { return _labelFontSize; }
	        set
	        {
	            if (Equals(value, _labelFontSize)) return;
	            _labelFontSize = value;
	            OnPropertyChanged("LabelFontSize");
	        }
	    }

	    public double LabelXRotation
	    {
	        get { return _labelXRotation; }
	        set
	        {
	            if (Equals(value, _labelXRotation)) return;
	            _labelXRotation = value;
	            OnPropertyChanged("LabelXRotation");
	        }
	    }

	    public DateSearchContext SearchContext
	    {
	        get { return _searchContext; }
	        set
	        {
	            if (ReferenceEquals(value, _searchContext)) return;
	            _searchContext = value;
	            OnPropertyChanged("SearchContext");
	        }
	    }

	    public override string Title
		{
		    get { return _title; }
		    set
			{
				if (value == _title) return;
			    _title = value;
				OnPropertyChanged("Title");
			}
		}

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

	    public string DisplayType
		{
		    get { return _displayType; }
		    set
			{
				if (value == _displayType) return;
			    _displayType = value;
				OnPropertyChanged("DisplayType");
				// WidgetDisplayTemplate is computed from DisplayType, so it is notified too, which
				// lets the view swap to the matching template.
				OnPropertyChanged("WidgetDisplayTemplate");
			}
		}

		[XmlIgnore]
		[IgnoreDataMember]
		public int? Count
		{
		    get { return _count; }
		    set
			{
				if (value == _count) return;
			    _count = value;
				OnPropertyChanged("Count");
				// CountString is derived from _count, so it is notified along with it.
				OnPropertyChanged("CountString");
			}
		}
		
		[XmlIgnore]
		[IgnoreDataMember]
		public String CountString
		{
			get
			{
				if (!_count.HasValue) return String.Empty;
			    // "N0" gives group separators and no decimals, e.g. 12345 becomes "12,345" under a
			    // culture that uses commas.
			    return _count.Value.ToString("N0");
			}
		}

		[XmlIgnore]
		[IgnoreDataMember]
		public IEnumerable<GroupingDataPoint> ChartData
        {
			get
			{
                return _chartData;
			}
		}

	    public List<ProductionTotalsGroup> Groups
	    {
	        get { return _groups; }
	        set
	        {
	            // List equality here is by reference, so any new list instance replaces the old
	            // one and notifies, even if its contents are the same.
	            if (Equals(value, _groups)) return;
	            _groups = value;
	            OnPropertyChanged("Groups");
	        }
	    }

	    #endregion //Properties

		#region Methods

		private void RefreshQuery()
		{
			try
			{
                // Stations are recounted first so the totals below read fresh counts.
                foreach (var station in Groups.SelectMany(g => g.Stations))
                {
                    station.RefreshCount(SearchContext);
                }
                
                var dataPoints = new List<GroupingDataPoint>();
                foreach (var group in Groups)
                {
                    int count = 0;
                    foreach (var station in group.Stations)
                    {
                        // A station with no count adds 0, e.g. counts 5, null and 3 give a group
                        // total of 8.
                        count += station.Count ?? 0;
                    }

                    // Add in the chart values
                    dataPoints.Add(new GroupingDataPoint
                    {
                        Label = group.Label,
                        Count = count,
                    });
                }

                // Sum over nullable ints skips nulls and gives 0 when there are no stations, so
                // Count is never null after a successful refresh.
                Count = Groups.SelectMany(g => g.Stations).Select(s => s.Count).Sum();

                if (DisplayType == "Pie Chart")
                {
                    foreach (var dataPoint in dataPoints)
                    {
                        // Pie labels carry their value, e.g. a group "Line A" with 120 becomes
                        // "Line A - 120".
                        dataPoint.Label += string.Format(" - {0}", dataPoint.Count);
                    }
                }

                if (DisplayType == "Bar Chart")
                {
                    // Only the bar chart gets points in reverse group order; the other types keep
                    // the order of Groups.
                    dataPoints.Reverse();
                }
               

                _chartData = dataPoints;
                // The field is set directly and only the notification is marshalled; Invoke blocks
                // this background thread until the UI thread has handled it.
                Application.Current.Dispatcher.Invoke(() => OnPropertyChanged("ChartData"));
			}
			catch (Exception e)
			{
				// Errors are written to debug output and swallowed, so ChartData keeps its
				// previous value.
				Debug.WriteLine(e);
			}
		}

		[XmlIgnore]
		[IgnoreDataMember]
		public DelegateCommand QueryClickedCommand
		{
			get { return _queryClickedCommand ?? (_queryClickedCommand = new DelegateCommand(QueryClickedCommandExecute, QueryClickedCommandCanExecute)); }
		}

		private bool QueryClickedCommandCanExecute(object obj)
		{
			return true;
		}

		private void QueryClickedCommandExecute(object obj)
		{
			// A parameter that is not a Widget reaches the event args as null.
			OnWidgetClicked((new WidgetClickedEventArgs(obj as Widget)));
		}

		[XmlIgnore]
		public DelegateCommand ConfigureStationsCommand
		{
            get { return _configureStationsCommand ?? (_configureStationsCommand = new DelegateCommand(ConfigureStationsCommandExecute)); }
		}

		private void ConfigureStationsCommandExecute(object obj)
        {
            // The dialog works on a copy of the list, so cancelling leaves Groups untouched.
            var viewModel = new ViewModel.Widgets.ProductionTotalsStationsConfigurationViewModel(Groups.ToList());
            var dlg = new ProductionTotalsStationsConfigurationView();

            // A null dialog result counts as cancel; on OK the returned selection goes through the
            // setter, which raises the Groups change.
            if (!ServiceLocator.Instance.GetService<IDialogService>().ShowDialog(viewModel, dlg).GetValueOrDefault()) return;
            Groups = viewModel.SelectedStationGroups;
        }


		[XmlIgnore]
		public override DataTemplate WidgetDisplayTemplate
        {
			get
			{
				Type type = null;
				// A null or unknown DisplayType falls back to the count view; each get builds a
				// new template and the setter ignores assigned values.
				switch (DisplayType)
				{
					case "Count":
						type = typeof(QueryCountWidgetView);
						break;
					case "Pie Chart":
						type = typeof(PieChartWidgetView);
						break;
                    case "Bar Chart":
						type = typeof(BarChartWidgetView);
						break;
                    case "Column Chart":
						type = typeof(ColumnChartWidgetView);
						break;
					default:
						type = typeof(QueryCountWidgetView);
						break;
				}

                return new DataTemplate { VisualTree = new FrameworkElementFactory(type) };
            }
			set { }
		}

		[XmlIgnore]
		public override DataTemplate WidgetConfigurationTemplate
        {
			// Built on first access and cached; the setter can replace it.
			get { return _widgetConfigurationTemplate ?? (_widgetConfigurationTemplate = new DataTemplate {VisualTree = new FrameworkElementFactory(typeof(ProductionTotalsWidgetConfigurationView))}); }
			set { _widgetConfigurationTemplate = value; }
		}

		public void RunThread()
		{
			// The flag moves from 0 to 1 only if it was 0, so a second call made while a refresh
			// is running only writes a debug message.
			if (Interlocked.CompareExchange(ref _status, 1, 0) == 0)
			{
                var t = new System.Threading.Thread(() =>
					{
                        try
						{
							RefreshQuery();
						}
						catch (Exception ex)
						{
							Logger.LogException(ex);
						}
						finally
						{
							// Cleared in finally so that a failed refresh does not block later
							// ones.
							_status = 0;
						}
					});

				// A background thread does not keep the process alive on exit.
				t.IsBackground = true;
				t.Name = "Refresh " + Title;
				t.Start();
			}
			else
			{
				Debug.WriteLine("Refresh " + Title + " already Running.");
			}
		}

        #endregion //Methods

		#region IWidget Members

		public override void AfterDeserialized()
		{ }

		public override void Dispose()
		{ }

		public override void Refresh()
        {
            // Returns as soon as the thread starts, before any counts are updated.
            RunThread();
		}

		#endregion
	    private DateSearchContext _searchContext;
	}
}
