/*
 * Copies an assembly view model, and optionally an inspection view model, onto Entity Framework
 * entities in the caller's context. When no stored assembly matches the id, it first creates the
 * Assembly and its Component. It then brings the child collections in line with the view model:
 * wip ids, notes, registration, location, recalls, scrap, work order link, inspections, materials
 * and subcomponent links. Nested assemblies are handled by calling this method again with no
 * inspection. Plain subcomponents go to SaveSubComponent. Adding any new subcomponent link records
 * a snapshot of the assembly's link list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Linq;
using System.Linq.Expressions;
using ALRATRA.Logging;
using BRIRAVIK.Data;
using BRIRAVIK.Security;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using Z.EntityFramework.Extensions;

namespace BRIRAVIK.Services
{
    public partial class DbAssemblyService : IAssemblyService, ISearchService
    {
        /// <summary>
        /// Returns the tracked assembly entity, either loaded or newly added, so a recursive caller
        /// can take its Component. Writes back into assemblyVm: it may add NewWipId to WipIds and
        /// assign ids to new notes.
        /// </summary>
        private Assembly SaveAssembly(AssemblyViewModel assemblyVm, AssemblyInspectionViewModel inspectionVm, LORRANIA6Entities db)
        {
            // No query runs when Id is null. The eager includes pull in the component, its
            // elements, recalls and notes, the subcomponent links and the work order details that
            // are synced below.
            var dbAssembly = assemblyVm.Id == null ? null : db.Assemblies.Include("Component").Include("Component.ComponentElements").Include("Component.ComponentRecalls")
                .Include("Component.Notes").Include("AssemblySubcomponents").Include("WorkOrderDetails").FirstOrDefault(a => a.ComponentID == assemblyVm.Id);
            if (dbAssembly == null)
            {
                // ComponentTypeName is taken from the view model only on creation; an existing
                // assembly keeps its stored type.
                dbAssembly = new Assembly
                {
                    Component = new Component
                    {
                        ComponentTypeName = assemblyVm.ComponentType
                    }
                };
                // Adding the new assembly to the set puts the Assembly and its new Component under
                // the context's tracking.
                db.Assemblies.Add(dbAssembly);
            }
            dbAssembly.Component.AARShopCode = assemblyVm.AarShopCode;
            dbAssembly.Component.CID = assemblyVm.Cid;
            dbAssembly.Timestamp = assemblyVm.Timestamp;
            dbAssembly.Component.LastModified = assemblyVm.LastModified;
            dbAssembly.AssemblyConfigurationId = assemblyVm.AssemblyConfiguration?.Id;
            dbAssembly.Component.DispositionId = assemblyVm.Disposition;
            dbAssembly.Component.AccountId = assemblyVm.Customer?.Id;
            // A non-empty NewWipId not already in WipIds is appended, creating the list if it is
            // null, so the sync below treats it like any other id. For example, WipIds null and
            // NewWipId "A" gives a list holding just "A".
            if (!String.IsNullOrEmpty(assemblyVm.NewWipId) && (assemblyVm.WipIds == null || assemblyVm.WipIds.All(w => w != assemblyVm.NewWipId)))
            {
                if (assemblyVm.WipIds == null)
                {
                    assemblyVm.WipIds = new System.Collections.ObjectModel.ObservableCollection<string>();
                }
                assemblyVm.WipIds.Add(assemblyVm.NewWipId);
            }
            // Stored wip ids missing from the view model list are removed, and all of them are
            // removed when the list is null. ToArray takes a copy first because removing from the
            // collection while enumerating it would throw.
            foreach (var wipId in dbAssembly.Component.WipIds.Where(x => assemblyVm.WipIds == null || assemblyVm.WipIds.All(y => y != x.WipId)).ToArray())
            {
                dbAssembly.Component.WipIds.Remove(wipId);
            }
            if (assemblyVm.WipIds != null)
            {
                // Only non-empty ids that are not already stored get a new ComponentWipId row.
                foreach (var wipId in assemblyVm.WipIds.Where(x => !String.IsNullOrEmpty(x) && dbAssembly.Component.WipIds.All(y => y.WipId != x)).ToArray())
                {
                    dbAssembly.Component.WipIds.Add(new ComponentWipId
                    {
                        Component = dbAssembly.Component,
                        WipId = wipId
                    });
                }
            }

            // Notes are matched by Id. A stored note whose Id is absent from the view model is
            // removed, and a null Notes list removes every stored note.
            foreach (var note in dbAssembly.Component.Notes.Where(x => assemblyVm.Notes == null || assemblyVm.Notes.All(n => n.Id != x.Id)).ToList())
            {
                dbAssembly.Component.Notes.Remove(note);
            }

            Int16 noteId;
            if (assemblyVm.Notes != null)
            {
                // The next free note number is the highest remaining Id plus one, or 1 when none
                // remain. For example, remaining ids 3 and 5 give 6.
                noteId = (short)((dbAssembly.Component.Notes.OrderByDescending(n => n.Id).FirstOrDefault()?.Id ?? 0) + 1);
                // Only notes with text whose Id is not already stored are added. Existing notes
                // are never updated, so edits to their text are ignored.
                foreach (var componentNote in assemblyVm.Notes.Where(x => !String.IsNullOrEmpty(x.Note) && dbAssembly.Component.Notes.All(y => y.Id != x.Id)).ToList())
                {
                    // A note with Id 0 or with no owning component counts as new and gets the next
                    // number, written back into the view model. For example, two such notes with
                    // noteId at 6 become 6 and 7.
                    if (componentNote.Id == 0 || componentNote.ComponentId == Guid.Empty)
                    {
                        componentNote.Id = noteId;
                        noteId++;
                    }
                    dbAssembly.Component.Notes.Add(new ComponentNote
                    {
                        Component = dbAssembly.Component,
                        Id = componentNote.Id,
                        Timestamp = componentNote.Timestamp,
                        UserName = componentNote.Username,
                        Note = componentNote.Note
                    });
                }
            }

            dbAssembly.Timestamp = assemblyVm.Timestamp;
            dbAssembly.Component.LastModified = assemblyVm.LastModified;
            dbAssembly.AssemblyConfigurationId = assemblyVm.AssemblyConfiguration?.Id;
            dbAssembly.Component.DispositionId = assemblyVm.Disposition;
            dbAssembly.Component.AccountId = assemblyVm.Customer?.Id;
            // Registration is only written when the view model carries one; a null registration
            // leaves stored data untouched.
            if (assemblyVm.Registration != null)
            {
                try
                {
                    // If the ComponentRegistrations table is absent, this query throws
                    // EntityCommandExecutionException, and the catch switches to the older
                    // Registrations table.
                    var registration = db.ComponentRegistrations.FirstOrDefault(r => r.ComponentID == dbAssembly.ComponentID);
                    if (registration == null)
                    {
                        registration = new ComponentRegistration
                        {
                            Component = dbAssembly.Component
                        };
                        db.ComponentRegistrations.Add(registration);
                    }

                    registration.CID = assemblyVm.Cid;
                    registration.DateRegistered = assemblyVm.Registration.DateRegistered;
                    registration.Status = assemblyVm.Registration.Status;
                    registration.Response = assemblyVm.Registration.Response;
                }
                catch (EntityCommandExecutionException)
                {
                    Logger.LogInfo("Table ComponentRegistrations does not exist, falling back to Registrations table");
                    // Backwards compatibility - support the older table
                    var registration = db.Registrations.FirstOrDefault(r => r.AssemblyID == dbAssembly.ComponentID);
                    if (registration == null)
                    {
                        registration = new Registration
                        {
                            Assembly = dbAssembly
                        };
                        db.Registrations.Add(registration);
                    }
                    registration.ComponentID = assemblyVm.Cid;
                    registration.DateRegistered = assemblyVm.Registration.DateRegistered;
                    registration.Status = assemblyVm.Registration.Status;
                    registration.Response = assemblyVm.Registration.Response;
                }
            }

            UpdateComponentElements(dbAssembly.Component, assemblyVm);

            // The open location is the most recent TimeIn row that still has no TimeOut.
            var oldLocation = dbAssembly.Component.ComponentLocations.OrderByDescending(cl => cl.TimeIn).FirstOrDefault(cl => cl.TimeOut == null);
            // A location change is detected by location id or status. For example, the same
            // location with a new status closes the open row and opens a new one at the same
            // place. A null NewLocation while a row is open closes that row and adds nothing.
            if (assemblyVm.NewLocation?.Location?.LocationId != oldLocation?.LocationId || assemblyVm.NewLocation?.Status != oldLocation?.Status)
            {
                if (oldLocation != null)
                {
                    // The close time prefers the view model's recorded TimeOut and falls back to
                    // the current time.
                    oldLocation.TimeOut = assemblyVm.CurrentLocation?.TimeOut ?? DateTimeOffset.Now;
                }

                if (assemblyVm.NewLocation?.Location?.LocationId != null)
                {
                    dbAssembly.Component.ComponentLocations.Add(new ComponentLocation
                    {
                        Component = dbAssembly.Component,
                        LocationId = assemblyVm.NewLocation.Location.LocationId.Value,
                        Status = assemblyVm.NewLocation.Status,
                        TimeIn = DateTimeOffset.Now
                    });
                }
            }

            // Recall links are matched on RecallId. Links absent from the view model are removed,
            // and all of them are removed when Recalls is null.
            foreach (var compRecall in dbAssembly.Component.ComponentRecalls.Where(x => assemblyVm.Recalls == null || assemblyVm.Recalls.All(r => r.Id != x.RecallId)).ToList())
            {
                dbAssembly.Component.ComponentRecalls.Remove(compRecall);
            }
            if (assemblyVm.Recalls != null)
            {
                // Existing links only have their Acknowledged flag updated; unknown recall ids get
                // a new link.
                foreach (var recall in assemblyVm.Recalls)
                {
                    var rec = dbAssembly.Component.ComponentRecalls.FirstOrDefault(y => y.RecallId == recall.Id);
                    if (rec == null)
                    {
                        dbAssembly.Component.ComponentRecalls.Add(new ComponentRecall
                        {
                            Component = dbAssembly.Component,
                            RecallId = recall.Id,
                            Acknowledged = recall.Acknowledged
                        });
                    }
                    else
                    {
                        rec.Acknowledged = recall.Acknowledged;
                    }
                }
            }

            // When the scrap reason matches an existing record, nothing changes, not even the
            // comment. When it differs, every scrap record is replaced by one new record stamped
            // with this machine and the current user.
            if (assemblyVm.ComponentScrapValue.HasValue)
            {
                if (dbAssembly.Component.Scrap.All(s => s.ReasonCode != assemblyVm.ComponentScrapValue))
                {
                    dbAssembly.Component.Scrap.Clear();
                    dbAssembly.Component.Scrap.Add(new ComponentScrap
                    {
                        ReasonCode = assemblyVm.ComponentScrapValue.Value,
                        MachineNumber = _machineNumber,
                        Operator = CurrentUser.Username,
                        Comment = assemblyVm.ScrapComment
                    });
                }
            }
            else
            {
                // No scrap reason in the view model clears all scrap records.
                dbAssembly.Component.Scrap.Clear();
            }

            // Only the first work order detail is considered. With no detail and a work order id
            // present, a detail is added to that work order, with Sequence defaulting to 0.
            var wod = dbAssembly.WorkOrderDetails.FirstOrDefault();
            if (wod == null && assemblyVm.WorkOrderId != null)
            {
                var vm = db.WorkOrders.FirstOrDefault(wo => wo.Id == assemblyVm.WorkOrderId);
                wod = new WorkOrderDetail
                {
                    Assembly = dbAssembly,
                    Sequence = assemblyVm.WorkOrderSequenceNumber ?? 0
                };
                vm.Details.Add(wod);
            }
            else if (wod != null && wod.WorkOrderId != assemblyVm.WorkOrderId)
            {
                var oldVm = db.WorkOrders.FirstOrDefault(wo => wo.Id == wod.WorkOrderId);
                oldVm.Details.Remove(wod);
                var vm = db.WorkOrders.FirstOrDefault(wo => wo.Id == assemblyVm.WorkOrderId);
                if (vm != null)
                {
                    wod = new WorkOrderDetail
                    {
                        ComponentId = dbAssembly.ComponentID,
                        Sequence = assemblyVm.WorkOrderSequenceNumber ?? 0
                    };
                    vm.Details.Add(wod);
                }
            }

            // Stays null when no inspection view model is given. The subcomponent loop only uses
            // it once an inspection match is found, and a match requires inspectionVm.
            AssemblyInspection assemblyInspection = null;

            if (inspectionVm != null)
            {

                // An existing inspection is reused only if its Id is among this assembly's
                // inspections. Otherwise a new one is created from the definition looked up by
                // name through the service locator.
                if (inspectionVm.Id != null)
                {
                    assemblyInspection = dbAssembly.AssemblyInspections.FirstOrDefault(i => i.Id == inspectionVm.Id);
                }

                if (assemblyInspection == null)
                {
                    var dbInspDef = ServiceLocator.Instance.GetService<IAssemblyInspectionService>().GetInspectionDefinition(inspectionVm.InspectionDefinitionName);
                    assemblyInspection = new AssemblyInspection
                    {
                        AssemblyInspectionDefinitionId = dbInspDef.Id,
                        AARShopCode = inspectionVm.AarShopCode,
                        UserName = CurrentUser.Username,
                        MachineNumber = inspectionVm.MachineNumber,
                        Shift = inspectionVm.Shift
                    };
                    dbAssembly.AssemblyInspections.Add(assemblyInspection);
                }
                // Only the first inspection entry whose ComponentType equals the assembly's own
                // type applies to the assembly itself. The other entries are matched to
                // subcomponents later.
                var wsInspection = inspectionVm.Inspections.FirstOrDefault(i => i.ComponentType == assemblyVm.ComponentType);
                if (wsInspection != null)
                {
                    ComponentInspection dbComponentInspection = null;
                    if (wsInspection.Id != null)
                    {
                        // An existing component inspection is found through the sub-inspection
                        // link whose ComponentInspectionId matches. Failing that, a new inspection
                        // and link are created for the assembly's component.
                        dbComponentInspection = assemblyInspection.AssemblyInspectionSubInspections.FirstOrDefault(i => i.ComponentInspectionId == wsInspection.Id)?.ComponentInspection;
                    }
                    if (dbComponentInspection == null)
                    {
                        dbComponentInspection = new ComponentInspection();
                        dbComponentInspection.Component = dbAssembly.Component;

                        assemblyInspection.AssemblyInspectionSubInspections.Add(new AssemblyInspectionSubInspection
                        {
                            AssemblyInspection = assemblyInspection,
                            ComponentInspection = dbComponentInspection,
                            ComponentTypeName = wsInspection.ComponentType,
                            Position = wsInspection.ComponentPosition
                        });
                    }
                    // Operator, machine, shop code and definition are overwritten on every save,
                    // so the latest save decides them.
                    dbComponentInspection.UserName = inspectionVm.Operator;
                    dbComponentInspection.MachineNumber = inspectionVm.MachineNumber;
                    dbComponentInspection.AARShopCode = inspectionVm.AarShopCode;
                    dbComponentInspection.ComponentInspectionDefinitionId = wsInspection.InspectionDefinitionId;
                    UpdateInspectionElements(dbComponentInspection, wsInspection);

                }
            }
            try
            {
                // A null Materials list leaves stored materials unchanged. An empty list removes
                // only this inspection's materials.
                if (assemblyVm.Materials != null)
                {
                    foreach (var existingMaterial in dbAssembly.Component.ComponentMaterials.ToList())
                    {
                        // Only delete the ones from this inspection
                        if (existingMaterial.TransactionId != null &&
                            existingMaterial.TransactionId == inspectionVm?.Id &&
                            assemblyVm.Materials.All(m => m.Id != existingMaterial.Id))
                        {

                            dbAssembly.Component.ComponentMaterials.Remove(existingMaterial);
                        }
                    }
                    foreach (var componentVmMaterial in assemblyVm.Materials)
                    {
                        // View model materials are matched by Id. A non-matching one creates a new
                        // row stamped with the current inspection id, and Quantity is set on both
                        // new and existing rows.
                        var dbMaterial = dbAssembly.Component.ComponentMaterials.FirstOrDefault(m => m.Id == componentVmMaterial.Id);
                        if (dbMaterial == null)
                        {
                            dbMaterial = new ComponentMaterial
                            {
                                Component = dbAssembly.Component,
                                TransactionId = inspectionVm?.Id,
                                MaterialId = componentVmMaterial.MaterialId,
                            };
                            dbAssembly.Component.ComponentMaterials.Add(dbMaterial);
                        }
                        dbMaterial.Quantity = componentVmMaterial.Quantity;
                    }
                }
            }
            catch (EntityCommandExecutionException)
            {
                // If the materials table is missing, the error is logged and the rest of the
                // material sync for the assembly is skipped.
                Logger.LogInfo("Table ComponentMaterials does not exist.");
                // Support for older table
            }
            // Set when a new subcomponent link is added; it decides whether a snapshot is recorded
            // after the loop.
            bool dirty = false;

            // Subcomponents without data are skipped entirely, so their links, inspections and
            // materials are left as stored.
            foreach (var subcomponent in assemblyVm.SubComponents.Where(s => s.HasData).ToList())
            {
                Component dbSubcomponent;
                if (subcomponent is AssemblyViewModel subAssembly)
                {
                    // A nested assembly is saved recursively with no inspection, so its own
                    // materials get a null TransactionId.
                    dbSubcomponent = SaveAssembly(subAssembly, null, db).Component;
                }
                else
                {
                    dbSubcomponent = SaveSubComponent(inspectionVm, db, subcomponent, assemblyInspection, dbAssembly);
                }
                // Subcomponent inspections are matched on both type and position, unlike the
                // assembly's own, which matches on type only.
                var compInspection = inspectionVm?.Inspections.FirstOrDefault(i => i.ComponentType == subcomponent.ComponentType && i.ComponentPosition == subcomponent.ComponentIndex);
                if (compInspection != null)
                {
                    ComponentInspection dbComponentInspection = null;
                    if (compInspection.Id != null)
                    {
                        // assemblyInspection is non-null here, because a match implies
                        // inspectionVm was given and the block above set it.
                        dbComponentInspection = assemblyInspection.AssemblyInspectionSubInspections.FirstOrDefault(i => i.ComponentInspectionId == compInspection.Id)?.ComponentInspection;
                    }
                    if (dbComponentInspection == null)
                    {
                        dbComponentInspection = new ComponentInspection();
                        dbComponentInspection.Component = dbSubcomponent;
                        assemblyInspection.AssemblyInspectionSubInspections.Add(new AssemblyInspectionSubInspection
                        {
                            AssemblyInspection = assemblyInspection,
                            ComponentInspection = dbComponentInspection,
                            ComponentTypeName = compInspection.ComponentType,
                            Position = compInspection.ComponentPosition
                        });
                    }
                    dbComponentInspection.UserName = inspectionVm.Operator;
                    dbComponentInspection.MachineNumber = inspectionVm.MachineNumber;
                    dbComponentInspection.AARShopCode = inspectionVm.AarShopCode;
                    dbComponentInspection.ComponentInspectionDefinitionId = compInspection.InspectionDefinitionId;
                    // Unlike the assembly's own inspection, the subcomponent inspection also takes
                    // its Shift from the matched entry.
                    dbComponentInspection.Shift = compInspection.Shift;
                    UpdateInspectionElements(dbComponentInspection, compInspection);
                }
                try
                {
                    // The same rules as the assembly's materials apply: only this inspection's
                    // rows are removed, matching is by Id, and Quantity is always refreshed.
                    if (subcomponent.Materials != null)
                    {
                        // Remove any that aren't still in the list
                        foreach (var existingMaterial in dbSubcomponent.ComponentMaterials.ToList())
                        {
                            // Only delete the ones from this inspection
                            if (existingMaterial.TransactionId != null &&
                                existingMaterial.TransactionId == inspectionVm?.Id &&
                                subcomponent.Materials.All(m => m.Id != existingMaterial.Id))
                            {

                                dbSubcomponent.ComponentMaterials.Remove(existingMaterial);
                            }
                        }
                        // Add or Update the ones in the list
                        foreach (var componentVmMaterial in subcomponent.Materials)
                        {
                            var dbMaterial = dbSubcomponent.ComponentMaterials.FirstOrDefault(m => m.Id == componentVmMaterial.Id);
                            if (dbMaterial == null)
                            {
                                dbMaterial = new ComponentMaterial
                                {
                                    Component = dbSubcomponent,
                                    MaterialId = componentVmMaterial.MaterialId,
                                    TransactionId = inspectionVm?.Id
                                };
                                dbSubcomponent.ComponentMaterials.Add(dbMaterial);
                            }
                            dbMaterial.Quantity = componentVmMaterial.Quantity;
                        }
                    }
                }
                catch (EntityCommandExecutionException)
                {
                    Logger.LogInfo("Table ComponentMaterials does not exist.");
                    // Support for older table
                }


                // Links are found by the subcomponent's Id. A mounted component whose demount data
                // has an id is never given a new link.
                var sub = dbAssembly.AssemblySubcomponents.FirstOrDefault(x => x.ComponentID == subcomponent.Id);
                if (sub == null && (!(subcomponent is MountedComponentViewModel mounted) || mounted.DemountData?.Id == null))
                {
                    sub = new AssemblySubcomponent
                    {
                        Component = dbSubcomponent,
                        ComponentTypeName = subcomponent.ComponentType,
                        Position = (Int16) subcomponent.ComponentIndex
                    };

                    // Any other link at the same type and position is removed from the set, so a
                    // new component takes over that slot. For example, a new part at position 2
                    // displaces the old link at position 2.
                    var prev = dbAssembly.AssemblySubcomponents.FirstOrDefault(x => x.ComponentTypeName == sub.ComponentTypeName && x.Position == sub.Position);
                    if (prev != null)
                    {
                        db.AssemblySubcomponents.Remove(prev);
                    }

                    dirty = true;

                    dbAssembly.AssemblySubcomponents.Add(sub);
                }
                else if (sub != null)
                {
                    // An existing link keeps its component and only has its position refreshed.
                    sub.Position = (Int16) subcomponent.ComponentIndex;
                }
            }

            if (dirty)
            {
                // The snapshot copies every link in the assembly's collection at this point,
                // recording component, type and position.
                dbAssembly.Snapshots.Add(new AssemblySnapshot()
                {
                    Subcomponents = dbAssembly.AssemblySubcomponents.Select(sub => new AssemblySnapshot_Components()
                    {
                        Component = sub.Component,
                        ComponentTypeName = sub.ComponentTypeName,
                        Position = sub.Position
                    }).ToList()
                });
            }

            return dbAssembly;
        }
    }
}
