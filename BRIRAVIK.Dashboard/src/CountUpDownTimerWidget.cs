/*
 * Shows a single day count and a formatted time span for the time since a target date or, with
 * CountDown, the time left until it. The displayed values are computed on each read rather than
 * stored, so every setter also raises change notifications for the computed properties that depend
 * on it. Refresh re-raises the time-dependent ones so a bound view re-reads them as time passes.
 * EditCommand opens a dialog to change the target date, then tells the dashboard that its widgets
 * changed.
 */
namespace BRIRAVIK.Dashboard
{
	using System;
	using System.Collections.Generic;
	using System.Runtime.Serialization;
	using System.Windows;
	using System.Xml.Serialization;

	using BRIRAVIK.Dashboard.ViewModel;
	using BRIRAVIK.Common;
	using BRIRAVIK.Services;

	public class CountUpDownTimerWidget : Widget
	{
		private string _prefix;
		private string _postfix;
		private bool _countDown;
		private DataTemplate _widgetConfigurationTemplate;
		private DataTemplate _widgetDataTemplate;

		[IgnoreDataMember]
		[XmlIgnore]
		public override System.Windows.DataTemplate WidgetDisplayTemplate
		{
			get
			{
				// Built lazily on the first read and cached; a value assigned through the setter
				// replaces the cached template.
				return this._widgetDataTemplate ?? (this._widgetDataTemplate = new DataTemplate()
				{
					VisualTree = new FrameworkElementFactory(typeof(CountUpDownTimerWidgetView))
				});
			}
			set
			{
				this._widgetDataTemplate = value;
			}
		}

		[IgnoreDataMember]
		[XmlIgnore]
		public override System.Windows.DataTemplate WidgetConfigurationTemplate
		{
			get
			{
				return this._widgetConfigurationTemplate ?? (this._widgetConfigurationTemplate = new DataTemplate()
				{
					VisualTree = new FrameworkElementFactory(typeof(CountUpDownTimerWidgetConfigurationView))
				});
			}
			set
			{
				this._widgetConfigurationTemplate = value;
			}
		}
		/// <summary>
		/// The default format "%d" shows whole days only.
		/// </summary>
		private DateTime _targetDate = DateTime.Today;
		private string _backgroundColor = "DarkGray";
		private string _formatString = @"%d";
		private string _alignment = "Center";

		/// <summary>
		/// The parameterless constructor sets no Size; only the dashboard constructor sets the
		/// widget to 1x1.
		/// </summary>
		private CountUpDownTimerWidget()
		{

		}

		public CountUpDownTimerWidget(BRIRAVIK.Dashboard.Dashboard dashboard) : base(dashboard)
		{
			this.Size = new WidgetSize(1, 1);

		}

		public string Prefix
		{
			get => this._prefix;
			set
			{
				if (Equals(this._prefix, value)) return;
				this._prefix = value;
				this.OnPropertyChanged("Prefix");
				// StartingRow and RowSpan are computed from Prefix, so they are notified along
				// with it.
				this.OnPropertyChanged("StartingRow");
				this.OnPropertyChanged("RowSpan");
			}
		}

		public string Postfix
		{
			get => this._postfix;
			set
			{
				if (Equals(this._postfix, value)) return;
				this._postfix = value;
				this.OnPropertyChanged("Postfix");
				this.OnPropertyChanged("RowSpan");
			}
		}

		public string FormatString
		{
			get => this._formatString;
			set
			{
				if (Equals(this._formatString, value)) return;
				this._formatString = value;
				this.OnPropertyChanged("FormatString");
			}
		}

		[IgnoreDataMember]
		[XmlIgnore]
		public int? DayCount
		{
			get
			{
				// Uses Today, not Now, so only whole days count. For example, a target 10 days
				// ahead gives -10, and CountDown flips it to 10.
				var timeSpan = DateTime.Today - this._targetDate;
				var result = timeSpan.Days;
				if (this.CountDown)
				{
					result = result * -1;
				}
				return result;
			}
		}

		[IgnoreDataMember]
		[XmlIgnore]
		public int StartingRow
		{
			// The value line starts one row lower when a prefix takes the first row.
			get => String.IsNullOrEmpty(this.Prefix) ? 0 : 1;
		}
		[IgnoreDataMember]
		[XmlIgnore]
		public int RowSpan
		{
			get
			{
				// Starts from three rows and loses one for each non-empty prefix or postfix. For
				// example, a prefix alone gives 2 and both together give 1.
				if (String.IsNullOrEmpty(this.Prefix) && String.IsNullOrEmpty(this.Postfix)) return 3;
				else if (String.IsNullOrEmpty(this.Prefix) || String.IsNullOrEmpty(this.Postfix)) return 2;
				else return 1;
			}
		}

		public DateTime TargetDate
		{
			get => this._targetDate;
			set
			{
				if (Equals(value, this._targetDate)) return;
				this._targetDate = value;
				this.OnPropertyChanged("TargetDate");
				this.OnPropertyChanged("DayCount");
				// FormattedValue is derived from Difference, which reads the target date.
				this.OnPropertyChanged("FormattedValue");
			}
		}

		public bool CountDown
		{
			get => this._countDown;
			set
			{
				if (value == this._countDown) return;
				this._countDown = value;
				this.OnPropertyChanged("CountDown");
				this.OnPropertyChanged("DayCount");
				this.OnPropertyChanged("FormattedValue");
			}
		}

		[IgnoreDataMember]
		[XmlIgnore]
		public string FormattedValue
		{
			get
			{
				if (!this.Difference.HasValue) return null;
				var difference = this.Difference.Value;
				// TimeSpan custom formats print no sign, so an escaped "-" is added for negative
				// values. A literal backslash-n in the stored format becomes a real line break (quoted, as
				// a custom format takes a line break only as a literal).
				var format = (difference < TimeSpan.Zero ? "\\-" : "") + this.FormatString.Replace("\\n", "'" + Environment.NewLine + "'");
				return difference.ToString(format);
			}
		}


		[IgnoreDataMember]
		[XmlIgnore]
		public TimeSpan? Difference
		{
			get
			{
				// With CountDown this is target minus Now (the time left), otherwise Now minus target
				// (the time since), the same signs as DayCount.
				var duration = this.CountDown ? this._targetDate.Subtract(DateTime.Now) : DateTime.Now.Subtract(this._targetDate);
				// Rounded to whole seconds so the format never shows fractions. Math.Round uses
				// banker's rounding, so 2.5 s becomes 2 s and 3.5 s becomes 4 s.
				duration = TimeSpan.FromSeconds(Math.Round(duration.TotalSeconds));
				return duration;
			}
		}

		public string BackgroundColor
		{
			get
			{
				return this._backgroundColor;
			}
			set
			{
				if (value == this._backgroundColor) return;
				this._backgroundColor = value;
				this.OnPropertyChanged("BackgroundColor");
			}
		}

		public string Alignment
		{
			get => this._alignment;
			set
			{
				if (Equals(value, this._alignment)) return;
				this._alignment = value;
				this.OnPropertyChanged("Alignment");
			}
		}

		private DelegateCommand _editCommand;

		public DelegateCommand EditCommand
		{
			get
			{
				return this._editCommand ?? (this._editCommand =
						   new DelegateCommand(this.EditExecute, this.CanEdit));
			}
		}

		private bool CanEdit(object obj)
		{
			return true;
		}

		private void EditExecute(object obj)
		{
			var vm = new EditTimerViewModel(this.Title, this.TargetDate);
			// ShowDialog returns a nullable bool; a null result is treated like a cancel, and the
			// date is kept.
			if (ServiceLocator.Instance.GetService<IDialogService>().ShowDialog(vm, new EditTimerDialog()).GetValueOrDefault())
			{
				this.TargetDate = vm.TargetDate;
				// The dashboard is told after TargetDate changes, and Refresh then re-raises the
				// layout and value properties.
				this.Dashboard.OnDashboardWidgetsChanged(this.Dashboard);
				this.Refresh();
			}
		}

		public override void AfterDeserialized()
		{
			// After loading, only DayCount is re-announced; the other computed values refresh on
			// the next Refresh call.
			this.OnPropertyChanged("DayCount");
		}

		public override void Dispose()
		{
		}

		public override void Refresh()
		{
			this.OnPropertyChanged("DayCount");
			this.OnPropertyChanged("RowSpan");
			this.OnPropertyChanged("StartingRow");
			this.OnPropertyChanged("FormattedValue");
		}
	}
}
