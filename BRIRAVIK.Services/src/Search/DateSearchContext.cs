using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services.Search
{
    /// <summary>
    /// Searches by a date field between a start and an end day. Both days count: the range runs
    /// from the start day at SearchStartTime up to the end day at SearchEndTime, which by default
    /// is the end of that day. A shortcut such as "Today" sets both days from the current date
    /// each time it is set; "All" clears them, and no range is applied. Dashboards save it with
    /// their widgets.
    /// </summary>
    public class DateSearchContext : SearchContext
    {
        public const string Today = "Today";
        public const string ThisWeek = "This Week";
        public const string ThisMonth = "This Month";
        public const string ThisYear = "This Year";
        public const string All = "All";

        private List<FieldDefinition> _availableDateFields;
        private string _dateFieldId;
        private string _dateSearchShortcut;
        private DateTime? _searchStartDate;
        private DateTime? _searchEndDate;
        private TimeSpan _searchStartTime;
        private TimeSpan _searchEndTime = TimeSpan.FromDays(1);

        public DateSearchContext()
        {
        }

        public DateSearchContext(List<FieldDefinition> availableDateFields, string dateFieldId, string dateSearchShortcut = null)
        {
            AvailableDateFields = availableDateFields;
            DateFieldId = dateFieldId;
            DateSearchShortcut = dateSearchShortcut;
        }

        /// <summary>
        /// The date fields of the query that the range can apply to.
        /// </summary>
        public List<FieldDefinition> AvailableDateFields
        {
            get { return _availableDateFields; }
            set { _availableDateFields = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Id of the field the range applies to; empty for the service's own default date.
        /// </summary>
        public string DateFieldId
        {
            get { return _dateFieldId; }
            set
            {
                if (_dateFieldId == value) return;
                _dateFieldId = value;
                OnPropertyChanged();
            }
        }

        [XmlIgnore]
        [IgnoreDataMember]
        public IEnumerable<string> AvailableDateShortcuts => new[] { Today, ThisWeek, ThisMonth, ThisYear, All };

        /// <summary>
        /// Setting a shortcut, even the current one again, sets the days from today's date. Weeks
        /// start on Sunday.
        /// </summary>
        public string DateSearchShortcut
        {
            get { return _dateSearchShortcut; }
            set
            {
                _dateSearchShortcut = value;
                var today = DateTime.Today;
                switch (value)
                {
                    case Today:
                        SearchStartDate = today;
                        SearchEndDate = today;
                        break;
                    case ThisWeek:
                        SearchStartDate = today.AddDays(-(int)today.DayOfWeek);
                        SearchEndDate = today;
                        break;
                    case ThisMonth:
                        SearchStartDate = new DateTime(today.Year, today.Month, 1);
                        SearchEndDate = today;
                        break;
                    case ThisYear:
                        SearchStartDate = new DateTime(today.Year, 1, 1);
                        SearchEndDate = today;
                        break;
                    case All:
                        SearchStartDate = null;
                        SearchEndDate = null;
                        break;
                }
                OnPropertyChanged();
            }
        }

        public DateTime? SearchStartDate
        {
            get { return _searchStartDate; }
            set
            {
                if (_searchStartDate == value) return;
                _searchStartDate = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(SearchStartDateOffset));
            }
        }

        public DateTime? SearchEndDate
        {
            get { return _searchEndDate; }
            set
            {
                if (_searchEndDate == value) return;
                _searchEndDate = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(SearchEndDateOffset));
            }
        }

        /// <summary>
        /// Time of day the range starts at, on the start day. (XmlSerializer writes no TimeSpan
        /// value, so the times are saved by the DataContractSerializer only.)
        /// </summary>
        [XmlIgnore]
        public TimeSpan SearchStartTime
        {
            get { return _searchStartTime; }
            set
            {
                if (_searchStartTime == value) return;
                _searchStartTime = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(SearchStartDateOffset));
            }
        }

        /// <summary>
        /// Time the range ends before, counted from the start of the end day; one day by default,
        /// so the whole end day counts.
        /// </summary>
        [XmlIgnore]
        public TimeSpan SearchEndTime
        {
            get { return _searchEndTime; }
            set
            {
                if (_searchEndTime == value) return;
                _searchEndTime = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(SearchEndDateOffset));
            }
        }

        /// <summary>
        /// First moment of the range (inclusive); null when there is no start day.
        /// </summary>
        public DateTime? SearchStartDateOffset => SearchStartDate?.Date + SearchStartTime;

        /// <summary>
        /// Moment the range ends before (exclusive); null when there is no end day.
        /// </summary>
        public DateTime? SearchEndDateOffset => SearchEndDate?.Date + SearchEndTime;

        /// <summary>
        /// The shifts of the shop, to limit the range to a shift's hours.
        /// </summary>
        [XmlIgnore]
        [IgnoreDataMember]
        public List<ShiftSchedulingViewModel> AvailableShifts { get; set; }

        public override string AsString => $"{Name} {DateFieldId}: {SearchStartDate:d} - {SearchEndDate:d}";
    }
}
