using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services.Search
{
    /// <summary>
    /// Searches for the items of a shipment, by its load number and direction.
    /// </summary>
    public class ShipmentSearchContext : SearchContext
    {
        private string _loadNumber;
        private ShipmentDirection _direction;

        public string LoadNumber
        {
            get { return _loadNumber; }
            set
            {
                if (_loadNumber == value) return;
                _loadNumber = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Holds the enum's zero value until it is set.
        /// </summary>
        public ShipmentDirection Direction
        {
            get { return _direction; }
            set
            {
                if (_direction == value) return;
                _direction = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Direction is written by its enum member name. A null LoadNumber leaves the text ending
        /// in a space.
        /// </summary>
        public override string AsString => $"{Name}: {Direction} {LoadNumber}";
    }
}
