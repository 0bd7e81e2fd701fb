/*
 * Plain data types for lists, imports and key/value editing. ElementListItem and
 * ConfigurationListItem pair a name with an id. MutableKeyValuePair raises PropertyChanged for
 * Value only, and only when the new value differs. UPR5AssemblyViewModel passes a fixed assembly
 * type to its base and carries extra name/value pairs.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ShopManager.Annotations;

namespace ShopManager
{
    public class ElementListItem
    {
        /// <summary>
        /// Built again on each read, so it reflects later setter changes, e.g. DisplayName "Axle"
        /// and ElementId "7" give "Axle - 7", though no change notification is raised.
        /// </summary>
        public string FullName { get { return DisplayName + " - " + ElementId; } }

        public string ElementId { get; set; }

        public string DisplayName { get; set; }

        public string ComponentType { get; set; }

        public ElementListItem(string elementId, string displayName, string componentType)
        {
            ElementId = elementId;
            DisplayName = displayName;
            ComponentType = componentType;
        }

        public ElementListItem() { }
    }

    public class ConfigurationListItem
    {
        public string Name { get; set; }

        public System.Guid Id { get; set; }


        public ConfigurationListItem() { }

        public ConfigurationListItem(string name, System.Guid id)
        {
            this.Name = name;
            this.Id = id;
        }
    }

    public class MutableKeyValuePair<TK, TV> : INotifyPropertyChanged
    {
        public TK Key { get; set; }
        private TV _value;

        public TV Value
        {
            get
            {
                return _value;
            }
            set
            {
                // The static object.Equals also handles null, so assigning an equal value, e.g. 5
                // over 5 or null over null, raises no event.
                if (Equals(value, _value)) return;
                _value = value;
                OnPropertyChanged();
            }
        }

        public MutableKeyValuePair() { }

        public MutableKeyValuePair(TK key, TV value)
        {
            Key = key;
            // Goes through the Value setter, but nothing can have subscribed yet, so no handler
            // runs here.
            Value = value;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copying the delegate to a local means a handler removed between the null check and
            // the call cannot cause a null call.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class UPR5AssemblyViewModel : BRIRAVIK.Services.ViewModels.AssemblyViewModel
    {
        /// <summary>
        /// The third base argument is always "WHEELSET"; only the shop code, machine number and
        /// configuration come from the caller.
        /// </summary>
        public UPR5AssemblyViewModel(string aarShopCode, short machineNumber, BRIRAVIK.Services.ViewModels.AssemblyConfiguration assemblyConfig) : base(aarShopCode, machineNumber, "WHEELSET", assemblyConfig)
        {

        }

        /// <summary>
        /// Starts as an empty list so callers can add entries without creating one first.
        /// </summary>
        public List<AdditionalData> AdditionalData { get; set; } = new List<AdditionalData>();
    }

    public class AdditionalData
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }
}
