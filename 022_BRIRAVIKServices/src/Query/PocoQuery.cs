using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BRIRAVIK.Services.Query
{
    /// <summary>
    /// A saved query as the query editors show and change it; QueryService saves it back. A query
    /// with no ID has not been saved yet.
    /// </summary>
    public class PocoQuery : INotifyPropertyChanged
    {
        private string _shortName;
        private string _longName;
        private string _value;
        private bool _showOnDashboard;
        private ObservableCollection<PocoQuery> _children = new ObservableCollection<PocoQuery>();

        public Guid? ID { get; set; }

        public QueryType Type { get; set; }

        public string ComponentTypeName { get; set; }

        public PocoQuery Parent { get; set; }

        public string ShortName
        {
            get { return _shortName; }
            set { Set(ref _shortName, value); }
        }

        public string LongName
        {
            get { return _longName; }
            set { Set(ref _longName, value); }
        }

        public string Value
        {
            get { return _value; }
            set { Set(ref _value, value); }
        }

        public bool ShowOnDashboard
        {
            get { return _showOnDashboard; }
            set { Set(ref _showOnDashboard, value); }
        }

        public ObservableCollection<PocoQuery> Children
        {
            get { return _children; }
            set { Set(ref _children, value); }
        }

        public override string ToString()
        {
            return LongName;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
