/*
 * Manages locations, the machines and statuses linked to them, and the location each component is
 * placed in. Location reads go through LocationStore, a list loaded from the database on first
 * access and then kept in memory. SaveLocation and DeleteLocation set that list to null so the
 * next read reloads it. Component placement is kept as rows in ComponentLocations, where a row
 * with a null TimeOut is an open placement. Each database operation uses its own short-lived
 * context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRIRAVIK.Data;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using Machine = BRIRAVIK.Services.ViewModels.Machine;

namespace BRIRAVIK.Services.CommonServices.Implementations
{
    public class DbLocationService : ILocationService
    {
        /// <summary>
        /// Null means the cache has not been loaded yet or has been invalidated.
        /// </summary>
        private List<LocationViewModel> _locationStore;

        /// <summary>
        /// Loads every location, inactive ones included, together with their statuses and machines,
        /// in one query. That list is then reused until the property is set to null. The context is
        /// disposed after loading, so the cached items are plain view models.
        /// </summary>
        public List<LocationViewModel> LocationStore
        {
            get
            {
                if (_locationStore == null)
                {
                    using (var db = Database.getEntities())
                    {
                        // A null Inactive column becomes false. Each machine's shop name is taken
                        // from its Shop navigation property.
                        _locationStore = db.Locations.Select(l => new LocationViewModel()
                        {
                            LocationId = l.LocationId,
                            Name = l.Name,
                            Description = l.Description,
                            Configuration = l.Configuration,
                            Inactive = l.Inactive != null && (bool)l.Inactive,
                            ComponentTypeName = l.ComponentTypeName,
                            AvailableStatuses = l.Statuses.Select(s=>s.Status).ToList(),
                            Machines = l.Machines.Select(m=> new Machine() 
                            {
                                ShopCode = m.AARShopCode,
                                ShopName = m.Shop.ShopName,
                                MachineNumber = m.MachineNumber,
                                MachineName = m.MachineName,
                                ApplicationType = m.ApplicationType
                            }).ToList()
                        }).ToList();
                    }
                }

                return _locationStore;
            }
            // Setting null is how SaveLocation and DeleteLocation force the next read to reload.
            set => _locationStore = value;
        }

        /// <summary>
        /// If the component's open row is already for locationId, that row is closed and no new one
        /// is opened. Otherwise every open row for the component is closed and a new open row for
        /// locationId is added. Example: a component open at 2 and moved to 5 ends with row 2
        /// closed and an open row for 5; moving it to 5 again only closes that row.
        /// </summary>
        public void SaveComponentNewLocation(Guid componentId, int locationId)
        {
            using (var db = Database.getEntities())
            {
                // Check this component is not already in this location.
                var curComponentLocation = db.ComponentLocations
                    .FirstOrDefault(c => c.ComponentId == componentId && c.TimeOut == null);

                // Only checks specified location
                if (curComponentLocation?.Location.LocationId == locationId)
                {
                    curComponentLocation.TimeOut = DateTime.Now;
                }
                else
                {
                    // Check for other available locations to mark available
                    var curLocations = db.ComponentLocations.Where(cl => cl.ComponentId == componentId &&
                                                                         cl.TimeOut == null);
                    // Closing every open row, not only the first, leaves exactly one open row, the
                    // new one, after the save.
                    foreach (var curLocation in curLocations)
                    {
                        curLocation.TimeOut = DateTime.Now;
                    }

                    db.ComponentLocations.Add(new ComponentLocation()
                    {
                        ComponentId = componentId,
                        LocationId = locationId,
                        TimeIn = DateTime.Now,
                        TimeOut = null
                    });
                }


                // A single SaveChanges commits the closed rows and the added row together.
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Returns the component's open row if there is one. Otherwise it returns any of its rows,
        /// since that query applies no ordering. With no rows at all it returns an empty view model
        /// rather than null. Machines is not set on the returned location, unlike entries in
        /// LocationStore.
        /// </summary>
        public ComponentLocationViewModel GetComponentLocation(Guid componentId)
        {
            using (var db = Database.getEntities())
            {
                var activeLocation = db.ComponentLocations
                    .FirstOrDefault(cl => cl.ComponentId == componentId && cl.TimeOut == null);

                if (activeLocation != null)
                {
                    return new ComponentLocationViewModel()
                    {
                        ComponentId = activeLocation.ComponentId,
                        Location = new LocationViewModel()
                        {
                            LocationId = activeLocation.Location.LocationId,
                            Name = activeLocation.Location.Name,
                            Description = activeLocation.Location.Description,
                            Configuration = activeLocation.Location.Configuration,
                            Inactive = activeLocation.Location.Inactive ?? false,
                            ComponentTypeName = activeLocation.Location.ComponentTypeName,
                            AvailableStatuses = activeLocation.Location.Statuses.Select(s => s.Status).ToList(),
                        },
                        Status = activeLocation.Status,
                        TimeIn = activeLocation.TimeIn,
                        TimeOut = activeLocation.TimeOut
                    };
                }
                else
                {
                    var nonActiveLocation = db.ComponentLocations
                    .FirstOrDefault(cl => cl.ComponentId == componentId);

                    if (nonActiveLocation != null)
                    {
                        return new ComponentLocationViewModel()
                        {
                            ComponentId = nonActiveLocation.ComponentId,
                            Location = new LocationViewModel()
                            {
                                LocationId = nonActiveLocation.Location.LocationId,
                                Name = nonActiveLocation.Location.Name,
                                Description = nonActiveLocation.Location.Description,
                                Configuration = nonActiveLocation.Location.Configuration,
                                Inactive = nonActiveLocation.Location.Inactive ?? false,
                                ComponentTypeName = nonActiveLocation.Location.ComponentTypeName,
                                AvailableStatuses = nonActiveLocation.Location.Statuses.Select(s => s.Status).ToList(),
                            },
                            Status = nonActiveLocation.Status,
                            TimeIn = nonActiveLocation.TimeIn,
                            TimeOut = nonActiveLocation.TimeOut
                        };
                    }

                    return new ComponentLocationViewModel();
                }
            }
        }

        /// <summary>
        /// Filters the cached list and sorts it by Name. ComponentTypeName is split on commas, and
        /// componentType must equal one entry exactly. Example: "A, B" splits into "A" and " B", so
        /// "B" does not match. A null componentType turns off the type filter, and a location with
        /// a null ComponentTypeName never matches a given type. A machineNumber of 0 turns off the
        /// machine filter.
        /// </summary>
        public List<LocationViewModel> GetLocations(string componentType = null, short machineNumber = 0)
        {
            if (machineNumber == 0)
            {
                return LocationStore.Where(l =>
                        (componentType == null || (l.ComponentTypeName?.Split(new[] { ',' },StringSplitOptions.RemoveEmptyEntries).Contains(componentType) ?? false)))
                        .OrderBy(l => l.Name).ToList();
            }

            // The machine number is compared without any shop code, so the same number in another
            // shop also matches.
            var locations = LocationStore.Where(l =>
                (l.Machines.Any(m => m.MachineNumber == machineNumber) &&
                 (componentType == null || (l.ComponentTypeName?.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries).Contains(componentType)??false) )))
                .OrderBy(l => l.Name).ToList();
            return locations;
        }

        /// <summary>
        /// Served from the cache; returns null when no location has this id.
        /// </summary>
        public LocationViewModel GetLocation(int locationId)
        {
            return LocationStore.FirstOrDefault(l => l.LocationId == locationId);
        }

        /// <summary>
        /// Updates the location with this id, or inserts a new one when no row has that id.
        /// Machines are resolved using only the first machine's shop code, together with every
        /// listed machine number. A listed number with no machine in that shop is silently dropped.
        /// </summary>
        public void SaveLocation(LocationViewModel location)
        {
            using (var db = Database.getEntities())
            {
                // With no machines this is null, but the machine-number list is then empty too, so
                // no machines are linked.
                var shop = location.Machines.FirstOrDefault()?.ShopCode;
                var machines = location.Machines.Select(m => m.MachineNumber);
                var locationEntry = db.Locations.FirstOrDefault(l => l.LocationId == location.LocationId);

                if (locationEntry != null)
                {
                    locationEntry.Name = location.Name;
                    locationEntry.Description = location.Description;
                    locationEntry.Configuration = location.Configuration;
                    locationEntry.ComponentTypeName = location.ComponentTypeName;
                    locationEntry.Inactive = location.Inactive;
                    // Statuses and machines are replaced as a whole rather than merged with the
                    // existing links.
                    locationEntry.Statuses.Clear();
                    locationEntry.Statuses = new List<LocationStatus>(location.AvailableStatuses.Select(s => new LocationStatus { Status = s }));
                    locationEntry.Machines.Clear();
                    locationEntry.Machines = db.Machines.Where(m => m.AARShopCode == shop &&
                        machines.Contains(m.MachineNumber)).ToList();
                
                }
                else
                {
                    db.Locations.Add(new Location()
                    {
                        Name = location.Name,
                        Description = location.Description,
                        Configuration = location.Configuration,
                        ComponentTypeName = location.ComponentTypeName,
                        Inactive = location.Inactive,
                        Statuses = new List<LocationStatus>(location.AvailableStatuses.Select(s => new LocationStatus { Status = s })),
                        Machines = db.Machines.Where(m => m.AARShopCode == shop &&
                        machines.Contains(m.MachineNumber)).ToList()
                    });
                }

                db.SaveChanges();

                // Clears the cache so the next read reloads it, including the id assigned to a
                // newly inserted location.
                LocationStore = null;
            }
        }

        /// <summary>
        /// Returns quietly if the location no longer exists. It throws if any component still
        /// references the location, and that check runs before anything is changed. Otherwise it
        /// unlinks machines and statuses, removes the row, saves and clears the cache.
        /// </summary>
        public void DeleteLocation(LocationViewModel location)
        {
            using (var db = Database.getEntities())
            {
                var locationEntry = db.Locations.FirstOrDefault(l => l.LocationId == location.LocationId);

                if (locationEntry == null) return;

                if (locationEntry.Components.Any())
                    throw new Exception("Location in use.");

                locationEntry.Machines.Clear();
                locationEntry.Statuses.Clear();

                db.Locations.Remove(locationEntry);

                db.SaveChanges();

                LocationStore = null;
            }
        }
    }
}
