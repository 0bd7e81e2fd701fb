using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ShopManager.ViewModel
{
    /// <summary>
    /// One field chosen for a report. DisplayName, FormatString, Width and Order notify on every
    /// set, even when the value is unchanged. Id, FullName, Selector and DataType never notify.
    /// </summary>
    public class PocoSelectedFieldDefinition : INotifyPropertyChanged
    {
        private string _formatString;
        private int? _width;
        private int _order;
        private string _displayName;
        private Type _dataType;

        public string Id { get; set; }

        public string FullName { get; set; }

        public string DisplayName
        {
            get => _displayName;
            set
            {
                _displayName = value;
                OnPropertyChanged();
            }
        }

        public string Selector { get; set; }

        public string FormatString
        {
            get => _formatString;
            set
            {
                _formatString = value;
                OnPropertyChanged();
            }
        }

        public int? Width
        {
            get => _width;
            set
            {
                _width = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// No range or uniqueness is enforced here; sorting by Order and resolving duplicates are
        /// left to the consumer.
        /// </summary>
        public int Order
        {
            get => _order;
            set
            {
                _order = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The setter raises no PropertyChanged, so anything bound to DataType does not update when
        /// it is replaced.
        /// </summary>
        public Type DataType
        {
            get => _dataType;
            set
            {
                _dataType = value;
            }
        }

        #region INotifyPropertyChanged

        /// <summary>
        /// Event that fires when a property changes.
        /// </summary>
        /// <remarks>
        /// This object will fire this event even if the same value is set.
        /// </remarks>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Fires the PropertyChanged event for a property.
        /// </summary>
        /// <param name="propertyName">The name of the property for which the event will be fired.</param>
        /// <remarks>
        /// This method is protected.  It can be called by classes that extend this class.
        /// </remarks>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
