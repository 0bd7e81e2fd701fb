/*
 * Turns a query of components into view models for display. One projection reads each component's
 * own fields, recalls, WIP ids, scrap, open location and customer into memory, and a second query
 * reads registrations. Assembly ids go to the assembly service, which builds those view models
 * itself. For the remaining components, shipment details, notes and element values are each loaded
 * in one bulk query and matched to each component in memory. The result lists assemblies first,
 * then the other components in projection order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALRATRA.Logging;
using System.Data.Entity;
using BRIRAVIK.Data;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using ShipmentDirection = BRIRAVIK.Data.ShipmentDirection;
using Database = BRIRAVIK.Data.Database;

namespace BRIRAVIK.Services
{
    public partial class DbComponentService : IComponentService, ISearchService
    {

        /// <summary>
        /// Purpose: Create the componentviewmodel.
        /// </summary>
        /// <param name="components">List of components to create view models for</param>
        /// <returns>List of Component View Models</returns>
        private IEnumerable<ComponentViewModel> CreateComponentViewModel(IQueryable<Component> components)
        {
            // An empty or null query gives an empty list, as the callers read the result as one.
            // Any() runs one database round trip before the main projection.
            if (components == null || !components.Any()) return new List<ComponentViewModel>();
            // Assemblies are added to this list before any plain component, which fixes the order
            // of the result.
            var viewmodels = new List<ComponentViewModel>();
            // The context is disposed at the end of this block. It serves only the shipment, note
            // and element lookups.
            using (var database = Database.getEntities())
            {
                // No-tracking reads keep the loaded entities out of the change tracker, since the
                // data is only copied into view models.
                var noTracking = components.AsNoTracking();

                // ToList runs the whole projection as one query. Every later step reads this
                // in-memory list rather than querying per component. Only the first scrap row is
                // kept, and WIP ids come back ordered by Timestamp.
                var dbc = noTracking.Select(c => new
                {
                    id = c.ID,
                    name = c.ComponentType.Description,
                    AarShopCode = c.AARShopCode,
                    cid = c.CID,
                    disposition = c.DispositionId,
                    creationDate = c.CreationDate,
                    lastModified = c.LastModified,
                    componentType = c.ComponentType.Name,
                    isAssembly = c.ComponentType.SubComponentTypes.Any(),
                    recalls = c.ComponentRecalls.Select(r => new ViewModels.RecallModel
                    {
                        Id = r.RecallId,
                        Reference = r.Recall.Reference,
                        Acknowledged = r.Acknowledged,
                    }).ToList(),
                    wipids = c.WipIds.Select(w => new { w.WipId, w.Timestamp }).OrderBy(w => w.Timestamp).ToList(),
                    scrap = c.Scrap.Select(s => new { s.ReasonCode, s.Comment }).FirstOrDefault(),
                    location = c.ComponentLocations.OrderByDescending(l => l.TimeIn).FirstOrDefault(l => l.TimeOut == null),
                    customer = c.Account != null
                        ? new ViewModels.Customer
                        {
                            Id = c.Account.ID,
                            Name = c.Account.Name,
                            AccountType = (ViewModels.AccountType)c.Account.AccountType,
                            AccountNumber = c.Account.AccountNumber
                        }
                        : null
                }).ToList();

                #region Get Registered components

                // The list starts empty so that, if the query below throws, every component ends
                // up with a null Registration instead of the method failing.
                var registrations = new List<RegistrationViewModel>();
                
                // Any exception from the registration query is caught and discarded, and the empty
                // list stays in place.
                try
                {
                    // This gives one entry per component, with null for each component that has no
                    // registration. The lookup below therefore uses r?.Id.
                    registrations = noTracking.Select(c => c.ComponentRegistration == null
                        ?
                            null
                        :
                            new RegistrationViewModel
                            {
                                Id = c.ID,
                                DateRegistered = c.ComponentRegistration.DateRegistered,
                                Response = c.ComponentRegistration.Response,
                                Status = c.ComponentRegistration.Status
                            }).ToList();
                }
                catch (Exception)
                {
                }

                #endregion Get Registered components

          
                #region Assemblies

                // Start off by adding all Assemblies to our collection
                if (dbc.Any(c => c.isAssembly))
                {
                    // Only the ids are passed on; the assembly service loads and builds these view
                    // models itself, so none of the projected fields above are used for
                    // assemblies.
                    var assemblies =
                        ServiceLocator.Instance.GetService<IAssemblyService>()
                            .Find(dbc.Where(c => c.isAssembly).Select(c => c.id).ToList());

                    // Assemblies go in ahead of the plain components that the loop below adds.
                    viewmodels.AddRange(assemblies);
                }

                #endregion Assemblies

                #region Components
                
                // Get the IDs of all all non-assemblies
                var ids = dbc.Where(c => !c.isAssembly).Select(c => c.id).ToList();
                // When every component is an assembly, the three bulk lookups and the loop are
                // skipped.
                if (!ids.Any()) return viewmodels;

                // Contains on the local id list becomes one SQL IN filter, so all shipment rows
                // for these components arrive in one query. Both directions are loaded, and the
                // loop picks the latest row for each direction.
                var shipmentDetails = database.ShipmentDetails.AsNoTracking()
                    .Where(sd => ids.Contains(sd.ItemID))
                    .Select(s => new
                    {
                        ComponentId = s.ItemID,
                        ShipmentID = s.ShipmentID,
                        Direction = s.Shipment.Direction,
                        Timestamp = s.Timestamp,
                        LoadNumber = s.Shipment.LoadNumber,
                        ItemIndex = s.ItemIndex,
                        CustomerName = s.Shipment.Account != null ? s.Shipment.Account.Name : null,
                        LocationName = s.Shipment.AccountLocation != null ? s.Shipment.AccountLocation.Name : null,
                        Username = s.Username,
                        OrderNumber = s.Shipment.OrderNumber,
                        Comment = s.Shipment.Comment,
                        BillOfLading = s.Shipment.BillOfLading
                    }).ToList();

                // All notes for the batch are read at once and then split by ComponentId inside
                // the loop.
                var componentNotes = database.ComponentNotes.AsNoTracking().Where(n => ids.Contains(n.ComponentId)).Select(
                    n => new NoteViewModel { Id = n.Id, ComponentId = n.ComponentId, Timestamp = n.Timestamp, Username = n.UserName, Note = n.Note }
                    ).ToList();
                
                // Stored element values for the batch, keyed by component id and element id, are
                // matched to each view model's elements below.
                var elements =
                    database.ComponentElements.AsNoTracking()
                        .Where(ce => ids.Contains(ce.ComponentID))
                        .Select(ce => new { ComponentId = ce.ComponentID, ElementId = ce.ElementID, Value = ce.Value })
                        .ToList();

                // The same isAssembly filter as the id list, so every component visited here had
                // its details loaded by the three queries above.
                foreach (var component in dbc.Where(c => !c.isAssembly))
                {
                    // Shop code, component type and index are passed to the constructor and then
                    // assigned again in the initializer.
                    var vm = new ViewModels.ComponentViewModel(component.AarShopCode, _machineNumber, component.componentType, 0, null)
                    {
                        Name = component.name,
                        AarShopCode = component.AarShopCode,
                        Id = component.id,
                        Cid = component.cid,
                        ComponentType = component.componentType,
                        ComponentIndex = 0,
                        WipIds = new System.Collections.ObjectModel.ObservableCollection<string>(component.wipids.OrderBy(w => w.Timestamp).Select(w => w.WipId).ToList()),
                        Notes = new System.Collections.ObjectModel.ObservableCollection<ViewModels.NoteViewModel>(componentNotes.Where(n => n.ComponentId == component.id).ToList()),
                        Disposition = component.disposition,
                        ComponentScrapValue = component.scrap?.ReasonCode,
                        ScrapComment = component.scrap?.Comment,
                        CreationDate = component.creationDate,
                        PreviousDisposition = component.disposition == -1 ? (short)1 : component.disposition,
                        Recalls = component.recalls
                    };

                    // Each note is stamped with its component's Name, which is already set by the
                    // initializer above.
                    foreach (var note in vm.Notes)
                    {
                        note.ComponentName = vm.Name;
                    }

                    // The location chosen is the open one (TimeOut null) with the latest TimeIn.
                    // With no open location every field is null and Location is null. The location
                    // is matched by its id.
                    vm.CurrentLocation = new ComponentLocationViewModel
                    {
                        ComponentId = component.id,
                        TimeIn = component.location?.TimeIn,
                        TimeOut = component.location?.TimeOut,
                        Status = component.location?.Status,
                        Location =
                            vm.AllLocations.FirstOrDefault(l => l.LocationId == component.location?.LocationId)
                    };
                    // NewLocation is a separate object holding the same values as CurrentLocation.
                    // Changing its fields later leaves CurrentLocation unchanged, though both
                    // refer to the same Location entry.
                    vm.NewLocation = new ComponentLocationViewModel
                    {
                        ComponentId = component.id,
                        TimeIn = component.location?.TimeIn,
                        TimeOut = component.location?.TimeOut,
                        Status = component.location?.Status,
                        Location =
                            vm.AllLocations.FirstOrDefault(l => l.LocationId == component.location?.LocationId)
                    };
                    // With no registration for this id, or an empty list after a failed query,
                    // FirstOrDefault gives null.
                    vm.Registration = registrations.FirstOrDefault(r => r?.Id == component.id);

                    // The latest outbound row by Timestamp wins. For example, outbound rows
                    // stamped 5 and 9 give the row stamped 9, and inbound rows are ignored here.
                    var outboundDetail = shipmentDetails.Where(d => d.ComponentId == component.id && d.Direction == ShipmentDirection.Outbound).OrderByDescending(d => d.Timestamp).FirstOrDefault();
                    // With no outbound row, OutboundShipmentDetails is left as the constructor set
                    // it.
                    if (outboundDetail != null)
                    {
                        vm.OutboundShipmentDetails = new ViewModels.ComponentShipmentDetails(outboundDetail.ShipmentID, outboundDetail.LoadNumber, outboundDetail.ItemIndex, outboundDetail.CustomerName, outboundDetail.Timestamp, outboundDetail.Username) { Order = outboundDetail.OrderNumber, BillOfLading = outboundDetail.BillOfLading, Comment = outboundDetail.Comment, LocationName = outboundDetail.LocationName };
                    }

                    // This is the same selection as for outbound, applied to inbound rows. The two
                    // directions are picked independently, so a component can have one, both or
                    // neither.
                    var inboundDetail = shipmentDetails.Where(d => d.ComponentId == component.id && d.Direction == ShipmentDirection.Inbound).OrderByDescending(d => d.Timestamp).FirstOrDefault();
                    if (inboundDetail != null)
                    {
                        vm.InboundShipmentDetails = new ViewModels.ComponentShipmentDetails(inboundDetail.ShipmentID, inboundDetail.LoadNumber, inboundDetail.ItemIndex, inboundDetail.CustomerName, inboundDetail.Timestamp, inboundDetail.Username) { Order = inboundDetail.OrderNumber, BillOfLading = inboundDetail.BillOfLading, Comment = inboundDetail.Comment, LocationName = inboundDetail.LocationName };
                    }

                    // Customer is null when the component had no Account at projection time.
                    vm.Customer = component.customer;

                    // Process the elements
                    // Elements with no stored measurement get a null Value rather than keeping
                    // whatever the view model held.
                    foreach (var elem in vm.Elements)
                    {
                        // Matching uses both ids. For example, element 3 of component 10 takes
                        // only the row with ComponentId 10 and ElementId 3.
                        elem.Value =
                            elements.FirstOrDefault(
                                e => e.ComponentId == vm.Id && e.ElementId == elem.ElementId)?.Value;
                    }

                    // LastModified is copied straight from the database row.
                    vm.LastModified = component.lastModified;
                    // HasEdits is cleared after all assignments, so the freshly loaded model
                    // starts with no edits whatever the setters above did.
                    vm.HasEdits = false;
                    viewmodels.Add(vm);
                }

                #endregion Components
            }

            // Returned after the context is disposed. The view models hold only values already
            // copied out of the queries.
            return viewmodels;
        }
    }
}
