using System;
using System.Collections.Generic;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services.Services.Interfaces
{
    /// <summary>
    /// Component locations.
    /// </summary>
    public interface ILocationService
    {
        /// <summary>
        /// Locations are identified by int ids and components by Guid.
        /// </summary>
        void SaveComponentNewLocation(Guid componentId, int locationId);
        ComponentLocationViewModel GetComponentLocation(Guid componentId);
        /// <summary>
        /// With no arguments, componentType is null and machineNumber is 0.
        /// </summary>
        List<LocationViewModel> GetLocations(string componentType = null, short machineNumber = 0);
        LocationViewModel GetLocation(int locationId);
        void SaveLocation(LocationViewModel location);
        void DeleteLocation(LocationViewModel location);
    }
}
