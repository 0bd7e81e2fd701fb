/*
 * Draws a pie chart of query results grouped by one field. Refresh re-resolves GroupBy from the
 * query's service, then calls RunThread, which runs RefreshChartData on a background thread. That
 * method groups and counts through the query and drops slices at or below a percentage threshold.
 * It sums the dropped slices into one "Other" slice and orders the rest, then raises ChartData on
 * the UI dispatcher. The _status flag allows only one refresh at a time per widget.
 */
namespace BRIRAVIK.Dashboard
{
	using System;
	using System.Diagnostics;
	using System.Linq;
	using System.Threading;

	using ALRATRA.Logging;

	public class PieChartWidget : QueryWidget
	{
		[System.Xml.Serialization.XmlIgnore]
		public override System.Windows.DataTemplate WidgetDisplayTemplate
		{
			get
			{
				return this._widgetDataTemplate ?? (this._widgetDataTemplate = new System.Windows.DataTemplate
				{
					VisualTree = new System.Windows.FrameworkElementFactory(typeof(PieChartWidgetView))
				});
			}
			set
			{
				this._widgetDataTemplate = value;
			}
		}

		[System.Xml.Serialization.XmlIgnore]
		public override System.Windows.DataTemplate WidgetConfigurationTemplate
		{
			get
			{
				return this._widgetConfigurationTemplate ?? (this._widgetConfigurationTemplate = new System.Windows.DataTemplate
				{
					VisualTree = new System.Windows.FrameworkElementFactory(typeof(ChartWidgetConfigurationView))
				});
			}
			set
			{
				this._widgetConfigurationTemplate = value;
			}
		}

		private System.Windows.DataTemplate _widgetDataTemplate;
		private System.Windows.DataTemplate _widgetConfigurationTemplate;
		private double _legendFontSize = 16;
		public double LegendFontSize
		{
			get { return this._legendFontSize; }
			set
			{
				if (Equals(value, this._legendFontSize)) return;
				this._legendFontSize = value;
				this.OnPropertyChanged("LegendFontSize");
			}
		}

		private double _labelFontSize = 16;

		public double LabelFontSize
		{
			get { return this._labelFontSize; }
			set
			{
				if (Equals(value, this._labelFontSize)) return;
				this._labelFontSize = value;
				this.OnPropertyChanged("LabelFontSize");
			}
		}

		private BRIRAVIK.Services.Search.FieldDefinition _groupBy;
		private BRIRAVIK.Services.Search.FieldDefinition _orderBy;
		/// <summary>
		/// Written on the refresh thread and read by the view after the ChartData notification.
		/// </summary>
		private System.Collections.Generic.IEnumerable<GroupingDataPoint> _chartData;
		/// <summary>
		/// Absolute count derived from OtherThresholdPercent. If no percent is set, it is 0, so
		/// only slices with Count &gt; 0 are kept.
		/// </summary>
		private int? _otherThreshold;
		private int? _otherThresholdPercent;

		public int? OtherThresholdPercent
		{
			get => this._otherThresholdPercent;
			set
			{
				if (value == this._otherThresholdPercent) return;
				this._otherThresholdPercent = value;
				this.OnPropertyChanged("OtherThresholdPercent");
			}
		}

		public BRIRAVIK.Services.Search.FieldDefinition GroupBy
		{
			get
			{
				return this._groupBy;
			}
			set
			{
				if (Equals(value, this._groupBy)) return;
				this._groupBy = value;
				this.OnPropertyChanged("GroupBy");
				this.OnPropertyChanged("CanGroupByDate");
			}
		}

		public BRIRAVIK.Services.Search.FieldDefinition OrderBy
		{
			get
			{
				return this._orderBy;
			}
			set
			{
				if (Equals(value, this._orderBy)) return;
				this._orderBy = value;
				this.OnPropertyChanged("OrderBy");
			}
		}

		private string _dateGrouping;

		public string DateGrouping
		{
			get => this._dateGrouping;
			set
			{
				if (value == this._dateGrouping) return;
				this._dateGrouping = value;
				this.OnPropertyChanged("DateGrouping");
			}
		}

		/// <summary>
		/// A new list is built on each read.
		/// </summary>
		public System.Collections.Generic.List<string> AvailableDateGroupings { get => new System.Collections.Generic.List<string> { "", "Day", "Week", "Month", "Year" }; }

		/// <summary>
		/// Nullable types are unwrapped first, so a DateTime? or DateTimeOffset? field also allows
		/// date grouping.
		/// </summary>
		public bool CanGroupByDate { get => this.GroupBy != null && ((Nullable.GetUnderlyingType(this.GroupBy.DataType) ?? this.GroupBy.DataType) == typeof(DateTime) || (Nullable.GetUnderlyingType(this.GroupBy.DataType) ?? this.GroupBy.DataType) == typeof(DateTimeOffset)); }

		[System.Xml.Serialization.XmlIgnore]
		[System.Runtime.Serialization.IgnoreDataMember]
		public System.Collections.Generic.IEnumerable<GroupingDataPoint> ChartData
		{
			get
			{
				return this._chartData;
			}
		}
		private PieChartWidget()
		{

		}
		public PieChartWidget(BRIRAVIK.Dashboard.Dashboard dashboard) : base(dashboard)
		{
			this.Size = new WidgetSize(2, 2);

		}

		private int _status;

		public void RunThread()
		{
			// Sets _status from 0 to 1 atomically. A call that arrives while a refresh is running
			// sees 1, only writes a debug line, and starts nothing.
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
						// Reset in finally so a failed refresh does not block every later one.
						this._status = 0;
					}

				});
				// A background thread does not keep the process alive on exit.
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

				var result = this.Query?.GroupCount(this.Parameters, this.SearchContext, this.GroupBy, this.DateGrouping)
					.Select(x => new GroupingDataPoint
					{
						Label = $"{x.Key} - {x.Value:#,#.#}",

						Count = x.Value
					}).ToList();

				if (result == null) return;

				var all = 0;
				foreach (var p in result)
				{
					all += p.Count;
				}

				// For example, a total of 200 with 5 percent gives a threshold of 10. Slices with
				// a count of 10 or less are then dropped, and with no percent the threshold is 0.
				if (this.OtherThresholdPercent.HasValue)
					this._otherThreshold = (int)(all * ((decimal)this.OtherThresholdPercent.Value / 100));
				else
					this._otherThreshold = null;
				result = result.Where(c => c.Count > this._otherThreshold.GetValueOrDefault()).ToList();

				var kept = 0;
				foreach (var p in result)
				{
					kept += p.Count;
				}

				// Non-date groupings are sorted with the largest slice first; date groupings keep
				// the order the query returned.
				if (!this.CanGroupByDate) this._chartData = result?.OrderByDescending(g => g.Count).ToList();
				else this._chartData = result.ToList();
				// The Other slice holds everything the threshold removed. For example, a total of
				// 200 with 185 kept gives an Other slice of 15.
				if (all - kept > 0) this._chartData = this._chartData.Union(new[]
				{
					new GroupingDataPoint
					{
						Label = $"Other - {all - kept:#,#.#}",
						Count = all - kept
					}
				});
				// The change notification is marshalled to the UI thread, and Invoke waits until
				// it has run.
				System.Windows.Application.Current.Dispatcher.Invoke(() =>
					this.OnPropertyChanged("ChartData"));
			}
			catch (Exception ex)
			{
				// Exceptions are only written to debug output here, so the logging catch in
				// RunThread is not reached for them.
				Debug.WriteLine(ex);
			}
		}


		public override void AfterDeserialized()
		{
			base.AfterDeserialized();
			// The GroupBy read back from storage is replaced by the service's field with the same
			// Id for the query's component type.
			this.GroupBy = this.Query?.Service.GetField(this.GroupBy?.Id, this.Query?.ComponentTypeName);
		}

		public override void Dispose()
		{
		}

		public override void Refresh()
		{
			this.GroupBy = this._groupBy;
			this.OrderBy = this._orderBy;
			this.OtherThresholdPercent = this._otherThresholdPercent;
			// Re-resolves GroupBy by Id, as after loading; if the query or its service is null,
			// GroupBy becomes null.
			this.GroupBy = this.Query?.Service?.GetField(this.GroupBy?.Id, this.Query?.ComponentTypeName);
			this.RunThread();
		}
	}
}
