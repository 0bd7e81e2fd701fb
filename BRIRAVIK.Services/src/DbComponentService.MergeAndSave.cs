/*
 * Merges one component record into another and saves component edits, with an optional inspection,
 * through an Entity Framework context that each public method opens and disposes. MergeComponent
 * moves or copies every child collection of the component being removed onto the kept one, deletes
 * the removed component's remaining rows, and commits everything with one SaveChanges. Save runs
 * SaveComponent, then SaveComponentInspection, then the material and scrap updates, all on the
 * same tracked entity, and saves. It saves a second time to give materials made with a new
 * inspection that inspection's Id. GetQueryResults turns a query into numbered result rows by
 * building a dynamic LINQ projection string and reading the projected values back by reflection.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Core;
using System.Diagnostics;
using System.Linq;

using ALRATRA.Logging;

using BRIRAVIK.Data;
using BRIRAVIK.Security;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using System.Linq.Dynamic.Core;



namespace BRIRAVIK.Services
{
    public partial class DbComponentService : IComponentService, ISearchService
    {

        #region Public Methods

        #region Get Component

        /// <summary>
        /// Both components are loaded by Id in a new context. If either Id has no row,
        /// FirstOrDefault yields null and the first collection access throws before anything is
        /// written. Every change below is only tracked until the single SaveChanges at the end, so
        /// an exception part way through leaves the stored data as it was.
        /// </summary>
        public void MergeComponent(ComponentViewModel componentToKeep, ComponentViewModel componentToDelete)
        {
            using (LORRANIA6Entities db = Database.getEntities())
            {
                var componentToKeepInDb = db.Components.FirstOrDefault(c => c.ID == componentToKeep.Id);
                var componentToDeleteInDb = db.Components.FirstOrDefault(c => c.ID == componentToDelete.Id);

                // Change ComponentInspections
                var componentInspections = componentToDeleteInDb.ComponentInspections.ToList();
                // Each navigation collection is copied with ToList first, because removing items
                // from a collection while enumerating it would throw.
                foreach (var c in componentInspections)
                {
                    componentToDeleteInDb.ComponentInspections.Remove(c);
                    // Inspections are moved, not copied: setting both the navigation and
                    // ComponentID points the same row at the kept component.
                    c.Component = componentToKeepInDb;
                    c.ComponentID = componentToKeepInDb.ID;
                    componentToKeepInDb.ComponentInspections.Add(c);
                }

                // Change WipIds
                var wipIds = componentToDeleteInDb.WipIds.ToList();
                foreach (var w in wipIds)
                {
                    componentToDeleteInDb.WipIds.Remove(w);
                    // WIP ids are not moved. A new ComponentWipId with the same WipId and
                    // Timestamp is added under the kept component instead.
                    componentToKeepInDb.WipIds.Add(new ComponentWipId()
                    {
                        WipId = w.WipId,
                        Timestamp = w.Timestamp
                    });
                }

                // Change DemountData
                var demountData = componentToDeleteInDb.DemountDatas.ToList();
                foreach (var d in demountData)
                {
                    componentToDeleteInDb.DemountDatas.Remove(d);
                    // Demount data, mount data and assembly snapshot rows are moved by reassigning
                    // only the Component navigation, and Entity Framework sets the foreign key
                    // when it saves.
                    d.Component = componentToKeepInDb;
                    componentToKeepInDb.DemountDatas.Add(d);
                }

                // Change MountData
                var mountData = componentToDeleteInDb.MountDatas.ToList();
                foreach (var m in mountData)
                {
                    componentToDeleteInDb.MountDatas.Remove(m);
                    m.Component = componentToKeepInDb;
                    componentToKeepInDb.MountDatas.Add(m);
                }

                // Change AssemblySnapshotComponents
                var assemblySnapshotComponents = componentToDeleteInDb.AssemblySnapshot_Components.ToList();
                foreach (var assemblySnapshotComponent in assemblySnapshotComponents)
                {
                    componentToDeleteInDb.AssemblySnapshot_Components.Remove(assemblySnapshotComponent);
                    assemblySnapshotComponent.Component = componentToKeepInDb;
                    componentToKeepInDb.AssemblySnapshot_Components.Add(assemblySnapshotComponent);
                }

                // Change ComponentNote
                var componentNote = componentToDeleteInDb.Notes.ToList();
                // Moved notes are numbered after the kept component's last note, as new notes are.
                short noteId = (short)((componentToKeepInDb.Notes.OrderByDescending(n => n.Id).FirstOrDefault()?.Id ?? 0) + 1);
                // For example, if the kept component has notes 1 to 3 and the removed one has two
                // notes, the moved notes become 4 and 5. Their original Ids are not carried over.
                foreach (var cn in componentNote)
                {
                    componentToDeleteInDb.Notes.Remove(cn);
                    componentToKeepInDb.Notes.Add(new ComponentNote()
                    {
                        Id = noteId++,
                        Timestamp = cn.Timestamp,
                        UserName = cn.UserName,
                        Note = cn.Note
                    });
                }

                // Change Recalls
                var componentRecalls = componentToDeleteInDb.ComponentRecalls.ToList();
                foreach (var cr in componentRecalls)
                {
                    componentToDeleteInDb.ComponentRecalls.Remove(cr);
                    // Recalls are re-created with the same RecallId and Acknowledged flag. The
                    // kept component's own recalls stay as they are.
                    componentToKeepInDb.ComponentRecalls.Add(new ComponentRecall()
                    {
                        RecallId = cr.RecallId,
                        Acknowledged = cr.Acknowledged
                    });
                }

                // Change Scrap
                var componentScrap = componentToDeleteInDb.Scrap.ToList();
                foreach (var cs in componentScrap)
                {
                    componentToDeleteInDb.Scrap.Remove(cs);
                    // Scrap rows are copied field by field, so the kept component ends up with its
                    // own scrap rows plus those of the removed component.
                    componentToKeepInDb.Scrap.Add(new ComponentScrap()
                    {
                        ReasonCode = cs.ReasonCode,
                        Timestamp = cs.Timestamp,
                        MachineNumber = cs.MachineNumber,
                        Operator = cs.Operator,
                        Comment = cs.Comment
                    });
                }

                // Change AssemblySubcomponents
                var assemblySubcomponents = componentToDeleteInDb.AssemblySubcomponents.ToList();
                foreach (var s in assemblySubcomponents)
                {
                    componentToDeleteInDb.AssemblySubcomponents.Remove(s);
                    // Assembly subcomponents, shipment details and queue entries are added to the
                    // context's sets with Component set to the kept entity, rather than to its
                    // collection. The link is made through that navigation when the changes are
                    // saved.
                    db.AssemblySubcomponents.Add(new AssemblySubcomponent()
                    {
                        Assembly = s.Assembly,
                        Component = componentToKeepInDb,
                        ComponentTypeName = s.ComponentTypeName,
                        Position = s.Position
                    });
                }

                // Change ComponentLocations
                var componentLocations = componentToDeleteInDb.ComponentLocations.ToList();
                foreach (var l in componentLocations)
                {
                    componentToDeleteInDb.ComponentLocations.Remove(l);
                    // Locations are copied with TimeIn and TimeOut unchanged, so a location the
                    // removed component had open (TimeOut null) is still open on the kept
                    // component.
                    componentToKeepInDb.ComponentLocations.Add(new ComponentLocation()
                    {
                        LocationId = l.LocationId,
                        Status = l.Status,
                        TimeIn = l.TimeIn,
                        TimeOut = l.TimeOut
                    });
                }

                // Change ShipmentDetails
                var shipmentDetails = componentToDeleteInDb.ShipmentDetails.ToList();
                foreach (var s in shipmentDetails)
                {
                    componentToDeleteInDb.ShipmentDetails.Remove(s);
                    db.ShipmentDetails.Add(new ShipmentDetail
                    {
                        Component = componentToKeepInDb,
                        ItemIndex = s.ItemIndex,
                        ShipmentID = s.ShipmentID,
                        Timestamp = s.Timestamp,
                        Username = s.Username
                    });
                }

                // Change Component Queues
                var componentQueues = componentToDeleteInDb.ComponentQueues.ToList();
                foreach (var cq in componentQueues)
                {
                    componentToDeleteInDb.ComponentQueues.Remove(cq);
                    // NextComponentId and PreviousComponentId are copied unchanged. Queue entries
                    // that belong to other components are not touched here.
                    db.ComponentQueues.Add(new ComponentQueue()
                    {
                        Component = componentToKeepInDb,
                        NextComponentId = cq.NextComponentId,
                        PreviousComponentId = cq.PreviousComponentId,
                        QueueId = cq.QueueId,
                        Timestamp = cq.Timestamp
                    });
                }


                // Delete ComponentRegistration
                if ((componentToDeleteInDb.ComponentRegistration != null))
                {
                    // A component has at most one registration. It is removed and re-created under
                    // the kept component with the same values, unless the kept component has its own.
                    var componentRegistration = componentToDeleteInDb.ComponentRegistration;
                    db.ComponentRegistrations.Remove(componentRegistration);
                    if (componentToKeepInDb.ComponentRegistration == null)
                        db.ComponentRegistrations.Add(new ComponentRegistration()
                        {
                            Component = componentToKeepInDb,
                            CID = componentRegistration.CID,
                            DateRegistered = componentRegistration.DateRegistered,
                            Response = componentRegistration.Response,
                            Status = componentRegistration.Status
                        });

                }

                // Delete ComponentInventory
                if (componentToDeleteInDb.ComponentInventory != null)
                    db.ComponentInventories.Remove(componentToDeleteInDb.ComponentInventory);

                // Delete ComponentElements
                db.ComponentElements.RemoveRange(componentToDeleteInDb.ComponentElements);

                // Delete component
                db.Components.Remove(componentToDeleteInDb);

                // This one call commits every move, copy and deletion above. It passes the current
                // user's name to the context's SaveChanges overload.
                db.SaveChanges(CurrentUser.Username);
            }
        }

        /// <summary>
        /// Builds a projection such as "new (key as Id, sel as Field0, sel as Field1)". Fields for
        /// which GetFieldSelector returns null are left out. For example, with three result fields
        /// where the second has no selector, only the first and third are projected, as Field0 and
        /// Field1. Any exception is written to debug output and the method returns null, not an
        /// empty list.
        /// </summary>
        private List<QueryResultViewModel> GetQueryResults(string componentType, IQueryable whereClause, int startIndex, FieldDefinitionList resultFields, string searchText = null)
        {
            try
            {
                // Build field selectors
                int numFields = 0;
                string selection = "new (" + KeySelector + " as Id ";
                var reportFields = resultFields.Where(f => GetFieldSelector(f.Id, componentType) != null)
                                               .ToList();
                if (reportFields.Any())
                {
                    selection += "," + string.Join(", ", reportFields.Select(f => string.Format("{0} as Field{1}", GetFieldSelector(f.Id, componentType), numFields++)));
                }
                selection += ")";

                // The string overload of Select comes from System.Linq.Dynamic.Core. It parses the
                // projection against the query's element type, and the query runs only when it is
                // enumerated below.
                var selected = whereClause.Select(selection);

                // Row numbers start at 1 and are offset by the page start. For example, startIndex
                // 20 numbers the rows 21, 22 and onward.
                int index = startIndex + 1;
                List<QueryResultViewModel> queryResults = new List<QueryResultViewModel>();
                foreach (var result in selected)
                {
                    Type resultType = result.GetType();

                    // If the key selector projects something other than a Guid, the `as` cast
                    // yields a null id instead of throwing.
                    Guid? id = resultType.GetProperty("Id").GetValue(result) as Guid?;
                    List<Field> fields = new List<Field>();
                    for (int i = 0; i < reportFields.Count; i++)
                    {
                        // The property names here must follow the "Field{n}" pattern used to build
                        // the selection string.
                        object value = resultType.GetProperty(string.Format("Field{0}", i)).GetValue(result);
                        fields.Add(new Field(reportFields[i].Id, value, reportFields[i].FormatString)
                        {
                            Hidden = reportFields[i].Hidden,
                            MatchesSearchCriteria = searchText != null && value != null && value.ToString().Contains(searchText)
                        });
                    }
                    queryResults.Add(new QueryResultViewModel(id, fields)
                    {
                        Index = index
                    });
                    index++;
                }
                return queryResults;
            }
            catch (Exception e)
            {
                Debug.WriteLine(e);
                return null;
            }
        }

        #endregion Get Component

        #region Save Component

        /// <summary>
        /// Returns true whenever it completes. Errors from loading or saving propagate as
        /// exceptions. A missing materials or registration table is only logged.
        /// </summary>
        public bool Save(ComponentViewModel componentVm, ComponentInspectionViewModel inspectionVm = null)
        {
            using (LORRANIA6Entities db = Database.getEntities())
            {
                Component dbComponent = null;
                dbComponent = SaveComponent(componentVm, db);
                ComponentInspection dbInspection = null;
                // This runs after SaveComponent so that the inspection can be attached to the
                // component entity just loaded or created.
                dbInspection = SaveComponentInspection(inspectionVm, dbComponent);

                // Change ComponentMaterials
                List<ComponentMaterial> newMaterials = new List<ComponentMaterial>();
                if (componentVm.Materials != null)
                {
	                try
	                {
	                    // A stored material is removed only if it belongs to this inspection
	                    // (TransactionId equals the inspection's Id) and is absent from the view
	                    // model. Materials of other inspections, or without a TransactionId, are
	                    // kept. With no inspection, nothing is removed.
	                    foreach (var existingMaterial in dbComponent.ComponentMaterials.ToList())
	                    {
	                        if (existingMaterial.TransactionId != null && existingMaterial.TransactionId == inspectionVm?.Id && componentVm.Materials.All(m => m.Id != existingMaterial.Id))
	                        {
	                            db.ComponentMaterials.Remove(existingMaterial);
	                        }
	                    }
	
	                    foreach (var componentVmMaterial in componentVm.Materials)
	                    {
	                        // A view-model material whose Id matches no stored row becomes a new
	                        // row tied to the current inspection. In both cases the Quantity is
	                        // copied over.
	                        var existingMaterial = dbComponent.ComponentMaterials.FirstOrDefault(m => m.Id == componentVmMaterial.Id);
							if (existingMaterial == null)
	                        {
	                            existingMaterial = new ComponentMaterial()
	                            {
	                                Component = dbComponent,
	                                TransactionId = dbInspection?.ID,
	                                MaterialId = componentVmMaterial.MaterialId
	                            };
								// A newly created inspection still has ID Guid.Empty at this
								// point, so its materials are collected and given the real Id
								// after the first save.
								if (dbInspection != null && dbInspection.ID == Guid.Empty)
	                            {
	                                newMaterials.Add(existingMaterial);
	                            }
	                            dbComponent.ComponentMaterials.Add(existingMaterial);
	                        }
	                        existingMaterial.Quantity = componentVmMaterial.Quantity;
	                    }
					}
					catch (EntityCommandExecutionException)
					{
						// ComponentMaterials cannot be saved.  Table doesn't exist.
						Logger.LogInfo("Table ComponentMaterials does not exist.", "Save");
					}
                }

                // Scrap and disposition are applied last, on the same tracked component, before
                // the first save.
                SaveComponentScrap(componentVm, dbComponent);

                // The first save stores the component, the inspection, the materials and the
                // scrap. After it, the entities hold their stored IDs.
                db.SaveChanges(CurrentUser.Username);

                // The saved Ids are written back into the caller's view models, so a later Save
                // call updates these rows instead of creating new ones.
                componentVm.Id = dbComponent.ID;
                if (inspectionVm != null && dbInspection != null)
                {
                    inspectionVm.Id = dbInspection.ID;
                }

                if (newMaterials.Any())
                {
                    foreach (ComponentMaterial cm in newMaterials)
                    {
                        cm.TransactionId = dbInspection.ID;
                    }
                    db.SaveChanges(CurrentUser.Username);
                }
            }
            return true;
        }

        /// <summary>
        /// With a scrap value set, the stored scrap rows are replaced by a single new row, unless a
        /// row with that reason code already exists, in which case nothing changes. For example,
        /// stored reason 3 with a view-model value of 5 leaves one row with reason 5, while a value
        /// of 3 leaves the rows and their comment unchanged. A null value clears every scrap row.
        /// The disposition is always copied.
        /// </summary>
        private void SaveComponentScrap(ComponentViewModel componentVm, Component dbComponent)
        {
            // A component created in this call may have no Scrap collection yet. Creating one here
            // keeps Clear and Add from throwing.
            if (dbComponent.Scrap == null)
            {
                dbComponent.Scrap = new List<ComponentScrap>();
            }
            if (componentVm.ComponentScrapValue != null)
            {
                if (dbComponent.Scrap.All(s => s.ReasonCode != componentVm.ComponentScrapValue))
                {
                    dbComponent.Scrap.Clear();
                    dbComponent.Scrap.Add(new ComponentScrap()
                    {
                        ReasonCode = componentVm.ComponentScrapValue.Value,
                        MachineNumber = _machineNumber,
                        Operator = CurrentUser.Username,
                        Comment = componentVm.ScrapComment
                    });
                }
            }
            else
            {
                dbComponent.Scrap.Clear();
            }
            dbComponent.DispositionId = componentVm.Disposition;
        }

        /// <summary>
        /// Returns null when no inspection is given. Otherwise the inspection is looked up among
        /// the component's inspections by Id, or a new one is created, and its operator, machine,
        /// shop code, definition, shift and elements are overwritten from the view model.
        /// </summary>
        private ComponentInspection SaveComponentInspection(ComponentInspectionViewModel inspectionVm, Component dbComponent)
        {
            ComponentInspection dbInspection = null;
            if (inspectionVm != null)
            {
                if (inspectionVm.Id != null)
                {
                    dbInspection = dbComponent.ComponentInspections.FirstOrDefault(bd => bd.ID == inspectionVm.Id) ?? new ComponentInspection();
                }
                else
                {
                    dbInspection = new ComponentInspection();
                    dbComponent.ComponentInspections.Add(dbInspection);
                }

                dbInspection.UserName = inspectionVm.Operator;
                dbInspection.MachineNumber = inspectionVm.MachineNumber;
                dbInspection.AARShopCode = inspectionVm.AarShopCode;
                dbInspection.ComponentInspectionDefinitionId = inspectionVm.InspectionDefinitionId;
                dbInspection.Shift = inspectionVm.Shift;
                UpdateInspectionElements(dbInspection, inspectionVm);
            }
            return dbInspection;
        }

        /// <summary>
        /// A null Id creates and adds a new Component, while an Id with no matching row throws.
        /// Scalar fields, registration, WIP ids, notes, LastModified, elements, recalls and
        /// location are then synced onto the tracked entity, which is returned unsaved.
        /// </summary>
        private Component SaveComponent(ComponentViewModel componentVm, LORRANIA6Entities db)
        {
            Component dbComponent;
            if (componentVm.Id == null)
            {
                // Add new component
                dbComponent = new Component();
                db.Components.Add(dbComponent);
            }
            else
            {
                dbComponent = db.Components.FirstOrDefault(c => c.ID == componentVm.Id);
                if (dbComponent == null) throw new Exception("No component with matching GUID was found in the database.");
            }

            dbComponent.AARShopCode = componentVm.AarShopCode;
            dbComponent.CID = componentVm.Cid;
            dbComponent.ComponentTypeName = componentVm.ComponentType;
            dbComponent.AccountId = componentVm.Customer?.Id;

            if (componentVm.Registration != null)
            {
                try
                {
                    var registration =
                    db.ComponentRegistrations.FirstOrDefault(r => r.ComponentID == dbComponent.ID);
                    if (registration == null)
                    {
                        registration = new ComponentRegistration() { Component = dbComponent };
                        db.ComponentRegistrations.Add(registration);
                    }

                    registration.CID = componentVm.Cid;
                    registration.DateRegistered = componentVm.Registration.DateRegistered;
                    registration.Status = componentVm.Registration.Status;
                    registration.Response = componentVm.Registration.Response;
                }
                catch (EntityCommandExecutionException)
                {
                    Logger.LogError("Table ComponentRegistrations does not exist.  Cannot save component registration", "SaveComponent");
                }
            }

            // Save WipIds
            if (!string.IsNullOrEmpty(componentVm.NewWipId) && componentVm.WipIds.All(w => w != componentVm.NewWipId))
            {
                // This adds the new WIP id to the caller's view-model list itself. For example,
                // stored {A, B}, a list of {B, C} and a new id D give the list {B, C, D}, remove
                // A, and add C and D.
                componentVm.WipIds.Add(componentVm.NewWipId);
            }
            foreach (var wipId in dbComponent.WipIds.Where(x => !componentVm.WipIds.Contains(x.WipId)).ToList())
            {
                dbComponent.WipIds.Remove(wipId);
            }
            // Null entries in the view-model list are skipped, and ids that are already stored are
            // not added again.
            foreach (var wipId in componentVm.WipIds.Where(x => x != null && dbComponent.WipIds.All(y => y.WipId != x)).ToList())
            {
                var builder = new ComponentWipId()
                {
                    Component = dbComponent,
                    WipId = wipId
                };

                dbComponent.WipIds.Add(builder);
            }


            // Save Notes
            foreach (ComponentNote note in dbComponent.Notes.Where(x => componentVm.Notes.All(n => n.Id != x.Id)).ToList())
            {
                dbComponent.Notes.Remove(note);
            }
            // Numbering for new notes starts after the highest stored note Id, or at 1 when the
            // component has no notes, and counts up from there.
            short noteIndex = (short)((dbComponent.Notes.OrderByDescending(n => n.Id).FirstOrDefault()?.Id ?? 0) + 1);

            // Only notes with text whose Id matches no stored note are added. Notes removed from
            // the view model were deleted by the loop above.
            foreach (NoteViewModel note in componentVm.Notes.Where(x => !string.IsNullOrEmpty(x.Note) && dbComponent.Notes.All(y => y.Id != x.Id)).ToList())
            {
                // A note with Id 0 or no ComponentId gets the next number. For example, with
                // stored Ids 1 and 2 left, two new notes get 3 and 4. Any other note keeps its own
                // Id.
                if (note.Id == 0 || note.ComponentId == Guid.Empty)
                {
                    note.Id = noteIndex;
                    noteIndex++;
                }
                var builder = new ComponentNote()
                {
                    Component = dbComponent,
                    Id = note.Id,
                    Timestamp = note.Timestamp,
                    UserName = note.Username,
                    Note = note.Note
                };
                dbComponent.Notes.Add(builder);
            }

            //Save LastModified
            dbComponent.LastModified = componentVm.LastModified;


            // Save Component Data
            UpdateComponentElements(dbComponent, componentVm);

            // Save Recalls
            foreach (var recall in dbComponent.ComponentRecalls.Where(x => componentVm.Recalls.All(r => r.Id != x.RecallId)).ToList())
            {
                // Recalls are synced by RecallId: stored recalls not in the view model are
                // removed, missing ones are added, and existing ones get the view model's
                // Acknowledged flag.
                dbComponent.ComponentRecalls.Remove(recall);
            }
            foreach (RecallModel recall in componentVm.Recalls)
            {
                var componentRecall = dbComponent.ComponentRecalls.FirstOrDefault(y => y.RecallId == recall.Id);
                if (componentRecall == null)
                {
                    dbComponent.ComponentRecalls.Add(new ComponentRecall
                    {
                        Component = dbComponent,
                        RecallId = recall.Id,
                        Acknowledged = recall.Acknowledged
                    });
                }
                else
                {
                    componentRecall.Acknowledged = recall.Acknowledged;
                }
            }

            // Save Location
            var oldComponentLocation = dbComponent.ComponentLocations.FirstOrDefault(cl => cl.ComponentId == componentVm.Id && cl.TimeOut == null);

            // The open location is the row with TimeOut null whose ComponentId equals the view
            // model's Id. For a new component there is none. A change in location id or status
            // closes that row and opens a new one. For example, an open row at location 7 with
            // status X and a new value of 7 with status Y gives a closed row and a new 7/Y row. If
            // there is no new location, the open row is only closed.
            if (componentVm.NewLocation?.Location?.LocationId != oldComponentLocation?.LocationId || componentVm.NewLocation?.Status != oldComponentLocation?.Status)
            {
                // Whenever an open row exists and a change is detected, CurrentLocation must be
                // non-null, because its TimeOut is read. When that TimeOut is null, the current
                // time is used.
                if (oldComponentLocation != null)
                    oldComponentLocation.TimeOut = componentVm.CurrentLocation.TimeOut ?? DateTimeOffset.Now;
                if (componentVm.NewLocation?.Location?.LocationId != null)
                {
                    dbComponent.ComponentLocations.Add(new ComponentLocation
                    {
                        Component = dbComponent,
                        LocationId = componentVm.NewLocation.Location.LocationId.Value,
                        Status = componentVm.NewLocation.Status,
                        TimeIn = DateTimeOffset.Now
                    });
                }
            }

            // The entity is returned tracked but not saved. Save commits it together with the
            // inspection, materials and scrap.
            return dbComponent;
        }
    }
}
#endregion Save Component
#endregion Public Methods
