/*
 * Reads and writes component associations with their component and inspection line items,
 * association positions and registrations, each call opening its own short-lived context from
 * Database.getEntities(). Save methods look up a row by id, create it when absent, copy the view
 * model fields onto it, and save with the current user's name passed to SaveChanges. Read methods
 * map entity rows back into AssociationViewModel objects holding ComponentLineItem and
 * InspectionLineItem children. Several readers treat an error message containing "Invalid object
 * name" as a missing table and return null or an empty list instead of throwing.
 * GetAssociationPosition ranks a component among same-type subcomponents of its root assembly,
 * then looks that rank up in a position table cached on first use.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Core;
using System.Linq;
using System.Windows.Documents;
using ALRATRA.Logging;
using BRIRAVIK.Data;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Security;
using BRIRAVIK.Services.ViewModels;
using Database = BRIRAVIK.Data.Database;
using DataInspectionLineItemStatus = BRIRAVIK.Data.AssociationStatus;

namespace BRIRAVIK.Services
{
    public partial class DbAssemblyService : IAssemblyService, ISearchService
    {
        #region IAssemblyService Members
        /// <summary>
        /// Returns true both when the row was deleted and when no row had that id, so a missing
        /// association counts as already deleted; database errors propagate.
        /// </summary>
        public bool DeleteAssociation(AssociationViewModel association)
        {
            using (var context = Database.getEntities())
            {
                var dbAssociation = context.ComponentAssociations.FirstOrDefault(a => a.Id == association.Id);
                if (dbAssociation == null) return true;

                // The child line-item rows are marked for removal in the same SaveChanges call as
                // their parent association.
                context.ComponentAssociation_LineItems.RemoveRange(dbAssociation.LineItems);
                context.ComponentAssociations.Remove(dbAssociation);
                context.SaveChanges(CurrentUser.Username);
                return true;
            }

        }

        /// <summary>
        /// Returns false only for a null argument; otherwise it returns true or throws. ComponentId
        /// is set only when a new row is created, so saving an existing association never moves it
        /// to another component.
        /// </summary>
        public bool SaveAssociation(AssociationViewModel association)
        {
            if (association == null)
                return false;
            using (var context = Database.getEntities())
            {
                var dataItem = context.ComponentAssociations.FirstOrDefault(a => a.Id == association.Id);
                if(dataItem == null)
                {
                    dataItem = new ComponentAssociation() { ComponentId = association.ComponentId };
                    context.ComponentAssociations.Add(dataItem);
                }

                dataItem.Timestamp = association.Timestamp;
                dataItem.StartDate = association.StartDate;
                dataItem.EndDate = association.EndDate;
                dataItem.Status = association.Status;
                dataItem.Response = association.Response;
                // Drops stored line items whose LineItemId is absent from the view model's
                // ItemIds. Example: stored A, B, C and view model B, C, D gives A removed, B and C
                // updated, D added by the loop below. The items leave the navigation collection;
                // RemoveRange is not called on the set here.
                var removeItems = dataItem.LineItems.Where(li => !association.LineItems.Select(vm => vm.ItemId).Contains(li.LineItemId)).ToList();
                foreach (var removeItem in removeItems)
                {
                    dataItem.LineItems.Remove(removeItem);
                }
                // A view model item that is neither a ComponentLineItem nor an InspectionLineItem
                // matches no branch and is ignored.
                foreach (var li in association.LineItems.ToList())
                {
                    var componentLineItem = li as ComponentLineItem;
                    if (componentLineItem != null)
                    {
                        // The match uses both entity type and LineItemId, so a component item and
                        // an inspection item with the same id are kept as separate rows.
                        var dat = dataItem.LineItems.OfType<ComponentAssociation_ComponentLineItems>().FirstOrDefault(x => x.LineItemId == li.ItemId);
                        if (dat == null)
                        {
                            dat = new ComponentAssociation_ComponentLineItems()
                            {
                                LineItemId = componentLineItem.ItemId,
                                ComponentType = componentLineItem.ComponentType,
                                Location = componentLineItem.Location
                            };

                            dataItem.LineItems.Add(dat);
                        }

                        // ComponentType is written only when the row is created, while Location,
                        // Status and Response are refreshed on every save.
                        dat.Location = componentLineItem.Location;
                        dat.Status = componentLineItem.Status;
                        dat.Response = componentLineItem.Response;
                    }
                    else
                    {
                        var inspectionLineItem = li as InspectionLineItem;
                        if (inspectionLineItem != null)
                        {
                            var dat = dataItem.LineItems.OfType<ComponentAssociation_InspectionLineItems>().FirstOrDefault(x => x.LineItemId == li.ItemId);
                            if (dat == null)
                            {
                                dat = new ComponentAssociation_InspectionLineItems()
                                {
                                    LineItemId = inspectionLineItem.ItemId,
                                    InspectionType = inspectionLineItem.InspectionType
                                };

                                dataItem.LineItems.Add(dat);
                            }

                            // InspectionType is likewise fixed at creation; only Status and
                            // Response follow later saves.
                            dat.Status = inspectionLineItem.Status;
                            dat.Response = inspectionLineItem.Response;
                        }
                    }
                }
                context.SaveChanges(CurrentUser.Username);
                // Writes the saved row's id back to the caller's view model, so saving the same
                // view model again updates this row instead of adding another.
                association.Id = dataItem.Id;
                return true;
            }
        }

        /// <summary>
        /// Returns null both for an unknown id and for a missing table; only the outer exception's
        /// message is checked, and any other error is rethrown.
        /// </summary>
        public AssociationViewModel GetAssociation(Guid associationId)
        {
            try
            {
                using (var context = Database.getEntities())
                {
                    var dataItem = context.ComponentAssociations.FirstOrDefault(a => a.Id == associationId);
                    if (dataItem == null)
                        return null;

                    var vmItem = new AssociationViewModel()
                    {
                        Id = dataItem.Id,
                        ComponentId = dataItem.ComponentId,
                        Status = dataItem.Status,
                        Timestamp = dataItem.Timestamp,
                        StartDate = dataItem.StartDate,
                        EndDate = dataItem.EndDate,
                        Response = dataItem.Response
                    };
                    // Component items are appended before inspection items, so the returned list
                    // is grouped by kind whatever order the rows were stored in. Cid is read
                    // through dat.Component while the context is still open.
                    foreach (var dat in dataItem.LineItems.OfType<ComponentAssociation_ComponentLineItems>())
                    {
                        var componentLineItem = new ComponentLineItem()
                        {
                            ItemId = dat.LineItemId,
                            ComponentType = dat.ComponentType,
                            Cid = dat.Component.CID,
                            Location = dat.Location,
                            Status = dat.Status,
                            Response = dat.Response
                        };

                        vmItem.LineItems.Add(componentLineItem);
                    }
                    foreach (var dat in dataItem.LineItems.OfType<ComponentAssociation_InspectionLineItems>())
                    {
                        var inspectionLineItem = new InspectionLineItem()
                        {
                            ItemId = dat.LineItemId,
                            InspectionType = dat.InspectionType,
                            Status = dat.Status,
                            Response = dat.Response
                        };

                        vmItem.LineItems.Add(inspectionLineItem);
                    }

                    return vmItem;
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("Invalid object name"))
                    return null;
                else
                    throw;
            }
        }

        /// <summary>
        /// Probes whether the ComponentAssociations table can be queried; the fetched row is
        /// discarded and any exception at all yields false.
        /// </summary>
        public bool ComponentAssociationAvailable()
        {
            try
            {
                using (var context = Database.getEntities())
                {
                    var test = context.ComponentAssociations.FirstOrDefault();
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Returns an empty list when the component has no associations and null when the table is
        /// missing.
        /// </summary>
        public List<AssociationViewModel> GetAssociationHistory(Guid assemblyId)
        {
            try
            {
                using (var context = Database.getEntities())
                {
                    var availableHistoryItems = new List<AssociationViewModel>();
                    // AsNoTracking skips change tracking because these rows are only read, and
                    // Include loads the line items together with their associations.
                    var dataItems = context.ComponentAssociations.AsNoTracking().Include(a => a.LineItems).Where(a => a.ComponentId == assemblyId).ToList();
                    foreach (var dataItem in dataItems)
                    {
                        var vmItem = new AssociationViewModel()
                        {
                            Id = dataItem.Id,
                            ComponentId = dataItem.ComponentId,
                            Status = dataItem.Status,
                            Timestamp = dataItem.Timestamp,
                            StartDate = dataItem.StartDate,
                            EndDate = dataItem.EndDate,
                            Response = dataItem.Response
                        };
                        foreach (var dat in dataItem.LineItems.OfType<ComponentAssociation_ComponentLineItems>())
                        {
                            var componentLineItem = new ComponentLineItem()
                            {
                                ItemId = dat.LineItemId,
                                ComponentType = dat.ComponentType,
                                Cid = dat.Component.CID,
                                Location = dat.Location,
                                Status = dat.Status,
                                Response = dat.Response
                            };

                            vmItem.LineItems.Add(componentLineItem);
                        }
                        foreach (var dat in dataItem.LineItems.OfType<ComponentAssociation_InspectionLineItems>())
                        {
                            var inspectionLineItem = new InspectionLineItem()
                            {
                                ItemId = dat.LineItemId,
                                InspectionType = dat.InspectionType,
                                Status = dat.Status,
                                Response = dat.Response
                            };

                            vmItem.LineItems.Add(inspectionLineItem);
                        }

                        availableHistoryItems.Add(vmItem);
                    }

                    return availableHistoryItems;
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("Invalid object name"))
                    return null;
                else
                    throw;
            }
        }

        /// <summary>
        /// Selects associations still in the Pending status; DataInspectionLineItemStatus is an
        /// alias of AssociationStatus from the using directives.
        /// </summary>
        public List<AssociationViewModel> GetAssociationsInProcess()
        {
            try
            {
                using (var context = Database.getEntities())
                {
                    var availableAssociations = new List<AssociationViewModel>();
                    var dataItems = context.ComponentAssociations
                        .Where(a => a.Status == DataInspectionLineItemStatus.Pending).ToList();
                    foreach (var dataItem in dataItems)
                    {
                        var vmItem = new AssociationViewModel()
                        {
                            Id = dataItem.Id,
                            ComponentId = dataItem.ComponentId,
                            Status = dataItem.Status,
                            Timestamp = dataItem.Timestamp,
                            StartDate = dataItem.StartDate,
                            EndDate = dataItem.EndDate,
                            Response = dataItem.Response
                        };
                        foreach (var dat in dataItem.LineItems.OfType<ComponentAssociation_ComponentLineItems>())
                        {
                            var componentLineItem = new ComponentLineItem()
                            {
                                ItemId = dat.LineItemId,
                                ComponentType = dat.ComponentType,
                                Cid = dat.Component.CID,
                                Location = dat.Location,
                                Status = dat.Status,
                                Response = dat.Response
                            };

                            vmItem.LineItems.Add(componentLineItem);
                        }
                        foreach (var dat in dataItem.LineItems.OfType<ComponentAssociation_InspectionLineItems>())
                        {
                            var inspectionLineItem = new InspectionLineItem()
                            {
                                ItemId = dat.LineItemId,
                                InspectionType = dat.InspectionType,
                                Status = dat.Status,
                                Response = dat.Response
                            };

                            vmItem.LineItems.Add(inspectionLineItem);
                        }

                        availableAssociations.Add(vmItem);
                    }

                    return availableAssociations;
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("Invalid object name"))
                    return null;
                else
                    throw;
            }
        }

        /// <summary>
        /// Loads positions through the IAssemblyService obtained from ServiceLocator the first time
        /// the field is null and reuses them afterwards; a null result would be fetched again on
        /// the next access.
        /// </summary>
        private IEnumerable<AssociationPosition> AssociationPositions => _associationPositions 
            ?? (_associationPositions = ServiceLocator.Instance.GetService<IAssemblyService>().GetAssociationPositions());

        /// <summary>
        /// Recursively collects direct subcomponents plus those of every nested assembly. Example:
        /// a root holding A and sub-assembly S, where S holds B and C, yields A, S, B, C. Union
        /// drops duplicates under the elements' default equality.
        /// </summary>
        private IEnumerable<ComponentViewModel> GetSubComponents(AssemblyViewModel assembly)
        {
            return assembly.SubComponents.Union(assembly.SubComponents.OfType<AssemblyViewModel>().SelectMany(x => GetSubComponents(x)));
        }

        /// <summary>
        /// The component must have a ParentAssembly; the loop climbs to the topmost ancestor so the
        /// ranking covers the whole assembly tree, not only the immediate parent.
        /// </summary>
        public string GetAssociationPosition(ComponentViewModel component)
        {
            var root = component.ParentAssembly;
            while (root?.ParentAssembly != null)
            {
                root = root.ParentAssembly;
            }

            var subComponents = GetSubComponents(root);

            // total is the number of same-type components across the tree and is used below to
            // form a negative index counted from the end.
            var total = subComponents.Count(s => s.ComponentType == component.ComponentType);

            // Sorts by the parent assembly's ComponentIndex first and then by the component's own
            // ComponentIndex, so the rank follows position within parent order.
            var sortableComponents = subComponents.Where(s => s.ComponentType == component.ComponentType)
                                        .OrderBy(c => c.ParentAssembly?.ComponentIndex).ThenBy(c => c.ComponentIndex).ToList();

            // Zero-based rank in the sorted list, or -1 if the component is not found there.
            var myIndex = sortableComponents.IndexOf(component);

            // First tries a position stored with a negative index counted from the end. Example:
            // with 4 components of this type and myIndex 3, it looks for Index -1, meaning the
            // last one.
            var location = AssociationPositions.FirstOrDefault(l => l.ComponentType == component.ComponentType && l.Index == myIndex - total);

            if (location != null)
                return location.Position;

            // Falls back to the plain zero-based rank, Index 3 in the example above; returns null
            // when neither entry exists.
            location = AssociationPositions.FirstOrDefault(l => l.ComponentType == component.ComponentType && l.Index == myIndex);

            return location?.Position;
        }

        /// <summary>
        /// The projection to AssociationPosition runs in the query, so only type name, index and
        /// location columns are read.
        /// </summary>
        public List<AssociationPosition> GetAssociationPositions()
        {
            try
            {
                using (var context = Database.getEntities())
                {
                    var allLocations = context.ComponentAssociationLocations.Select(l => new AssociationPosition()
                    {
                        ComponentType = l.ComponentTypeName,
                        Index = l.Index,
                        Position = l.Location
                    }).ToList();

                    return allLocations;
                }
            }
            catch (Exception ex)
            {
                // Walks the whole inner-exception chain, because the missing-table message can be
                // wrapped inside outer exceptions; any other failure is rethrown unchanged.
                for (var e = ex; e != null; e = e.InnerException)
                {
                    if (e.Message.Contains("Invalid object name"))
                        return new List<AssociationPosition>();
                }
                throw;
            }
        }
        #endregion

        /// <summary>
        /// Creates or updates the registration row keyed by the component id, copies date, status
        /// and response, and returns true; failures outside the catch below propagate.
        /// </summary>
        public bool SaveRegistration(RegistrationViewModel registration)
        {
            try
            {
                using (var context = Database.getEntities())
                {
                    var dataItem = context.ComponentRegistrations.FirstOrDefault(r => r.ComponentID == registration.Id);
                    if (dataItem == null)
                    {
                        dataItem = new ComponentRegistration() { ComponentID = registration.Id };
                        context.ComponentRegistrations.Add(dataItem);
                    }

                    dataItem.DateRegistered = registration.DateRegistered;
                    dataItem.Status = registration.Status;
                    dataItem.Response = registration.Response;

                    context.SaveChanges(CurrentUser.Username);
                    return true;
                }
            }
            catch (EntityCommandExecutionException) // because table ComponentRegistrations may not be available in the DB yet.
            {
                // Any EntityCommandExecutionException from the first attempt, whatever its cause,
                // leads here and repeats the same write on Registrations keyed by AssemblyID; an
                // exception raised in this fallback propagates to the caller.
                Logger.LogInfo("ComponentRegistrations table does not exist. Falling back to Registrations table");
                
                using (var context = Database.getEntities())
                {
                    var dataItem = context.Registrations.FirstOrDefault(r => r.AssemblyID == registration.Id);
                    if (dataItem == null)
                    {
                        dataItem = new Registration() { AssemblyID = registration.Id };
                        context.Registrations.Add(dataItem);
                    }

                    dataItem.DateRegistered = registration.DateRegistered;
                    dataItem.Status = registration.Status;
                    dataItem.Response = registration.Response;

                    context.SaveChanges(CurrentUser.Username);
                    return true;
                }
            }
        }
    }
}
