/*
 * Shows how many items a stored query returns. Refresh calls RunThread, which runs the count on a
 * background thread guarded by _status so refreshes never overlap. It stores the result in _count
 * and raises Count and CountString on the UI dispatcher. The dashboard constructor also fills the
 * shift choices of the search context, putting a "Custom Range" entry first.
 */
namespace BRIRAVIK.Dashboard
{
	using System;
	using System.Diagnostics;
	using System.Linq;
	using System.Runtime.Serialization;
	using System.Threading;
	using System.Windows;
	using System.Xml.Serialization;

	using ALRATRA.Logging;

	using BRIRAVIK.Services;
	using BRIRAVIK.Services.ViewModels;

	public class QueryCountWidget : QueryWidget
	{
		[XmlIgnore]
		public override System.Windows.DataTemplate WidgetDisplayTemplate
		{
			get
			{
				return this._widgetDataTemplate ?? (this._widgetDataTemplate = new DataTemplate()
				{
					VisualTree = new FrameworkElementFactory(typeof(QueryCountWidgetView))
				});
			}
			set
			{
				this._widgetDataTemplate = value;
			}
		}

		[XmlIgnore]
		public override System.Windows.DataTemplate WidgetConfigurationTemplate
		{
			get
			{
				return this._widgetConfigurationTemplate ?? (this._widgetConfigurationTemplate = new System.Windows.DataTemplate
				{
					VisualTree = new System.Windows.FrameworkElementFactory(typeof(QueryCountWidgetConfigurationView))
				});
			}
			set
			{
				this._widgetConfigurationTemplate = value;
			}
		}

		private int? _count;
		private System.Windows.DataTemplate _widgetDataTemplate;
		private System.Windows.DataTemplate _widgetConfigurationTemplate;

		private QueryCountWidget()
		{

		}

		public QueryCountWidget(BRIRAVIK.Dashboard.Dashboard dashboard) : base(dashboard)
		{
			this.Size = new WidgetSize(1, 1);
			// The base constructor assigns a search context, so this normally runs. It loads the
			// shifts for the configured shop code and inserts a zero-length "Custom Range" shift
			// at index 0.
			if (this.SearchContext != null)
			{
				this.SearchContext.AvailableShifts = ServiceLocator.Instance.GetService<IShiftSchedulingService>().GetShifts(ALRATRA.MachineSettings.AARShopCode);
				this.SearchContext.AvailableShifts.Insert(0, new ShiftSchedulingViewModel() { Description = "Custom Range", Shift = 0, StartTime = new TimeSpan(0, 0, 0), EndTime = new TimeSpan(0, 0, 0) });
			}
		}

		[IgnoreDataMember]
		[XmlIgnore]
		public int? Count => this._count;


		[IgnoreDataMember]
		[XmlIgnore]
		public string CountString
		{
			get
			{
				if (!this._count.HasValue) return string.Empty;
				// "N0" prints the count with group separators and no decimals, for example 12345
				// becomes "12,345". With no count, the result is empty.
				return this._count.Value.ToString("N0");
			}
		}

		private int _status;

		public void RunThread()
		{
			// The same atomic guard as in the chart widget lets only one count run at a time.
			if (Interlocked.CompareExchange(ref this._status, 1, 0) == 0)
			{
				var thread = new System.Threading.Thread(() =>
				{
					try
					{
						this.RefreshChartData();
					}
					catch (Exception ex)
					{
						Logger.LogException(ex);
					}
					finally
					{
						this._status = 0;
					}

				});
				thread.IsBackground = true;
				thread.Name = "Refresh " + this.Title;
				thread.Start();
			}
			else
			{
				System.Diagnostics.Debug.WriteLine($"Refresh {this.Title} already Running.");

			}


		}

		private void RefreshChartData()
		{

			try
			{
				if (this.Query == null) return;
				if (!string.IsNullOrEmpty(this.SearchContext?.DateSearchShortcut))
				{
					this.SearchContext.DateSearchShortcut = this.SearchContext.DateSearchShortcut; ;

				}

				// Set on the worker thread before the notifications below, so the UI reads the new
				// value.
				this._count = this.Query?.Count(this.Parameters, this.SearchContext);

				// The notifications run on the UI thread, and Invoke waits until both have been
				// raised.
				System.Windows.Application.Current.Dispatcher.Invoke(() =>
				{
					this.OnPropertyChanged("Count");
					this.OnPropertyChanged("CountString");

				});
			}
			catch (Exception ex)
			{
				Debug.WriteLine(ex);
			}
		}

		public override void Dispose()
		{
		}

		public override void Refresh()
		{
			this.RunThread();
		}
	}
}
