/*
 * Turns assembly records into AssemblyViewModel trees and provides the lookups that find them.
 * Each public finder opens its own entity context, builds an IQueryable<Assembly> filter, and
 * passes it to CreateAssemblyViewModel; GetByShipmentId and FindWithDemounted pass true as the
 * second argument. LoadSubcomponents fills one assembly's subcomponents from flat lists fetched in
 * advance, which each hold rows for many components. It calls itself for every subcomponent that
 * is itself an assembly, and the same lists are passed down at every level. When includeDemounted
 * is set, it then adds demounted components on top. Machine numbers come from the shared
 * _machineNumber field.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using BRIRAVIK.Data;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using AssemblyConfiguration = BRIRAVIK.Services.ViewModels.AssemblyConfiguration;
using MountData = BRIRAVIK.Services.ViewModels.MountData;
using DemountData = BRIRAVIK.Services.ViewModels.DemountData;
using Database = BRIRAVIK.Data.Database;

namespace BRIRAVIK.Services
{
    public partial class DbAssemblyService : IAssemblyService, ISearchService
    {
        /// <summary>
        /// The lists carry rows for every level of the tree, so each step filters by component or
        /// assembly id, not by position in a list. Existing view models in result.SubComponents are
        /// updated in place rather than replaced.
        /// </summary>
        private static void LoadSubcomponents(AssemblyViewModel result, Guid assemblyId, bool includeDemounted,
                                             List<tempSubcompnent> subs, List<tempElement> elements,
                                             List<NoteViewModel> notes, List<tempShipments> shipments,
                                             List<tempMountData> mountdatas, List<tempDemount> demounts)
        {
            ComponentViewModel vmSub;

            // Only rows whose AssemblyID equals this call's assemblyId are handled here. ToList
            // takes a snapshot before the loop, so the recursive calls further down walk the same
            // subs list without enumerating it while it is in use.
            foreach (tempSubcompnent sub in subs.Where(t => t.AssemblyID == assemblyId).ToList())
            {
                Debug.WriteLine(String.Format("Loading {0} {1}...", sub.type, sub.position));

                // The view model is keyed by component type and position. One already present at
                // that slot is reused and overwritten; if none exists, a new one is created for
                // the sub's shop code and the shared machine number.
                ComponentViewModel vm = result.SubComponents.GetComponent(sub.type, sub.position);
                if (vm == null)
                {
                    vm = result.CreateSubcomponentViewModel(sub.aarshopcode, _machineNumber, sub.type, sub.position);
                }

                vm.AarShopCode = sub.aarshopcode;
                vm.Id = sub.id;
                vm.Cid = sub.cid;
                vm.ComponentType = sub.type;
                vm.ComponentIndex = sub.position;
                vm.Disposition = sub.disposition;
                vm.CreationDate = sub.creationDate;
                // A Disposition of -1 is mapped to 1; any other value is copied. For example, -1
                // gives PreviousDisposition 1 and 3 gives 3.
                vm.PreviousDisposition = vm.Disposition == -1 ? (Int16) 1 : vm.Disposition;
                vm.WipIds = new ObservableCollection<string>(sub.wipids.ToList());
                // Both scrap values stay null when the sub has no scrap record.
                vm.ComponentScrapValue = sub.scrap?.ReasonCode ?? null;
                vm.ScrapComment = sub.scrap?.Comment ?? null;
                vm.Recalls = sub.recalls;
                // Notes are matched by component id only. The notes list is passed unchanged into
                // every recursive call.
                vm.Notes = new ObservableCollection<NoteViewModel>(notes.Where(n => n.ComponentId == sub.id).ToList());

                foreach (NoteViewModel n in vm.Notes)
                {
                    // Each matched note is stamped with the owning view model's Name, so it can be
                    // shown next to that component.
                    n.ComponentName = vm.Name;
                }
                
                // Location is resolved by id against vm.AllLocations and stays null when there is
                // no match or the sub has no location row. TimeIn, TimeOut and Status are also
                // null when the location row is absent.
                vm.CurrentLocation = new ComponentLocationViewModel()
                {
                    ComponentId = sub.id,
                    TimeIn = sub.location?.TimeIn ?? null,
                    TimeOut = sub.location?.TimeOut ?? null,
                    Status = sub.location?.Status ?? null,
                    Location = vm.AllLocations.FirstOrDefault(l => l.LocationId == sub.location?.LocationId)
                };

                // NewLocation is built as a separate instance with the same values as
                // CurrentLocation. Changes made to one object therefore do not show up in the
                // other.
                vm.NewLocation = new ComponentLocationViewModel()
                {
                    ComponentId = sub.id,
                    TimeIn = sub.location?.TimeIn ?? null,
                    TimeOut = sub.location?.TimeOut ?? null,
                    Status = sub.location?.Status ?? null,
                    Location = vm.AllLocations.FirstOrDefault(l => l.LocationId == sub.location?.LocationId)
                };

                vm.Customer = sub.customer;
                
                // Only the newest outbound shipment entry is shown, and when no row matches,
                // OutboundShipmentDetails keeps whatever the view model already held.
                tempShipments outShipment = shipments.Where(s => s.ComponentId == sub.id && s.Direction == BRIRAVIK.Data.ShipmentDirection.Outbound)
                                                     .OrderByDescending(s => s.Timestamp)
                                                     .FirstOrDefault();
                if (outShipment != null)
                {
                    vm.OutboundShipmentDetails = new ComponentShipmentDetails(outShipment.ShipmentID,
                                                                              outShipment.LoadNumber,
                                                                              outShipment.ItemIndex,
                                                                              outShipment.CustomerName,
                                                                              outShipment.Timestamp,
                                                                              outShipment.Username)
                                                 {
                                                     Order = outShipment.OrderNumber,
                                                     BillOfLading = outShipment.BillOfLading,
                                                     Comment = outShipment.Comment,
                                                     LocationName = outShipment.LocationName
                                                 };
                }

                // Same rule for inbound: the newest inbound entry wins, and nothing is assigned when
                // there is none.
                tempShipments inShipment = shipments.Where(s => s.ComponentId == sub.id && s.Direction == BRIRAVIK.Data.ShipmentDirection.Inbound)
                                                    .OrderByDescending(s => s.Timestamp)
                                                    .FirstOrDefault();
                if (inShipment != null)
                {
                    vm.InboundShipmentDetails = new ComponentShipmentDetails(inShipment.ShipmentID,
                                                                             inShipment.LoadNumber,
                                                                             inShipment.ItemIndex, inShipment.CustomerName,
                                                                             inShipment.Timestamp, inShipment.Username)
                                                {
                                                    Order = inShipment.OrderNumber,
                                                    BillOfLading = inShipment.BillOfLading,
                                                    Comment = inShipment.Comment,
                                                    LocationName = inShipment.LocationName
                                                };
                }

                // Every element the view model defines receives a value from the flat list, keyed
                // by component id and element id. When no row matches, the value is set to null,
                // which overwrites anything the element held before.
                foreach (ElementViewModel elem in vm.Elements)
                {
                    elem.Value = elements.FirstOrDefault(e => e.ComponentID == sub.id && e.ElementID == elem.ElementId)?.Value;
                }

                // Only mounted components take mount data. The newest row by MountTimeStamp is
                // used, and when there are no rows MountData is set to null, which clears a reused
                // view model.
                if (vm is MountedComponentViewModel)
                {
                    // In the mapping, null Shift, SequenceNumber and force limits become 0, and a
                    // null Misfit becomes MisfitCode 0. Reviewers are flattened to an array of
                    // reviewer values.
                    tempMountData md = mountdatas.Where(m => m.ComponentID == sub.id)
                                                 .OrderByDescending(m => m.MountTimeStamp)
                                                 .FirstOrDefault();
                    (vm as MountedComponentViewModel).MountData = (md != null)
                                                                      ? new MountData
                                                                        {
                                                                            Id = md.Id,
                                                                            AarShopCode = md.AARShopCode,
                                                                            MachineNumber = md.MachineNumber,
                                                                            MachineName = md.MachineName,
                                                                            Operator = md.Operator,
                                                                            Shift = md.Shift ?? 0,
                                                                            SequenceNumber = md.SequenceNumber ?? 0,
                                                                            AarMaxForce = md.MaximumForce ?? 0,
                                                                            AarMinForce = md.MinimumForce ?? 0,
                                                                            LubricationType = md.LubricationType,
                                                                            Misfit = (MisfitCode?) md.Misfit ?? 0,
                                                                            MountTimestamp = md.MountTimeStamp,
                                                                            ChartData = md.ChartData,
                                                                            SpikeStartForce = md.SpikeStartForce,
                                                                            PeakForce = md.PeakForce,
                                                                            Remount = md.Remount,
                                                                            Reviewers = md.ReviewedBy.Select(r => r.Reviewer).ToArray(),
                                                                            Comment = md.Comment
                                                                        }
                                                                      : null;
                    // Set the Last Modified Date from the Database
                    vm.LastModified = sub.LastModified;
                }

                // A subcomponent that is itself an assembly gets its configuration from the
                // configuration service, but only when subassemblyConfigId has a value; otherwise
                // the configuration is null.
                AssemblyViewModel subAssembly = vm as AssemblyViewModel;
                if (subAssembly != null)
                {
                    AssemblyConfiguration assemblyConfig = !sub.subassemblyConfigId.HasValue
                                                               ? null
                                                               : ServiceLocator.Instance.GetService<IAssemblyConfigurationService>()
                                                                               .Find(sub.subassemblyConfigId.Value);

                    subAssembly.AssemblyConfiguration = assemblyConfig;
                    // The recursive call uses the subassembly's own Id as the filter, so only its
                    // direct children are loaded at that level. The includeDemounted flag and all
                    // the lists are forwarded unchanged.
                    LoadSubcomponents(subAssembly, vm.Id.GetValueOrDefault(), includeDemounted, subs, elements, notes, shipments, mountdatas, demounts);
                }

                // Both flags are set after every assignment above, so the view model ends up
                // marked as loaded and as having no edits.
                vm.HasData = true;
                vm.HasEdits = false;
            }

            // Demounted rows for this assembly are handled newest first by DemountDate. This
            // happens after the current subcomponents are loaded, because the skip test below
            // checks result.SubComponents.
            if (includeDemounted)
            {
                foreach (tempDemount dm in demounts.Where(d => d.AssemblyID == assemblyId).OrderByDescending(d => d.DemountDate).ToList())
                {
                    // If this Demounted component is still installed on an assembly, skip it
                    if (result.SubComponents.Any(c => c.Id == dm.componentID && !string.IsNullOrWhiteSpace(c.Cid) && c.Cid != dm.CID)) continue;

                    // Reuse requires both Id and Cid to match. Otherwise a view model is created
                    // at the demount row's component type and position.
                    vmSub = result.SubComponents.FirstOrDefault(c => c.Id == dm.componentID && c.Cid == dm.CID) ??
                                   result.CreateSubcomponentViewModel(dm.AARShopCode, _machineNumber,
                                                                      dm.componentType, dm.position);

                    vmSub.AarShopCode = dm.AARShopCode;
                    vmSub.Id = dm.componentID;
                    vmSub.Cid = dm.CID;
                    vmSub.WipIds = new ObservableCollection<string>(dm.wipids);
                    vmSub.Disposition = dm.DispositionId;
                    vmSub.CreationDate = dm.CreationDate;
                    vmSub.ComponentScrapValue = dm.scrapValue?.ReasonCode ?? null;
                    vmSub.ScrapComment = dm.scrapValue?.Comment ?? null;
                    // The same -1 to 1 rule as for current subcomponents applies here.
                    vmSub.PreviousDisposition = vmSub.Disposition == -1 ? (byte)1 : vmSub.Disposition;
                    vmSub.CurrentLocation = new ComponentLocationViewModel
                                                  {
                                                      ComponentId = dm.componentID,
                                                      TimeIn = dm.location?.TimeIn ?? null,
                                                      TimeOut = dm.location?.TimeOut ?? null,
                                                      Status = dm.location?.Status ?? null,
                                                      Location =  vmSub.AllLocations.FirstOrDefault(l => l.LocationId == dm.location?.LocationId)
                    };

                    // As above, NewLocation is a separate instance from CurrentLocation.
                    vmSub.NewLocation = new ComponentLocationViewModel()
                    {
                        ComponentId = dm.componentID,
                        TimeIn = dm.location?.TimeIn ?? null,
                        TimeOut = dm.location?.TimeOut ?? null,
                        Status = dm.location?.Status ?? null,
                        Location = vmSub.AllLocations.FirstOrDefault(l => l.LocationId == dm.location?.LocationId)
                    };

                    // Demounted components get element values, locations and scrap data the same
                    // way as current ones. Notes, recalls, customer and shipment details are not
                    // set on this path.
                    foreach (ElementViewModel elem in vmSub.Elements)
                    {
                        tempElement dmElement = elements.FirstOrDefault(e => e.ComponentID == dm.componentID && e.ElementID == elem.ElementId);
                        elem.Value = dmElement?.Value;
                    }

                    if (vmSub is MountedComponentViewModel)
                    {
                        // Unlike the current-subcomponent path, this takes the first mount row for
                        // the component in list order, with no sort by MountTimeStamp.
                        tempMountData md = mountdatas.FirstOrDefault(m => m.ComponentID == dm.componentID);

                        (vmSub as MountedComponentViewModel).MountData = (md != null)
                                                                            ? new MountData
                                                                              {
                                                                                  Id = md.Id,
                                                                                  AarShopCode = md.AARShopCode,
                                                                                  MachineNumber = md.MachineNumber,
                                                                                  MachineName = md.MachineName,
                                                                                  Operator = md.Operator,
                                                                                  Shift = md.Shift ?? 0,
                                                                                  SequenceNumber = md.SequenceNumber ?? 0,
                                                                                  AarMaxForce = md.MaximumForce ?? 0,
                                                                                  AarMinForce = md.MinimumForce ?? 0,
                                                                                  LubricationType = md.LubricationType,
                                                                                  Misfit = (MisfitCode?) md.Misfit ?? 0,
                                                                                  MountTimestamp = md.MountTimeStamp,
                                                                                  ChartData = md.ChartData,
                                                                                  SpikeStartForce = md.SpikeStartForce,
                                                                                  PeakForce = md.PeakForce,
                                                                                  Remount = md.Remount,
                                                                                  Reviewers = md.ReviewedBy.Select(r => r.Reviewer).ToArray(),
                                                                                  Comment = md.Comment
                                                                              }
                                                                            : null;
                        (vmSub as MountedComponentViewModel).DemountData = new DemountData()
                                                                                  {
                                                                                      Id = dm.id,
                                                                                      AarShopCode = dm.AARShopCode,
                                                                                      MachineNumber = dm.MachineNumber,
                                                                                      MachineName = dm.MachineName,
                                                                                      Comment = dm.Comment,
                                                                                      Disposition = (ViewModels.DemountDisposition?) dm.Disposition,
                                                                                      MountId = dm.MountId,
                                                                                      Operator = dm.Operator,
                                                                                      Timestamp = dm.DemountDate,
                                                                                      Position = (Int16) vmSub.ComponentIndex
                                                                                  };
                        // Set the Last Modified Date from the Database
                        vmSub.LastModified = dm.LastModified;
                    }

                    // The loaded and no-edits flags are set last, the same as for current
                    // subcomponents.
                    vmSub.HasData = true;
                    vmSub.HasEdits = false;
                }
            }
        }

        #region IAssemblyService Implementation

        /// <summary>
        /// Return an Assembly by Component ID. Does NOT return Demounted components as subcomponents.
        /// </summary>
        public AssemblyViewModel Find(object keyValue)
        {
            // keyValue must be a boxed Guid, because the cast inside the filter expects one. Each
            // call opens and disposes its own context.
            using (LORRANIA6Entities ctx = Database.getEntities())
            {
                IQueryable<Assembly> query = ctx.Assemblies.Where(a => a.ComponentID == (Guid)keyValue);
                var results = CreateAssemblyViewModel(query);
                // The null-conditional call gives null when CreateAssemblyViewModel returns null,
                // and FirstOrDefault gives null when nothing matches.
                return results?.FirstOrDefault();
            }
        }

        public IEnumerable<AssemblyViewModel> Find(IEnumerable<Guid> ids)
        {
            using (LORRANIA6Entities ctx = Database.getEntities())
            {
                // The whole id collection is used inside the query with Contains. The result
                // sequence is returned exactly as CreateAssemblyViewModel produces it, without
                // being copied into a list here.
                IQueryable<Assembly> query = ctx.Assemblies.Where(a => ids.Contains(a.ComponentID));
                var results = CreateAssemblyViewModel(query);
                return results;
            }
        }

        /// <summary>
        /// Get a component using its CID (Institutional Memory ID). The earliest created will be returned.
        /// </summary>
        public AssemblyViewModel FindByCid(string cid)
        {
            using (LORRANIA6Entities ctx = Database.getEntities())
            {
                // Sorting by the component's CreationDate in ascending order makes FirstOrDefault
                // below pick the earliest created match.
                IQueryable<Assembly> query = ctx.Assemblies.Where(a => a.Component.CID == cid)
                                                .OrderBy(a => a.Component.CreationDate);
                var results = CreateAssemblyViewModel(query);
                return results?.FirstOrDefault();
            }
        }

        /// <summary>
        /// Return an Assembly with a matching WipId in the given ShopCode OR having a Component with a matching WipId,
        /// ordered by whether it is in Step 1 and then newest first.
        /// </summary>
        public AssemblyViewModel FindByWipid(string aarShopCode, string wipId)
        {
            using (LORRANIA6Entities ctx = Database.getEntities())
            {
                // The shop code must match. The WipId can sit on the assembly's own component or
                // on any direct subcomponent. Sorting on DispositionId == 0 puts false before
                // true, so assemblies with a non-zero disposition come first, and the newest
                // CreationDate comes first within each group.
                IQueryable<Assembly> query = ctx.Assemblies.Where(a => a.Component.AARShopCode == aarShopCode &&
                                                                       (a.Component.WipIds.Any(w => w.WipId == wipId) ||
                                                                        a.AssemblySubcomponents.Any(s => s.Component.WipIds.Any(w => w.WipId == wipId)))
                                                 ).OrderBy(a => a.Component.DispositionId == 0)
                                                  .ThenByDescending(a => a.Component.CreationDate);

                var results = CreateAssemblyViewModel(query);
                return results?.FirstOrDefault();
            }
        }

        /// <summary>
        /// Return a collection of Assemblies with a WipId in the database in the given shop code OR a Component with a matching WipId.
        /// </summary>
        public IEnumerable<AssemblyViewModel> GetByWipId(string aarShopCode, string wipId)
        {
            using (LORRANIA6Entities ctx = Database.getEntities())
            {
                // This search goes one level deeper than FindByWipid. It also matches WipIds on
                // the subcomponents of any subcomponent that is itself an assembly. No ordering is
                // applied.
                IQueryable<Assembly> query = ctx.Assemblies.Where(a => a.Component.AARShopCode == aarShopCode &&
                                                                       (a.Component.WipIds.Any(w => w.WipId == wipId) ||
                                                                        a.AssemblySubcomponents.Any(s => s.Component.WipIds.Any(w => w.WipId == wipId)) ||
                                                                        a.AssemblySubcomponents.Any(s => s.Component.Assembly.AssemblySubcomponents.Any(s2 => s2.Component.WipIds.Any(w => w.WipId == wipId))))
                                                 );

                return CreateAssemblyViewModel(query);
            }
        }

        /// <summary>
        /// Return all Assemblies that have been shipped on a specific shipment.
        /// </summary>
        public IEnumerable<AssemblyViewModel> GetByShipmentId(Guid shipmentId)
        {
            using (LORRANIA6Entities ctx = Database.getEntities())
            {
                // This matches assemblies whose own component has a shipment detail row for
                // shipmentId. CreateAssemblyViewModel is called with true here.
                IQueryable<Assembly> query = ctx.Assemblies.Where(a => a.Component.ShipmentDetails.Any(sd => sd.ShipmentID == shipmentId));
                return CreateAssemblyViewModel(query, true);
            }
        }

        /// <summary>
        /// Get a component Id (Guid) using a CID (Institutional Memory ID).
        /// </summary>
        public Guid? GetIdByCid(string cid)
        {
            using (LORRANIA6Entities ctx = Database.getEntities())
            {
                // FirstOrDefault runs without an ordering, so when several assemblies share a CID
                // the returned id is not guaranteed to be the earliest one, unlike FindByCid. The
                // result is null when nothing matches.
                return ctx.Assemblies.FirstOrDefault(a => a.Component.CID == cid)?.ComponentID;
            }
        }

        /// <summary>
        /// Return an Assembly by Component ID which includes demounted components as sub-components.
        /// </summary>
        public AssemblyViewModel FindWithDemounted(object keyValue)
        {
            using (LORRANIA6Entities ctx = Database.getEntities())
            {
                // The key is unboxed before the query is built, so a value that is not a Guid
                // fails here, before any database work.
                var id = (Guid)keyValue;
                IQueryable<Assembly> query = ctx.Assemblies.Where(a => a.ComponentID == id);
                // Passing true is the difference from Find(object) in this file.
                var result = CreateAssemblyViewModel(query, true)?.FirstOrDefault();
                return result;
            }
        }

        /// <summary>
        /// Return the N most recently modified AssemblyViewModels. Use when listing out past assemblies in the UI.
        /// </summary>
        /// <param name="shopCode">The shop code.</param>
        /// <param name="counter">The number. If this is zero or negative, then the default will be 10.</param>
        public IEnumerable<AssemblyViewModel> FindMostRecent(string shopCode, int counter)
        {
            // Any count of zero or less becomes 10. For example, -5 gives Take(10), while 25 gives
            // Take(25).
            if (counter <= 0) counter = 10;
            using (LORRANIA6Entities ctx = Database.getEntities())
            {
                // order by descending to get the most recently modified items
                IQueryable<Assembly> query = ctx.Assemblies.Where(a => a.Component.AARShopCode == shopCode)
                                                .OrderByDescending(c => c.Component.LastModified)
                                                .Take(counter);
                // ToList forces the sequence into a list before the using block disposes the
                // context.
                return CreateAssemblyViewModel(query).ToList();
            }
        }
        #endregion
    }
}
