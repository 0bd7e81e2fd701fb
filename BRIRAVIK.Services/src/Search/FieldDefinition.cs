using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace BRIRAVIK.Services.Search
{
    /// <summary>
    /// A field a search service can select, filter, group and order by. The selector is a
    /// System.Linq.Dynamic expression over the service's entity; the data type tells dates and
    /// values apart. Dashboards save it with their widgets, and read it back from the service by
    /// Id, so DataType is not saved.
    /// </summary>
    public class FieldDefinition : SelectField, IFieldNode, INotifyPropertyChanged
    {
        private int _order;

        public FieldDefinition()
        {
        }

        public FieldDefinition(string id, string displayName, string description, string selector, Type dataType, bool hidden = false, string stringFormat = null)
        {
            Id = id;
            DisplayName = displayName;
            Description = description;
            Selector = selector;
            DataType = dataType;
            Hidden = hidden;
            FormatString = stringFormat;
        }

        public FieldDefinition(string id, string displayName, string description, string selector, Type dataType, string formatString)
            : this(id, displayName, description, selector, dataType, false, formatString)
        {
        }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        [XmlIgnore]
        [IgnoreDataMember]
        public Type DataType { get; set; }

        /// <summary>
        /// Position of the column among the selected fields.
        /// </summary>
        public int Order
        {
            get { return _order; }
            set
            {
                if (_order == value) return;
                _order = value;
                OnPropertyChanged();
            }
        }

        public override string ToString()
        {
            return DisplayName ?? Id;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
