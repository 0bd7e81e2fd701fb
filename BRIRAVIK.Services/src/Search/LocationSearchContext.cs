using System.Collections.Generic;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services.Search
{
    /// <summary>
    /// Searches for the items that are at a location now.
    /// </summary>
    public class LocationSearchContext : SearchContext
    {
        private LocationViewModel _selectedLocation;

        public LocationSearchContext(List<LocationViewModel> availableLocations)
        {
            AvailableLocations = availableLocations;
        }

        public List<LocationViewModel> AvailableLocations { get; set; }

        public LocationViewModel SelectedLocation
        {
            get { return _selectedLocation; }
            set
            {
                if (Equals(_selectedLocation, value)) return;
                _selectedLocation = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(Id));
            }
        }

        /// <summary>
        /// Id of the selected location; null, and no location filter, when none is selected.
        /// </summary>
        public int? Id => SelectedLocation?.LocationId;

        public override string AsString => $"{Name}: {SelectedLocation?.Name}";
    }
}
