using System;
using System.Collections.ObjectModel;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services.Query
{
    /// <summary>
    /// A saved query as the query editors show and change it; QueryService saves it back. A query
    /// with no ID has not been saved yet.
    /// </summary>
    public class PocoQuery : ViewModelBase
    {
        private string _shortName;
        private string _longName;
        private string _value;
        private bool _showOnDashboard;
        private ObservableCollection<PocoQuery> _children = new ObservableCollection<PocoQuery>();

        /// <summary>
        /// Unlike the properties below, ID, Type, ComponentTypeName and Parent do not go through
        /// SetProperty.
        /// </summary>
        public Guid? ID { get; set; }

        public QueryType Type { get; set; }

        public string ComponentTypeName { get; set; }

        public PocoQuery Parent { get; set; }

        public string ShortName
        {
            get { return _shortName; }
            set { SetProperty(ref _shortName, value); }
        }

        public string LongName
        {
            get { return _longName; }
            set { SetProperty(ref _longName, value); }
        }

        public string Value
        {
            get { return _value; }
            set { SetProperty(ref _value, value); }
        }

        public bool ShowOnDashboard
        {
            get { return _showOnDashboard; }
            set { SetProperty(ref _showOnDashboard, value); }
        }

        /// <summary>
        /// Setting a new collection goes through SetProperty. Adding to or removing from the
        /// current collection does not, and only the collection's own events report it.
        /// </summary>
        public ObservableCollection<PocoQuery> Children
        {
            get { return _children; }
            set { SetProperty(ref _children, value); }
        }

        /// <summary>
        /// Null when LongName has not been set.
        /// </summary>
        public override string ToString()
        {
            return LongName;
        }
    }
}
