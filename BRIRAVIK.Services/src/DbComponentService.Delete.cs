using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Dynamic.Core;
using ALRATRA.Logging;
using BRIRAVIK.Data;
using BRIRAVIK.Security;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using Database = BRIRAVIK.Data.Database;

namespace BRIRAVIK.Services
{
    public partial class DbComponentService : IComponentService, ISearchService
    {
        /// <summary>
        /// Saves a component with multiple inspections
        /// </summary>
        /// <param name="componentVm"></param>
        /// <param name="inspectionVms"></param>
        /// <returns></returns>
        public bool SaveWithMultipleInspections(ComponentViewModel componentVm, IEnumerable<ComponentInspectionViewModel> inspectionVms)
        {
            using (LORRANIA6Entities db = Database.getEntities())
            {
                Component dbComp = null;
                // The component is saved first because the inspections, the scrap record and the
                // materials all attach to dbComp.
                dbComp = SaveComponent(componentVm, db);
                foreach (var inspectionVm in inspectionVms)
                {
                    // Save the inspections
                    ComponentInspection dbInspection = null;
                    // The returned inspection is not used; the call is made for its effect on
                    // dbComp.
                    dbInspection = SaveComponentInspection(inspectionVm, dbComp);
                }

                // Save scrap reason and mdisposition
                SaveComponentScrap(componentVm, dbComp);

                // Set material id's
                try
                {
                    if (componentVm.Materials != null)
                    {
                        foreach (var componentVmMaterial in componentVm.Materials)
                        {
                            ComponentMaterial dbMaterial =
                                dbComp.ComponentMaterials.FirstOrDefault(
                                    m => m.Id == componentVmMaterial.Id);

                            if (dbMaterial == null)
                            {
                                // New material rows take the first inspection's Id as their
                                // transaction id, or null when no inspections were passed.
                                dbMaterial = new ComponentMaterial
                                {
                                    Component = dbComp,
                                    TransactionId = inspectionVms?.FirstOrDefault()?.Id
                                };
                                dbComp.ComponentMaterials.Add(dbMaterial);
                            }

                            dbMaterial.Component = dbComp;
                            dbMaterial.MaterialId = componentVmMaterial.MaterialId;
                            dbMaterial.Quantity = componentVmMaterial.Quantity;
                        }
                    }
                }
                catch (System.Data.Entity.Core.EntityCommandExecutionException)
                {
                    // Only a missing ComponentMaterials table is tolerated here; the save below
                    // still goes ahead without materials.
                    Logger.LogInfo("Table ComponentMaterials does not exist."); //SQL Table Update required
                }

                // A single SaveChanges commits the component, inspections, scrap and materials
                // together, attributed to the current user.
                db.SaveChanges(CurrentUser.Username);

                // Update the ID back to the component because it may be new
                componentVm.Id = dbComp.ID;
            }

            // The result is always true; a failure surfaces as an exception instead.
            bool savedSuccessfully = true;
            return savedSuccessfully;
        }

        /// <summary>
        /// Removes a component
        /// </summary>
        /// <param name="componentId"></param>
        /// <returns>bool indicating success</returns>
        private bool Delete(Guid componentId)
        {
            using (LORRANIA6Entities db = Database.getEntities())
            {
                // Get our component from the database
                Component dbComp = db.Components.FirstOrDefault(c => c.ID == componentId);
                if (dbComp == null)
                {
                    // An unknown id is reported as false and nothing is changed.
                    return false;
                }

                // Remove tables that have a foreign key on component id
                db.MountDatas.RemoveRange(db.MountDatas.Where(dm => dm.ComponentID == dbComp.ID));
                // Reviewers and chart data are matched through their MountData and queued in the
                // same change set, so the whole cascade is committed together by the single
                // SaveChanges at the end.
                db.MountDataReviewers.RemoveRange(db.MountDataReviewers.Where(md => md.MountData.ComponentID == dbComp.ID));
                db.MountChartDatas.RemoveRange(db.MountChartDatas.Where(md => md.MountData.ComponentID == dbComp.ID));
                db.DemountDatas.RemoveRange(db.DemountDatas.Where(dm => dm.ComponentID == dbComp.ID));

                // This query is only built here and runs when RemoveRange enumerates it further
                // down.
                var subComponentRels = db.AssemblySubcomponents.Where(s => s.ComponentID == dbComp.ID);
                db.AssemblySnapshot_Components.RemoveRange(db.AssemblySnapshot_Components.Where(sn => sn.ComponentId == dbComp.ID));

                // Remove the subcomponent relations
                db.AssemblySubcomponents.RemoveRange(subComponentRels);

                // Remove subcomponents by breaking up similar queues' links
                db.ComponentElements.RemoveRange(dbComp.ComponentElements);
                db.ComponentWipIds.RemoveRange(dbComp.WipIds);
                // ToList copies the queue links first because Remove below changes
                // dbComp.ComponentQueues while it is being enumerated.
                foreach (var queueRel in dbComp.ComponentQueues.ToList())
                {
                    // Get the before and after component in the queue
                    var before =
                        db.ComponentQueues.FirstOrDefault(
                            cq =>
                                cq.ComponentId == queueRel.PreviousComponentId && cq.QueueId == queueRel.QueueId);
                    var after =
                        db.ComponentQueues.FirstOrDefault(
                            cq =>
                                cq.ComponentId == queueRel.NextComponentId && cq.QueueId == queueRel.QueueId);

                    if (before != null)
                    {
                        // Queue entries form a doubly linked list per queue; the neighbours are
                        // joined to each other so removing this component leaves no gap. If either
                        // side is missing, the other side gets a null link and becomes the end of
                        // the list.
                        before.NextComponentId = after?.ComponentId;
                    }
                    if (after != null)
                    {
                        after.PreviousComponentId = before?.ComponentId;
                    }

                    // Remove the queue its self
                    db.ComponentQueues.Remove(queueRel);
                }

                db.ComponentNotes.RemoveRange(dbComp.Notes);
                db.ComponentScraps.RemoveRange(dbComp.Scrap);

                db.ComponentLocations.RemoveRange(dbComp.ComponentLocations);
                // Remove the component, undo the inspections.

                db.ComponentInspectionElements.RemoveRange(dbComp.ComponentInspections.SelectMany(i => i.ComponentInspectionElements));
                db.ComponentInspections.RemoveRange(dbComp.ComponentInspections);
                // The inventory row is optional, so it is removed only when present.
                if (dbComp.ComponentInventory != null) db.ComponentInventories.Remove(dbComp.ComponentInventory);
                db.ShipmentDetails.RemoveRange(dbComp.ShipmentDetails);

                // NOTE: Old components might not have component registrations
                try
                {
                    // Any failure while loading or removing the registration is swallowed so that
                    // the rest of the delete still goes ahead.
                    if (dbComp.ComponentRegistration != null)
                    {
                        db.ComponentRegistrations.Remove(dbComp.ComponentRegistration);
                    }
                }
                catch
                {
                    // ignored
                }

                // The component is removed last, after every row that refers to it has been queued
                // for removal.
                db.Components.Remove(dbComp);

                // Save
                db.SaveChanges(CurrentUser.Username);

                return true;
            }
        }

        /// <summary>
        /// Removes a component
        /// </summary>
        /// <param name="component"></param>
        /// <returns>Bool indicating success</returns>
        public bool Delete(ComponentViewModel component)
        {
            // Throws if the view model has no Id, because Value is read on a null nullable.
            return Delete(component.Id.Value);
        }

        /// <summary>
        /// Updates the Elements
        /// </summary>
        /// <param name="component"></param>
        /// <param name="componentVm"></param>
        private void UpdateComponentElements(Component component, ComponentViewModel componentVm)
        {
            // Go through each element and see if we need to add or update it
            foreach (var elem in componentVm.Elements)
            {
                // An empty or null value means the element should no longer be stored, so it is
                // removed instead of being saved blank.
                if (!string.IsNullOrEmpty(elem.Value))
                {
                    // Add or update the element
                    ComponentElement existing =
                        component.ComponentElements.FirstOrDefault(
                            ce => ce.ElementDescription != null && ce.ElementDescription.ElementID == elem.ElementId);
                    // Existing elements are matched only through ElementDescription; a row whose
                    // description is not loaded never matches, so a new row is added for it.
                    if (existing == null)
                    {
                        component.ComponentElements.Add(new ComponentElement()
                        {
                            AARShopCode = component.AARShopCode,
                            ElementID = elem.ElementId,
                            Value = elem.Value
                        });
                        
                    }
                    else
                    {
                        existing.Value = elem.Value;
                    }
                }
                else
                {
                    // This element is no longer valid for this component.
                    ComponentElement todelete =
                        component.ComponentElements.FirstOrDefault(
                            ce => ce.ElementDescription != null && ce.ElementDescription.ElementID == elem.ElementId);
                    if (todelete != null)
                    {
                        component.ComponentElements.Remove(todelete);
                    }
                }
            }
        }

        /// <summary>
        /// Updates inspection elements
        /// </summary>
        /// <param name="inspection"></param>
        /// <param name="inspectionVm"></param>
        private void UpdateInspectionElements(ComponentInspection inspection, ComponentInspectionViewModel inspectionVm)
        {
            // Go through each element and see if we need to add or update it
            foreach (var elem in inspectionVm.Elements)
            {
                // Same add, update or remove rule as for component elements, applied to one
                // inspection's elements.
                if (!string.IsNullOrEmpty(elem.Value))
                {
                    // Add or update the element
                    ComponentInspectionElement existing =
                        inspection.ComponentInspectionElements.FirstOrDefault(
                            ce => ce.ElementDescription != null && ce.ElementDescription.ElementID == elem.ElementId);
                    if (existing == null)
                    {
                        inspection.ComponentInspectionElements.Add(new ComponentInspectionElement()
                        {
                            AARShopCode = inspection.AARShopCode,
                            ElementID = elem.ElementId,
                            Value = elem.Value
                        });
                    }
                    else
                    {
                        existing.Value = elem.Value;
                    }
                }
                else
                {
                    // This element is no longer valid for this component.
                    ComponentInspectionElement todelete =
                        inspection.ComponentInspectionElements.FirstOrDefault(
                            ce => ce.ElementDescription != null && ce.ElementDescription.ElementID == elem.ElementId);
                    if (todelete != null)
                    {
                        inspection.ComponentInspectionElements.Remove(todelete);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the last inspection values for a component for a specific inspection definition
        /// </summary>
        /// <param name="componentId"></param>
        /// <param name="elements"></param>
        /// <param name="definition"></param>
        /// <returns></returns>
        public IEnumerable<InspectionElementViewModel> GetLastInspectionValues(Guid componentId, IEnumerable<InspectionElementViewModel> elements, string definition)
        {
            // Setup the returned structure
            List<InspectionElementViewModel> vms = new List<InspectionElementViewModel>();

            using (LORRANIA6Entities db = Database.getEntities())
            {
                // Get the component
                Component component = db.Components.FirstOrDefault(c => c.ID == componentId);

                // Get the inspection definition elements that we will want to get data for
                ComponentInspectionDefinition definitionDb = db.ComponentInspectionDefinitions.FirstOrDefault(d => d.AARShopCode == component.AARShopCode && d.Name == definition);
                // Only elements flagged LoadPreviousValue in the named definition are filled in.
                // When the definition is not found, every element is returned unchanged.
                var elemsWeWant = definitionDb?.ComponentInspectionDefinition_Elements.Where(e => e.LoadPreviousValue);

                // Get all inspections for the component ordered descending
                var inspections = db.ComponentInspections.Where(i => i.ComponentID == componentId).OrderByDescending(i => i.Timestamp);

                // Select the most recent version of each element (keep in mind that an inspection can have an element that is no longer valid.)
                var mostRecentElements = inspections.SelectMany(i => i.ComponentInspectionElements).OrderByDescending(e => e.ComponentInspection.Timestamp).ToList();

                // Return the concatenated inspection elements and view models
                foreach (InspectionElementViewModel element in elements)
                {
                    // Check if the element is one we want to load from a previous inspection
                    if (elemsWeWant != null && elemsWeWant.Any(e => e.ElementID == element.ElementId))
                    {
                        // Get the most recent value of this element
                        var elemInspection = mostRecentElements.FirstOrDefault(e => e.ElementID == element.ElementId);
                       
                        // Add the element to the return when we have one.
                        if (elemInspection != null)
                        {
                            // The passed-in view model is updated in place as well as returned.
                            element.Value = elemInspection.Value;
                        }
                    }
                    // Every input element is returned whether or not a previous value was found.
                    vms.Add(element);
                }
            }

            return vms;
        }

        /// <summary>
        /// Gets a set of an inspection of the specified type
        /// </summary>
        /// <param name="componentId"></param>
        /// <returns></returns>
        public IEnumerable<HistoryInspection> GetInspections(Guid componentId)
        {
            var ret = new List<HistoryInspection>();

            using (LORRANIA6Entities db = Database.getEntities())
            {
                // The related data is loaded eagerly because the history objects are built from it
                // after this context is disposed.
                var inspections = db.ComponentInspections.Include("AssemblyInspectionSubInspections")
                    .Include("ComponentInspectionDefinition").Include("ComponentInspectionElements").Include("ComponentInspectionElements.ElementDescription").Where(i => i.ComponentID == componentId).OrderByDescending(i => i.Timestamp);

                foreach (ComponentInspection dbInsp in inspections.ToList())
                {
                    // A sub inspection is shown as its parent assembly inspection, so an assembly
                    // appears once for each of its sub inspections on this component.
                    var parent = dbInsp.AssemblyInspectionSubInspections.FirstOrDefault();
                    if (parent != null)
                    {
                        // This inspection is a sub inspection so we need to get the parent.
                        ret.Add(new AssemblyInspectionHistory(parent.AssemblyInspection));
                    }
                    else
                    {
                        ret.Add(new ComponentInspectionHistory(dbInsp));
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Gets the current scrap reason store
        /// </summary>
        private IEnumerable<ComponentScrapReason> ScrapReasonStore
        {
            get
            {
                // The reason list is loaded once per service instance and then kept; later changes
                // in the database are not seen by this instance.
                if (_scrapReasonStore == null)
                {
                    using (LORRANIA6Entities db = Database.getEntities())
                    {
                        _scrapReasonStore = db.ComponentScrapReasons.ToList();
                    }
                }
                return _scrapReasonStore;
            }
        }

        /// <summary>
        /// Gets a list of component scrap reasons for the specified type
        /// </summary>
        /// <param name="componentType"></param>
        /// <returns></returns>
        public IEnumerable<ScrapReason> GetScrapReasons(string componentType)
        {
            // Reasons without a SortOrder sort first, and their ReasonCode is reported as the sort
            // order.
            return ScrapReasonStore?.Where(r => r.ComponentTypeName == componentType).OrderBy(r => r.SortOrder).Select(r => new ScrapReason()
            {
                Code = r.ReasonCode,
                Reason = r.Reason,
                ComponentType = r.ComponentTypeName,
                SortOrder = r.SortOrder ?? r.ReasonCode
            }).ToList();
        }

        /// <summary>
        /// Gets a list of all component scrap reasons
        /// </summary>
        /// <returns></returns>
        public IEnumerable<ScrapReason> GetScrapReasons()
        {
            return ScrapReasonStore?.OrderBy(r => r.SortOrder).Select(r => new ScrapReason()
            {
                Code = r.ReasonCode,
                Reason = r.Reason,
                ComponentType = r.ComponentTypeName,
                SortOrder = r.SortOrder ?? r.ReasonCode
            }).ToList();
        }

        /// <summary>
        /// Gets the current store of dispositions
        /// </summary>
        private IEnumerable<BRIRAVIK.Data.ComponentDisposition> DispositionStore
        {
            get
            {
                // Loaded once per service instance and cached in the same way as the scrap
                // reasons.
                if (_dispositionStore == null)
                {
                    using (LORRANIA6Entities db = Database.getEntities())
                    {
                        _dispositionStore = db.ComponentDispositions.ToList();
                    }
                }
                return _dispositionStore;
            }
        }

        /// <summary>
        /// Gets a list of dispositions for a component type
        /// </summary>
        /// <param name="componentType"></param>
        /// <returns></returns>
        public IEnumerable<BRIRAVIK.Services.ViewModels.ComponentDisposition> GetDispositions(string componentType)
        {
            return DispositionStore?.Where(d => d.ComponentTypeName == componentType)
                                    .Select(d => new BRIRAVIK.Services.ViewModels.ComponentDisposition {ComponentType = d.ComponentTypeName, Code = d.Disposition, Value = d.Value})
                                    .ToList();
        }

        /// <summary>
        /// Gets a list of dispositions applicable to any type of component
        /// </summary>
        /// <returns></returns>
        public IEnumerable<BRIRAVIK.Services.ViewModels.ComponentDisposition> GetDispositions()
        {
            return DispositionStore?.Select(d => new BRIRAVIK.Services.ViewModels.ComponentDisposition { ComponentType = d.ComponentTypeName, Code = d.Disposition, Value = d.Value }).ToList();
        }

        /// <summary>
        /// Gets a list of lubricant types
        /// </summary>
        /// <returns></returns>
        public List<string> GetLubricantTypes()
        {
            // Comma-separated setting; the default gives two types. Entries are not trimmed and
            // empty entries are kept.
            string available = Settings.GetString("LubricationTypes", "WM-10,Linseed Oil");
            return new List<string>(available.Split(new[] {','}));
        }

        internal List<pocoRecall> RecallStore
        {
            get
            {
                // Cached after the first load; the setter lets callers replace or clear the cache.
                if (_recallStore == null)
                {
                    using (BRIRAVIK.Data.LORRANIA6Entities dbEntities = BRIRAVIK.Data.Database.getEntities())
                    {
                        try
                        {
                            _recallStore = dbEntities.Recalls.Select(r => new pocoRecall
                            {
                                Id = r.Id,
                                AddedBy = r.AddedBy,
                                ComponentType = r.ComponentType,
                                Criteria = r.Criteria,
                                DateAdded = r.DateAdded,
                                ExpirationDate = r.ExpirationDate,
                                Reference = r.Reference,
                                Description = r.Description
                            }).ToList();
                        }
                        catch
                        {
                            // If the fuller projection throws, the query is retried without
                            // Description, so recalls loaded this way have no description.
                            _recallStore = dbEntities.Recalls.Select(r => new pocoRecall
                            {
                                Id = r.Id,
                                AddedBy = r.AddedBy,
                                ComponentType = r.ComponentType,
                                Criteria = r.Criteria,
                                DateAdded = r.DateAdded,
                                ExpirationDate = r.ExpirationDate,
                                Reference = r.Reference,

                            }).ToList();
                        }
                    }
                }
                return _recallStore;

            }

            set { _recallStore = value; }
        }
    }
}
