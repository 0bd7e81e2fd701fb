using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Windows;
using System.Xml.Serialization;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Configuration information for a location within an image on the Location Map widget
    /// </summary>
    public class LocationArea : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Bounds, BorderColor, Location and ItemTemplateName are saved with the entry. New entries
        /// default to a 200 by 200 square at the origin with an opaque white border.
        /// </summary>
        private Rect _bounds = new Rect { X = 0, Y = 0, Width = 200, Height = 200 };
        private string _borderColor = "#FFFFFFFF";
        private List<ComponentViewModel> _components;
        private string _itemTemplateName;
        private System.Windows.DataTemplate _itemTemplate;
        private Location _location;

        /// <summary>
        /// The area occupied by this location on the widget's image
        /// </summary>
        public Rect Bounds { get { return _bounds; } set { _bounds = value; OnPropertyChanged(); } }
        /// <summary>
        /// The color of the border drawn around this location.
        /// </summary>
        public string BorderColor { get { return _borderColor; } set { _borderColor = value; OnPropertyChanged(); } }
        public Location Location { get { return _location; } set { _location = value; OnPropertyChanged(); } }

        /// <summary>
        /// Excluded from both XML and data-contract serialisation, so a loaded entry has no
        /// components until they are assigned.
        /// </summary>
        [XmlIgnore] 
        [IgnoreDataMember]
        public List<ComponentViewModel> Components
        {
            get { return _components; }
            set
            {
                // For lists Equals compares references, so assigning the same list raises nothing,
                // while a different list with equal items still notifies.
                if (Equals(_components, value))
                    return;
                
                _components = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The name of the data template used when
        /// formatting the popup for this location
        /// </summary>
        public string ItemTemplateName
        {
            get { return _itemTemplateName; }
            set
            {
                _itemTemplateName = value;
                OnPropertyChanged();
                // Also raised for ItemTemplate so its bindings re-read it after a name change.
                // This setter leaves the stored template itself unchanged.
                OnPropertyChanged("ItemTemplate");
            }
        }

        [XmlIgnore]
        [IgnoreDataMember]
        public DataTemplate ItemTemplate
        {
            get { return _itemTemplate; }
            set
            {
                _itemTemplate = value;
                OnPropertyChanged();
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so setters can call this without
        /// arguments.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
