/*
 * Creates, updates, reads and deletes shipment records through Entity Framework contexts from
 * Database.getEntities(), converting between Shipment entities and ShipmentViewModel objects.
 * Every data method opens and disposes its own context. Saving fills in or clears the completion
 * and review user and time fields, depending on how the requested status differs from the stored
 * one. Deleting an inbound shipment removes its detail rows first, then deletes each linked
 * component through the recursive RemoveSubComponent, which uses separate contexts. Reads go
 * through GetShipmentViewModel, and GetNextWipId works out the next numbered WIP id for a load.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Text.RegularExpressions;
using BRIRAVIK.Data;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Common.Exceptions;

namespace BRIRAVIK.Services.CommonServices.Implementations
{
    public partial class DbShipmentService : IShipmentService, BRIRAVIK.Services.Services.Interfaces.ISearchService
    {
        /// <summary>
        /// Read from the "HoursOffset" setting when the service is built; it is 0 when the setting
        /// is absent.
        /// </summary>
        private int _offsetHours;
        /// <summary>
        /// The shop code given at construction; it stays fixed for the life of this instance.
        /// </summary>
        private string _shopCode;
        private List<BRIRAVIK.Services.Search.FieldDefinitionGroup> _availableFields;
        private List<ShipmentTypeBusinessRule> _ruleShipmentsStore;

        /// <summary>
        /// SetAvailableFields runs before the offset is read, so it cannot rely on _offsetHours.
        /// </summary>
        public DbShipmentService(string shopCode)
        {
            _shopCode = shopCode;
            SetAvailableFields();
            _offsetHours = Settings.GetInt("HoursOffset", 0);
        }

        /// <summary>
        /// The parameterless form uses the signed-in user's shop code, so it needs a current user.
        /// </summary>
        public DbShipmentService() : this(Security.CurrentUser.AARShopCode)
        {
        }

        /// <summary>
        /// Inserts the shipment when no stored row matches its Id, otherwise updates that row;
        /// returns true whenever no exception is thrown. The completion and review fields are
        /// adjusted on the passed view model itself, so the caller sees the new stamps.
        /// </summary>
        public bool SaveShipment(ShipmentViewModel shipment, string userName = null)
        {

            using (LORRANIA6Entities db = Database.getEntities())
            {
                // A null Id makes the predicate false, so a shipment without an Id always becomes
                // a new row.
                var shipmentInDb = db.Shipments.FirstOrDefault(s => s.Id == shipment.Id && shipment.Id != null);

                if (shipmentInDb == null)
                {
                    // Direction is set only when the row is created; a later save with a different
                    // direction leaves the stored direction unchanged.
                    shipmentInDb = new Shipment
                    {
                        Direction = (BRIRAVIK.Data.ShipmentDirection)(short)shipment.Direction,
                        ShipmentTypeName = shipment.ShipmentType
                    };
                    db.Shipments.Add(shipmentInDb);
                }

                // Both statuses are compared as nullable numbers, so stamps change only when the
                // numeric status actually differs.
                if ((short?)shipment.Status != (int?)shipmentInDb.Status)
                {
                    // From Incomplete, moving to Completed stamps completion only, and moving
                    // straight to Reviewed stamps both completion and review with the same user
                    // and the current time.
                    if (shipmentInDb.Status == BRIRAVIK.Data.ShipmentStatus.Incomplete)
                    {
                        if (shipment.Status == BRIRAVIK.Services.ViewModels.ShipmentStatus.Completed)
                        {
                            // The explicit userName wins; the signed-in user is used only when it
                            // is null.
                            shipment.CompletedBy = userName ?? Security.CurrentUser.Username;
                            shipment.DateCompleted = DateTimeOffset.Now;
                        }
                        else if (shipment.Status == BRIRAVIK.Services.ViewModels.ShipmentStatus.Reviewed)
                        {
                            shipment.CompletedBy = userName ?? Security.CurrentUser.Username;
                            shipment.DateCompleted = DateTimeOffset.Now;
                            shipment.ReviewedBy = userName ?? Security.CurrentUser.Username;
                            shipment.DateReviewed = DateTimeOffset.Now;
                        }
                    }
                    else if (shipmentInDb.Status == BRIRAVIK.Data.ShipmentStatus.Complete)
                    {
                        if (shipment.Status == BRIRAVIK.Services.ViewModels.ShipmentStatus.Created)
                        {
                            shipment.CompletedBy = null;
                            shipment.DateCompleted = null;
                        }
                        else if (shipment.Status == BRIRAVIK.Services.ViewModels.ShipmentStatus.Reviewed)
                        {
                            shipment.ReviewedBy = userName ?? Security.CurrentUser.Username;
                            shipment.DateReviewed = DateTimeOffset.Now;
                        }
                    }
                    else if (shipmentInDb.Status == BRIRAVIK.Data.ShipmentStatus.Reviewed)
                    {
                        if (shipment.Status == BRIRAVIK.Services.ViewModels.ShipmentStatus.Completed)
                        {
                            shipment.ReviewedBy = null;
                            shipment.DateReviewed = null;
                        }
                        else if (shipment.Status == BRIRAVIK.Services.ViewModels.ShipmentStatus.Created)
                        {
                            shipment.CompletedBy = null;
                            shipment.DateCompleted = null;
                            shipment.ReviewedBy = null;
                            shipment.DateReviewed = null;
                        }
                    }
                }

                // Every field is copied from the view model, including the stamps adjusted above,
                // so a stamp the caller left empty is written as null. The enum casts pass through
                // short because the entity and view model enums are separate types.
                shipmentInDb.ShippingMethod = (BRIRAVIK.Data.ShippingMethod)(short)shipment.ShippingMethod;
                shipmentInDb.AarShopCode = shipment.AarShopCode;
                shipmentInDb.BillOfLading = shipment.BillOfLading;
                shipmentInDb.CarrierId = shipment.CarrierId;
                shipmentInDb.Comment = shipment.Comment;
                shipmentInDb.CompletedBy = shipment.CompletedBy;
                shipmentInDb.DateCompleted = shipment.DateCompleted;
                shipmentInDb.AccountId = shipment.AccountId;
                shipmentInDb.AccountLocationId = shipment.AccountLocationId;
                shipmentInDb.LoadNumber = shipment.LoadNumber;
                shipmentInDb.OrderNumber = shipment.OrderNumber;
                shipmentInDb.ReviewedBy = shipment.ReviewedBy;
                shipmentInDb.DateReviewed = shipment.DateReviewed;
                shipmentInDb.Status = (BRIRAVIK.Data.ShipmentStatus?) shipment.Status;
                shipmentInDb.TrailerNumber = shipment.TrailerNumber;
                shipmentInDb.ShipmentTypeName = shipment.ShipmentType;

                // This SaveChanges overload takes the acting user name, and the same fallback to
                // the current user applies.
                db.SaveChanges(userName ?? Security.CurrentUser.Username);

                return true;
            }
        }

        /// <summary>
        /// Deletes the component with the given id and all rows that depend on it. When the id
        /// belongs to an assembly, its subcomponents are removed first, each by a recursive call
        /// with its own context. Each call saves once more at the end.
        /// </summary>
        private void RemoveSubComponent(Guid id)
        {
            using (LORRANIA6Entities db = Database.getEntities())
            {
                var assembly =
                    db.Assemblies.FirstOrDefault(
                        a => a.ComponentID == id);
                // The plain component is looked up as well, but it is used only when no assembly
                // has this component id.
                var component = db.Components.FirstOrDefault(c => c.ID == id);
                if (assembly != null)
                {
                    // Need to recursively delete sub-assemblies/components!.
                    var subAssemblies = assembly.AssemblySubcomponents.ToList();
                    foreach (var subAssembly in subAssemblies)
                    {
                        var subAssemblyId = subAssembly.ComponentID;
                        // The link row is removed and saved before recursing, so the nested call's
                        // new context no longer finds the child attached to this assembly.
                        db.AssemblySubcomponents.Remove(subAssembly);
                        db.SaveChanges(Security.CurrentUser.Username);
                        RemoveSubComponent(subAssemblyId);
                    }

                    if (assembly.Component.ComponentElements.Any())
                        db.ComponentElements.RemoveRange(assembly.Component.ComponentElements);

                    if (assembly.Component.WipIds.Any())
                        db.ComponentWipIds.RemoveRange(assembly.Component.WipIds);

                    if (assembly.Component.ComponentRecalls.Any())
                        db.ComponentRecalls.RemoveRange(assembly.Component.ComponentRecalls);

                    if (assembly.Component.Notes != null)
                        db.ComponentNotes.RemoveRange(assembly.Component.Notes);

                    if (assembly.Component.Scrap.Any())
                        db.ComponentScraps.RemoveRange(assembly.Component.Scrap);

                    if (assembly.Component.ShipmentDetails.Any())
                        db.ShipmentDetails.RemoveRange(assembly.Component.ShipmentDetails);

                    if (assembly.Component.ComponentInventory != null)
                        db.ComponentInventories.Remove(assembly.Component.ComponentInventory);

                    if (assembly.DemountDatas.Any())
                        db.DemountDatas.RemoveRange(assembly.DemountDatas);

                    if (assembly.MountDatas.Any())
                        db.MountDatas.RemoveRange(assembly.MountDatas);

                    // Snapshot subcomponent rows are removed before their snapshots; with no
                    // snapshots the range is empty and nothing is removed.
                    db.AssemblySnapshot_Components.RemoveRange(assembly.Snapshots.SelectMany(s => s.Subcomponents));

                    if (assembly.Snapshots.Any())
                        db.AssemblySnapshots.RemoveRange(assembly.Snapshots);

                    if (assembly.WorkOrderDetails.Any())
                        db.WorkOrderDetails.RemoveRange(assembly.WorkOrderDetails);


                    // Sub-inspections are removed before the inspections that own them.
                    if (assembly.AssemblyInspections.Any())
                        db.AssemblyInspectionSubInspections.RemoveRange(assembly.AssemblyInspections.SelectMany(si => si.AssemblyInspectionSubInspections));

                    if (assembly.AssemblyInspections.Any())
                        db.AssemblyInspections.RemoveRange(assembly.AssemblyInspections);

                    db.AssemblySubcomponents.RemoveRange(assembly.AssemblySubcomponents);
                    // The component and then the assembly go last, after every dependent row has
                    // been queued for removal.
                    if (assembly.Component != null)
                        db.Components.Remove(assembly.Component);

                    db.Assemblies.Remove(assembly);
                }
                else if (component != null)
                {
                    // A plain component is first detached from whatever assembly holds it as a
                    // subcomponent.
                    var assemblySub =
                        db.AssemblySubcomponents.FirstOrDefault(
                            c => c.ComponentID == component.ID);
                    if (assemblySub != null)
                    {
                        db.AssemblySubcomponents.Remove(assemblySub);
                    }
                    //// Just a component - delete it
                    if (component.ComponentElements.Any())
                        db.ComponentElements.RemoveRange(component.ComponentElements);

                    if (component.WipIds.Any())
                        db.ComponentWipIds.RemoveRange(component.WipIds);

                    if (component.ComponentQueues.Any())
                        db.ComponentQueues.RemoveRange(component.ComponentQueues);

                    if (component.Notes.Any())
                        db.ComponentNotes.RemoveRange(component.Notes);

                    if (component.Scrap.Any())
                        db.ComponentScraps.RemoveRange(component.Scrap);

                    if (component.ComponentInspections.Any())
                        db.ComponentInspectionElements.RemoveRange(component.ComponentInspections.SelectMany(i => i.ComponentInspectionElements));

                    if (component.ComponentInspections.Any())
                        db.ComponentInspections.RemoveRange(component.ComponentInspections);

                    if (component.ComponentInventory != null)
                        db.ComponentInventories.Remove(component.ComponentInventory);

                    if (component.AssemblySnapshot_Components.Any())
                        db.AssemblySnapshot_Components.RemoveRange(component.AssemblySnapshot_Components);

                    if (component.ShipmentDetails.Any())
                        db.ShipmentDetails.RemoveRange(component.ShipmentDetails);

                    db.Components.Remove(component);
                }

                // One save commits every removal queued in this context for this id.
                db.SaveChanges(Security.CurrentUser.Username);
            }
        }

        /// <summary>
        /// Returns false when no shipment has this id and throws DataConflictException when the
        /// shipment is not Incomplete. Otherwise it deletes the shipment and returns true.
        /// </summary>
        public bool DeleteShipment(Guid shipmentId)
        {
            using (LORRANIA6Entities db = Database.getEntities())
            {
                var shipment = db.Shipments.FirstOrDefault(s => s.Id == shipmentId);

                if (shipment == null)
                {
                    return false;
                }

                if (shipment.Status != BRIRAVIK.Data.ShipmentStatus.Incomplete)
                {
                    throw new DataConflictException("Only Incomplete shipments can be deleted");
                }

                if (shipment.ShipmentDetails.Any())
                {
                    // Only inbound shipments have their detail rows and components removed here.
                    // For other directions the shipment row is removed with nothing else deleted
                    // first.
                    if (shipment.Direction == BRIRAVIK.Data.ShipmentDirection.Inbound)
                    {
                        //delete all assemblies that are inbound
                        var componentElementsToDelete = shipment.ShipmentDetails.ToList();
                        var componentIds = new List<Guid>();

                        foreach (var component in componentElementsToDelete)
                        {
                            // The detail is removed and saved in this context first; afterwards
                            // RemoveSubComponent saves in a separate context, including removing
                            // the component's remaining shipment details.
                            componentIds.Add(component.Component.ID);
                            db.ShipmentDetails.Remove(component);
                        }

                        // The detail removals are saved before RemoveSubComponent runs, because
                        // each of those calls works in its own context.
                        db.SaveChanges(Security.CurrentUser.Username);

                        foreach (var componentId in componentIds)
                        {
                            // Each component is deleted in its own context and saved there, one at
                            // a time.
                            RemoveSubComponent(componentId);
                        }
                    }
                }

                // The shipment row is removed only after the detail rows.
                db.Shipments.Remove(shipment);

                db.SaveChanges(Security.CurrentUser.Username);

                return true;
            }
        }

        /// <summary>
        /// Returns null when no shipment has this id.
        /// </summary>
        public ShipmentViewModel GetShipment(Guid shipmentId)
        {
            using (LORRANIA6Entities db = Database.getEntities())
            {
                var data = db.Shipments.Where(s => s.Id == shipmentId);
                var shipment = GetShipmentViewModel(data).FirstOrDefault();
                return shipment;
            }
        }

        /// <summary>
        /// Finds the highest WIP id for the load and returns the next number, keeping the
        /// zero-padded width. For example, with "L1-9" and "L1-10" stored, ordering by length puts
        /// "L1-10" first, which gives "L1-11"; "L1-007" gives "L1-008", and "L1-99" gives "L1-100".
        /// </summary>
        public string GetNextWipId(string loadNumber)
        {
            using (var db = Database.getEntities())
            {
                var wipPrefix = loadNumber + "-";
                // Sorting by length first makes longer digit runs rank above shorter ones, so "10"
                // beats "9" even though it sorts lower as a string.
                var latestWip = db.ComponentWipIds.OrderByDescending(w => w.WipId.Length).ThenByDescending(w => w.WipId).FirstOrDefault(w => w.WipId.StartsWith(wipPrefix))?.WipId;

                // With no existing WIP id for this load, numbering starts at 1.
                if (latestWip == null)
                {
                    return $"{loadNumber}-1";
                }

                // The pattern is anchored and the load number escaped, so only "<load>-" followed
                // by digits matches. A suffix such as "L1-5A" fails and restarts numbering at
                // "L1-1".
                var regex = new Regex("^(?<loadNumber>" + Regex.Escape(loadNumber ?? string.Empty) + "-)(?<number>\\d*)$");
                var match = regex.Match(latestWip);

                if (!match.Success)
                {
                    return $"{loadNumber}-1";
                }

                var existingLoadHandle = match.Groups["loadNumber"].Value;
                var existingWip = match.Groups["number"].Value;
                // An empty digit run counts as 0. A run too large for an int makes int.Parse throw
                // OverflowException.
                var wipNumber = string.IsNullOrEmpty(existingWip) ? 0 : int.Parse(existingWip);

                wipNumber++;

                // This is the count of digits in the latest id, so the result is zero-padded to
                // the same width. A larger number just widens: D2 of 100 is "100".
                var numberOfDigits = latestWip.Length - existingLoadHandle.Length;

                return string.Format("{0}{1:D" + numberOfDigits + "}", existingLoadHandle, wipNumber);

            }
        }

        /// <summary>
        /// Matches on shop code, load number and direction, and returns the first match or null.
        /// </summary>
        public ShipmentViewModel GetShipment(string aarShopCode, string loadNumber, BRIRAVIK.Services.ViewModels.ShipmentDirection direction)
        {
            using (LORRANIA6Entities db = Database.getEntities())
            {
                var data = db.Shipments.Where(s => s.AarShopCode == aarShopCode && s.LoadNumber == loadNumber && (short)s.Direction == (int)direction);
                var shipment = GetShipmentViewModel(data).FirstOrDefault();
                return shipment;
            }
        }

        /// <summary>
        /// A null direction, status or search term drops that filter. The search term must equal
        /// the load number exactly.
        /// </summary>
        public IEnumerable<ShipmentViewModel> GetShipments(string aarShopCode, BRIRAVIK.Services.ViewModels.ShipmentDirection? direction, string searchTerm = null,
            BRIRAVIK.Services.ViewModels.ShipmentStatus? status = null)
        {
            using (LORRANIA6Entities db = Database.getEntities())
            {
                var shipments = db.Shipments.Where(
                    s =>
                        s.AarShopCode == aarShopCode && (direction == null || (short)s.Direction == (int)direction.Value) &&
                        (status == null || (short)s.Status == (short)status.Value) &&
                        (searchTerm == null || s.LoadNumber == searchTerm));
                // GetShipmentViewModel is called inside the using block, so the context is still
                // open while the shipments are read.
                var results = GetShipmentViewModel(shipments);
                return results;
            }
        }

        /// <summary>
        /// Reads the shipments with their account, location and carrier names and item counts. The
        /// list is read before returning, while the caller's context is still open.
        /// </summary>
        private List<ShipmentViewModel> GetShipmentViewModel(IQueryable<Shipment> shipments)
        {
            // The first Select runs in the database and pulls in the account, location and carrier
            // names and the detail count in one query. ToList runs that query, and the second
            // Select builds the view models in memory. A missing shipment type or shipping method
            // becomes enum value 0 through GetValueOrDefault.
            return shipments.Select(s => new
            {
                Shipment = s,
                ItemType = (short?)s.ShipmentType.ItemType,
                AccountName = s.Account.Name,
                AccountLocationName = s.AccountLocation.Name,
                CarrierName = s.ShippingCarrier.Name,
                ItemCount = s.ShipmentDetails.Count()
            }).ToList().Select(r => new ShipmentViewModel
            {
                Id = r.Shipment.Id,
                AarShopCode = r.Shipment.AarShopCode,
                LoadNumber = r.Shipment.LoadNumber,
                Direction = (BRIRAVIK.Services.ViewModels.ShipmentDirection)(short)r.Shipment.Direction,
                ItemType = (BRIRAVIK.Services.ViewModels.ShipmentItemType)r.ItemType.GetValueOrDefault(),
                ShipmentType = r.Shipment.ShipmentTypeName,
                Status = (BRIRAVIK.Services.ViewModels.ShipmentStatus?)(short?)r.Shipment.Status,
                BillOfLading = r.Shipment.BillOfLading,
                OrderNumber = r.Shipment.OrderNumber,
                AccountId = r.Shipment.AccountId,
                AccountName = r.AccountName,
                AccountLocationId = r.Shipment.AccountLocationId,
                AccountLocationName = r.AccountLocationName,
                CarrierId = r.Shipment.CarrierId,
                CarrierName = r.CarrierName,
                ShippingMethod = (BRIRAVIK.Services.ViewModels.ShippingMethod)(short)r.Shipment.ShippingMethod.GetValueOrDefault(),
                TrailerNumber = r.Shipment.TrailerNumber,
                Comment = r.Shipment.Comment,
                CreationDate = r.Shipment.CreationDate,
                CompletedBy = r.Shipment.CompletedBy,
                DateCompleted = r.Shipment.DateCompleted,
                ReviewedBy = r.Shipment.ReviewedBy,
                DateReviewed = r.Shipment.DateReviewed,
                ItemCount = r.ItemCount
            }).ToList();
        }
    }
}
