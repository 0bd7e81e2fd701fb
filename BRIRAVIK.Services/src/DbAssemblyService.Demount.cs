/*
 * Moves components on and off assemblies in the database and keeps the matching view models in
 * step. Each public method opens its own context from Database.getEntities(), stages its changes,
 * and saves them once under the current user's name. Demounting writes a DemountData row, clears
 * the mount's IsCurrent flag, drops the AssemblySubcomponents link and appends an AssemblySnapshot
 * of the assembly's remaining subcomponents. Restore reverses this by removing the demount row,
 * re-adding the link, marking the mount current again and refilling the view model.
 * CanRestoreDemount is the check to make before Restore, and GetSubComponent reads one linked
 * component back into a view model.
 */
namespace BRIRAVIK.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using BRIRAVIK.Data;
    using BRIRAVIK.Services.ViewModels;
    using BRIRAVIK.Services.Services.Interfaces;
    using System.Data.Entity;

    using Database = BRIRAVIK.Data.Database;
    using DemountData = BRIRAVIK.Data.DemountData;
    using DemountDisposition = BRIRAVIK.Data.DemountDisposition;
    using MountData = BRIRAVIK.Data.MountData;

    public partial class DbAssemblyService : IAssemblyService, ISearchService
    {
        /// <summary>
        /// Saves one pending demount and returns whether it did. A component qualifies only when
        /// its view model carries DemountData with no Id yet, meaning the demount has not been
        /// saved.
        /// </summary>
        public bool Demount(MountedComponentViewModel component)
        {
            // Can only demount components that aren't in the database:
            if (component.DemountData == null || component.DemountData.Id != null)
            {
                // A missing or already-saved demount is refused, so calling this twice for the
                // same demount adds only one row.
                return false;
            }

            using (var db = Database.getEntities())
            {
                // Copies the view model's demount fields into a new row. The date falls back to
                // the current local time when no Timestamp was captured. Both Id.Value reads need
                // the parent assembly and the component to already have ids.
                var dbDem = new DemountData
                {
                    AARShopCode = component.DemountData.AarShopCode,
                    MachineNumber = component.DemountData.MachineNumber,
                    Operator = component.DemountData.Operator,
                    Comment = component.DemountData.Comment,
                    Disposition = (DemountDisposition?)component.DemountData.Disposition,
                    AssemblyID = component.ParentAssembly.Id.Value,
                    DemountDate = component.DemountData.Timestamp ?? DateTime.Now,
                    ComponentID = component.Id.Value,
                    MountId = component.MountData?.Id,
                    Position = component.DemountData.Position
                };

                db.DemountDatas.Add(dbDem);

                // Only a component that came with saved mount data has a mount row to update.
                // Without one, the new demount row has a null MountId.
                if (component.MountData?.Id != null)
                {
                    var mountData = db.MountDatas.FirstOrDefault(c => c.Id == component.MountData.Id);
                    // The null-coalescing test covers both a mount row that no longer exists and
                    // one that is already not current, so nothing changes in either case.
                    if (mountData?.IsCurrent ?? false)
                    {
                        mountData.IsCurrent = false;
                    }
                }

                // The assembly/component pair identifies the link row. If the link is already
                // gone, the demount is still recorded.
                var sub = db.AssemblySubcomponents.FirstOrDefault(s => s.AssemblyID == dbDem.AssemblyID && s.ComponentID == dbDem.ComponentID);
                if (sub != null)
                {
                    db.AssemblySubcomponents.Remove(sub);
                }

                // Reloads the parent assembly so that a snapshot of its subcomponent list is
                // stored with the demount.
                var assemblyVm = db.Assemblies.FirstOrDefault(a => a.ComponentID == component.ParentAssembly.Id.Value);
                db.AssemblySnapshots.Add(new AssemblySnapshot
                {
                    AssemblyId = assemblyVm.ComponentID,
                    Subcomponents = assemblyVm.AssemblySubcomponents.Select(x => new AssemblySnapshot_Components
                    {
                        ComponentId = x.ComponentID,
                        ComponentTypeName = x.ComponentTypeName,
                        Position = x.Position
                    }).ToList()
                });

                // All staged changes (the demount row, the mount flag, the link removal and the
                // snapshot) are written in this one call.
                db.SaveChanges(Security.CurrentUser.Username);
                // The key generated on save is copied back to the view model. This marks the
                // demount as saved, so the guard above rejects any later attempt to save it again.
                component.DemountData.Id = dbDem.Id;

                return true;
            }
        }

        // used for deleting accidental/bad mounts off of assemblies.
        // Not to be used when actually demounting the sub-component off of it's assembly.
        public bool RemoveComponent(Guid componentId, Guid parentId)
        {
            // Unlike Demount, this writes no DemountData and leaves the mount's IsCurrent flag
            // unchanged. It only deletes the link and records a snapshot.
            using (var db = Database.getEntities())
            {
                var assembly = db.AssemblySubcomponents.FirstOrDefault(s => s.AssemblyID == parentId && s.ComponentID == componentId);
                // A missing link is reported by throwing rather than by returning false. The
                // method never returns false.
                if (assembly == null)
                    throw new Exception("This component doesn't appear in the database as an Assembly's subcomponent");

                // we must remove the assembly mount before the component gets dereferenced.
                db.AssemblySubcomponents.Remove(assembly);

                // Loads the parent assembly for the snapshot, in the same way as the
                // single-component Demount.
                var assemblyVm = db.Assemblies.FirstOrDefault(a => a.ComponentID == parentId);
                db.AssemblySnapshots.Add(new AssemblySnapshot
                {
                    AssemblyId = assemblyVm.ComponentID,
                    Subcomponents = assemblyVm.AssemblySubcomponents.Select(x => new AssemblySnapshot_Components
                    {
                        ComponentId = x.ComponentID,
                        ComponentTypeName = x.ComponentTypeName,
                        Position = x.Position
                    }).ToList()
                });

                db.SaveChanges(Security.CurrentUser.Username);
                return true;
            }
        }
        /// <summary>
        /// Saves every pending demount among this assembly's mounted subcomponents in one save. It
        /// then repeats the process for each nested assembly view model, each in its own context
        /// and save.
        /// </summary>
        public bool Demount(AssemblyViewModel assemblyVM)
        {
            // Pending means DemountData is present but has no Id. Saved demounts and plain
            // components are left alone.
            var mounts = assemblyVM.SubComponents.OfType<MountedComponentViewModel>()
                .Where(c => c.DemountData != null && !c.DemountData.Id.HasValue).ToList();
            // Returning here also skips the nested-assembly pass at the end, so nested assemblies
            // are only visited when this level has pending demounts.
            if (mounts == null || !mounts.Any())
                return true;       // No changes needed..

            using (var db = Database.getEntities())
            {
                var demountDatas = new List<DemountData>();
                foreach (var compVM in mounts)
                {
                    // A view model without a component Id gets no demount row. It still counts in
                    // the mount-flag update and the link removal below, because those steps work
                    // from the full mounts list.
                    if (compVM.Id != null)
                    {
                        var dbDem = new DemountData
                        {
                            AARShopCode = compVM.DemountData.AarShopCode,
                            MachineNumber = compVM.DemountData.MachineNumber,
                            Operator = compVM.DemountData.Operator,
                            Comment = compVM.DemountData.Comment,
                            Disposition = (DemountDisposition?)compVM.DemountData.Disposition,
                            AssemblyID = compVM.ParentAssembly.Id.Value,
                            DemountDate = compVM.DemountData.Timestamp ?? DateTime.Now,
                            ComponentID = compVM.Id.Value,
                            MountId = compVM.MountData?.Id,
                            Position = compVM.DemountData.Position
                        };

                        demountDatas.Add(dbDem);
                    }
                }

                // Unlike the single-component overload, the Ids of the new rows are not copied
                // back to the view models. A later call will therefore still see these demounts as
                // pending.
                db.DemountDatas.AddRange(demountDatas);

                var mountIds = mounts.Where(c => c.MountData?.Id != null).Select(c => c.MountData.Id).ToList();
                if (mountIds.Any())
                {
                    // If a mount is demounted, the mount should no longer be marked as current.
                    // Bulk update instead of pulling the mounts out of the database:
                    var mountsToDemount = db.MountDatas.Where(md => mountIds.Contains(md.Id) && md.IsCurrent);
                    // UpdateFromQuery sends the update as its own statement when it is called,
                    // rather than waiting for SaveChanges below. The IsCurrent filter in the query
                    // means only mounts that are still current are touched.
                    mountsToDemount.UpdateFromQuery(x => new MountData
                    {
                        IsCurrent = false
                    });
                }

                // Remove subcomponent components:
                var assemblyVm = db.Assemblies.FirstOrDefault(a => a.ComponentID == assemblyVM.Id.Value);
                // Links are removed and a snapshot is added only when the assembly row is found.
                // In either case the demount rows are saved.
                if (assemblyVm != null)
                {
                    // For example, if the assembly has links for components A, B and C and the
                    // pending demounts are for A and C, this removes the A and C links and keeps
                    // B.
                    var compIds = mounts.Select(c => c.Id).ToList();

                    // Loads the whole link collection into memory first, then keeps the links
                    // whose ComponentID is one of the demounted components.
                    var subComps = assemblyVm.AssemblySubcomponents.ToList().Where(s => compIds.Contains(s.ComponentID)).ToList();
                    db.AssemblySubcomponents.RemoveRange(subComps);

                    db.AssemblySnapshots.Add(new AssemblySnapshot                //track change
                    {
                        AssemblyId = assemblyVm.ComponentID,
                        Subcomponents = assemblyVm.AssemblySubcomponents.Select(sub => new AssemblySnapshot_Components
                        {
                            ComponentId = sub.ComponentID,
                            ComponentTypeName = sub.ComponentTypeName,
                            Position = sub.Position
                        }).ToList()
                    });
                }

                // A single save commits the demount rows, the link removals and the snapshot. The
                // IsCurrent update has already been sent.
                db.SaveChanges(Security.CurrentUser.Username);
            }

            // The recursion works only on the view models. It reaches nested assemblies no matter
            // whether their own link was removed at this level.
            foreach (var subVm in assemblyVM.SubComponents.OfType<AssemblyViewModel>())
            {
                Demount(subVm);
            }

            return true;
        }

        /// <summary>
        /// Looks only at mount history for this slot, meaning the same parent assembly, component
        /// type name and position (ComponentIndex). The component's own demount row is not
        /// examined.
        /// </summary>
        public bool CanRestoreDemount(MountedComponentViewModel component)
        {
            using (var db = Database.getEntities())
            {
                // Each mount row's Component is read to compare type names, so all earlier mounts
                // of this type at this position are matched, whichever component they were for.
                var restoredMountIds = db.MountDatas.Where(x => x.AssemblyID == component.ParentAssembly.Id
                    && x.Component.ComponentTypeName == component.ComponentType && x.Position == component.ComponentIndex).ToList();

                // For example, two earlier mounts at position 3, both demounted and neither
                // current, pass the check and return true. If one of them is still current, the
                // result is false.
                if (!restoredMountIds.Any() || restoredMountIds.Any(md => md.DemountDatas == null) || restoredMountIds.Any(md => md.IsCurrent))
                {
                    // if there is no mount, this is a brand new demount, so we can't restore it.
                    // if the demount datas are null, this component hasn't been demounted.
                    // if the mount data has another mount that is current on the same position:machine:assembly combo
                    //          then it may not be restored.
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Undoes a saved demount identified by the view model's DemountData.Id and then refreshes
        /// the view model from the database. It returns false when no such demount row exists.
        /// </summary>
        public bool Restore(MountedComponentViewModel component)
        {
            using (var db = Database.getEntities())
            {
                // The includes load everything the restore edits in one query, including the
                // assembly's links and snapshots, which are changed through their navigation
                // collections.
                var dm = db.DemountDatas
                    .Include(d => d.MountData).Include(d => d.Assembly)
                    .Include(d => d.Component)
                    .Include(d => d.Assembly.AssemblySubcomponents)     // needed to regenerate snapshot
                    .Include(d => d.Assembly.Snapshots)                 // needed to add a new snapshot
                    .FirstOrDefault(d => d.Id == component.DemountData.Id);
                if (dm == null)
                {
                    return false;
                }

                // Restore mount:
                if (dm.MountData != null)
                {
                    // A demount saved without a MountId has no mount row to reactivate. The
                    // component is still relinked.
                    dm.MountData.IsCurrent = true;
                }

                // Restore subcomponents:
                dm.Assembly.AssemblySubcomponents.Add(new AssemblySubcomponent
                {
                    ComponentID = dm.ComponentID,
                    Position = dm.Position,
                    ComponentTypeName = dm.Component.ComponentTypeName
                });

                // Apply edit status if sub needs:
                // Can't do a simple COUNT(assemblysubs) with lambda because of truncated comparison
                if (dm.Assembly.AssemblySubcomponents.Any(s => dm.Component.DispositionId == -1))
                {
                    // Only need to do this part if we're marking the component itself as needing edits:
                    dm.Assembly.Component.DispositionId = -1;
                }

                // Track Change:
                dm.Assembly.Snapshots.Add(new AssemblySnapshot
                {
                    Subcomponents = dm.Assembly.AssemblySubcomponents.Select(x => new AssemblySnapshot_Components
                    {
                        ComponentId = x.ComponentID,
                        ComponentTypeName = x.ComponentTypeName,
                        Position = x.Position
                    }).ToList()
                });

                // References are kept before the demount row is deleted, so the view model can
                // still be refilled after the save.
                var dbComp = dm.Component;
                var mountData = dm.MountData;

                // The row is removed from both the assembly's collection and the context so the
                // delete goes through one save together with the other changes.
                dm.Assembly.DemountDatas.Remove(dm);
                db.DemountDatas.Remove(dm);
                db.SaveChanges(Security.CurrentUser.Username);

                // These reads run inside the using block after the save, so navigation properties
                // such as WipIds, ComponentElements, Machine, ReviewedBy and Chart can still load
                // from the open context.
                component.AarShopCode = dbComp.AARShopCode;
                component.Cid = dbComp.CID;
                component.WipIds = new System.Collections.ObjectModel.ObservableCollection<string>(dbComp.WipIds.Select(w => w.WipId).ToList());
                component.Id = dbComp.ID;

                foreach (var elem in component.Elements)
                {
                    // Not all ComponentViewModels will have the same elements,
                    // and not all elements will have a value. This should be handled:
                    var dbce = dbComp.ComponentElements.FirstOrDefault(ce => ce.ElementID == elem.ElementId);
                    elem.Value = dbce?.Value;
                }

                // Without a mount row, the view model keeps whatever MountData it already had.
                if (mountData != null)
                {
                    // Missing force, shift and sequence values become 0. Reviewers are flattened
                    // to their names.
                    component.MountData = new ViewModels.MountData
                    {
                        AarMaxForce = mountData.MaximumForce ?? 0,
                        AarMinForce = mountData.MinimumForce ?? 0,
                        LubricationType = mountData.LubricationType,
                        AarShopCode = mountData.AARShopCode,
                        ChartData = mountData.Chart?.Data != null ? mountData.Chart.Data : null,
                        Comment = mountData.Comment,
                        Id = mountData.Id,
                        MachineName = mountData.Machine.MachineName,
                        MachineNumber = mountData.MachineNumber,
                        Misfit = (MisfitCode?)mountData.Misfit,
                        MountTimestamp = mountData.MountTimeStamp,
                        Operator = mountData.Operator,
                        Shift = mountData.Shift ?? 0,
                        SequenceNumber = mountData.SequenceNumber ?? 0,
                        PeakForce = mountData.PeakForce,
                        Remount = mountData.Remount,
                        Reviewers = mountData.ReviewedBy.Select(r => r.Reviewer).ToArray(),
                        SpikeStartForce = mountData.SpikeStartForce
                    };
                }

                // Clearing DemountData returns the view model to the mounted state that Demount
                // expects to find.
                component.DemountData = null;
                return true;
            }
        }

        /// <summary>
        /// Builds a view model for one component linked to the given assembly, or returns null when
        /// there is no such link.
        /// </summary>
        public ComponentViewModel GetSubComponent(Guid assemblyId, Guid componentId)
        {
            using (var db = Database.getEntities())
            {
                var sub = db.AssemblySubcomponents.FirstOrDefault(s => s.AssemblyID == assemblyId && s.ComponentID == componentId);
                if (sub == null) return null;

                // Only a current mount on this assembly counts. A component whose mounts are all
                // demounted gets null mount data and machine number 0.
                var mount = sub.Assembly.MountDatas.FirstOrDefault(md => md.ComponentID == sub.ComponentID && md.IsCurrent);

                ComponentViewModel item;
                // The flag on the component type decides whether a mounted or a plain view model
                // is created. The plain view model always gets machine number 0.
                if (sub.ComponentType.IsMountable)
                {
                    item = new MountedComponentViewModel(sub.Component.AARShopCode, mount == null ? (short)0 : mount.MachineNumber, sub.ComponentTypeName, sub.Position, null);
                }
                else
                {
                    item = new ComponentViewModel(sub.Component.AARShopCode, 0, sub.ComponentTypeName, sub.Position, null);
                }

                // These values are set again after construction, so they apply to both kinds of
                // view model.
                item.AarShopCode = sub.Component.AARShopCode;
                item.Cid = sub.Component.CID;
                item.ComponentType = sub.ComponentTypeName;
                item.ComponentIndex = sub.Position;
                // WIP ids are ordered oldest first by timestamp. Restore does not sort them.
                item.WipIds = new System.Collections.ObjectModel.ObservableCollection<string>(sub.Component.WipIds.OrderBy(w => w.Timestamp).Select(w => w.WipId).ToList());
                item.Notes = new System.Collections.ObjectModel.ObservableCollection<NoteViewModel>(
                    sub.Component.Notes.Select(n => new NoteViewModel
                    {
                        ComponentId = n.ComponentId,
                        Id = n.Id,
                        Timestamp = n.Timestamp,
                        Username = n.UserName,
                        Note = n.Note
                    })
                );
                // Notes are named after item.Name only once the item is fully built, so they use
                // the final name.
                foreach (var n in item.Notes) { n.ComponentName = item.Name; }

                foreach (var elem in item.Elements)
                {
                    // Not all ComponentViewModels will have the same elements,
                    // and not all elements will have a value. This should be handled:
                    var dbce = sub.Component.ComponentElements.FirstOrDefault(e => e.ElementID == elem.ElementId);
                    // Elements with no stored value are set to null rather than keeping an earlier
                    // value.
                    elem.Value = dbce == null ? null : dbce.Value;
                }

                // Only some mount fields are copied here: id, forces, lubrication, misfit,
                // timestamp and chart. Restore copies the full set.
                if (item is MountedComponentViewModel)
                {
                    (item as MountedComponentViewModel).MountData = mount == null ? null : new ViewModels.MountData
                    {
                        Id = mount.Id,
                        AarMaxForce = mount.MaximumForce ?? 0,
                        AarMinForce = mount.MinimumForce ?? 0,
                        LubricationType = mount.LubricationType,
                        Misfit = (MisfitCode)mount.Misfit.GetValueOrDefault(),
                        MountTimestamp = mount.MountTimeStamp,
                        ChartData = mount.Chart?.Data != null ? mount.Chart.Data : null
                    };
                }

                // Reset after every assignment above, so the item is returned with HasEdits false
                // even if those assignments changed it.
                item.HasEdits = false;

                return item;
            }
        }
    }
}
