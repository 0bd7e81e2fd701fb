/*
 * Looks up components, inspections and mount records for a shop and moves records from one
 * component to a newly created one during a split. Each method opens its own context from
 * Database.getEntities, runs a LINQ query and, for components and inspections, hands the entities
 * to CreateComponentViewModel or CreateInspectionViewModel. Mount records are projected into
 * MountData objects directly, with nullable columns turned into defaults. SplitComponent is the
 * one writer: it saves a copy of the component and then repoints snapshots, assembly
 * subcomponents, inspections and mount records to it before one SaveChanges call.
 */
using ALRATRA.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using BRIRAVIK.Common;
using BRIRAVIK.Data;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Security;
using System.Collections;
using MountData = BRIRAVIK.Services.ViewModels.MountData;

namespace BRIRAVIK.Services
{
    public partial class DbComponentService : IComponentService, ISearchService
    {
        /// <summary>
        /// Returns components of one type at one shop, filtering on two different columns:
        /// CreationDate must be on or after the start and LastModified on or before the end.
        /// </summary>
        public IEnumerable<ComponentViewModel> FindByDate(string AarShopcode, string componentType, DateTime? startDate, DateTime? endDate)
        {
            // With no start given, the date of the first created component is used at midnight, so
            // the lower bound drops nothing older than that day.
            if (!startDate.HasValue)
                startDate = GetFirstComponentCreated().Date;

            if (!endDate.HasValue)
                endDate = DateTime.Now;

            // ToList at the end runs the query while the context is still open.
            using (var context = Database.getEntities())
            {
                var components = context.Components.Where(c => c.AARShopCode == AarShopcode && c.ComponentTypeName == componentType)
                    .Where(st => st.CreationDate >= startDate)
                    .Where(et => et.LastModified <= endDate);

                return CreateComponentViewModel(components).ToList();
            }
        }

        /// <summary>
        /// Returns up to counter components of this service's own _shopCode, newest LastModified
        /// first.
        /// </summary>
        public IEnumerable<ComponentViewModel> FindMostRecent(int counter)
        {
            // A zero or negative count falls back to 10, so FindMostRecent(0) returns at most ten
            // components.
            if (counter <= 0)
                counter = 10;

            using (var context = Database.getEntities())
            {
                var components = (context.Components.Where(c => c.AARShopCode == _shopCode)
                    .OrderByDescending(c => c.LastModified))
                    .Take(counter);

                return CreateComponentViewModel(components).ToList();
            }
        }

        public IEnumerable<ComponentViewModel> FindMostRecent(string componentType, int counter)
        {
            if (counter <= 0)
                counter = 10;

            using (var context = Database.getEntities())
            {
                // The type name is matched against the upper-cased argument, so "axle" and "Axle"
                // both look for "AXLE".
                var components = (context.Components.Where(c => c.AARShopCode == _shopCode && c.ComponentType.Name == componentType.ToUpper())
                    .OrderByDescending(c => c.LastModified))
                    .Take(counter);

                return CreateComponentViewModel(components).ToList();
            }
        }

        /// <summary>
        /// Looks up the component that has a WIP id equal to wipId; a null aarShopCode searches
        /// every shop, and FirstOrDefault gives null when nothing matches.
        /// </summary>
        public ComponentViewModel FindByWipid(string aarShopCode, string wipId)
        {
            using (var context = Database.getEntities())
            {
                var components = context.Components.Where(c => (aarShopCode == null || c.AARShopCode == aarShopCode) && c.WipIds.Any(w => w.WipId == wipId));
                return CreateComponentViewModel(components).FirstOrDefault();
            }
        }

        /// <summary>
        /// Same lookup as FindByWipid but on the CID column; a null shop code again means any shop.
        /// </summary>
        public ComponentViewModel FindByCid(string aarShopCode, string cid)
        {
            using (var context = Database.getEntities())
            {
                var components = context.Components.Where(c => (aarShopCode == null || c.AARShopCode == aarShopCode) && c.CID == cid);
                return CreateComponentViewModel(components).FirstOrDefault();
            }
        }

        /// <summary>
        /// Unlike FindByWipid this is a substring match and returns every hit, so "123" also finds
        /// a component whose WIP id is "A1234".
        /// </summary>
        public IEnumerable<ComponentViewModel> WhereWipId(string aarShopCode, string wipId)
        {
            using (var context = Database.getEntities())
            {
                var components = context.Components.Where(c => (aarShopCode == null || c.AARShopCode == aarShopCode) && c.WipIds.Any(w => w.WipId.Contains(wipId)));
                return CreateComponentViewModel(components).ToList();
            }
        }

        /// <summary>
        /// Selects components that appear in any shipment detail row of the given shipment, across
        /// all shops.
        /// </summary>
        public IEnumerable<ComponentViewModel> GetByShipmentId(Guid shipmentId)
        {
            using (var context = Database.getEntities())
            {
                var components = context.Components.Where(a => a.ShipmentDetails.Any(sd => sd.ShipmentID == shipmentId));
                return CreateComponentViewModel(components);
            }
        }

        public IEnumerable<ComponentViewModel> GetByLocationId(int locationId)
        {
            using (var context = Database.getEntities())
            {
                // A component counts only when one of its location records for this location still
                // has no TimeOut.
                var components = context.Components.Where(c => c.ComponentLocations.Any(l => l.LocationId == locationId && l.TimeOut == null));
                return CreateComponentViewModel(components);
            }
        }

        /// <summary>
        /// The latest inspection is the first row after sorting by Timestamp descending; null is
        /// returned when the component has none.
        /// </summary>
        public ComponentInspectionViewModel GetLastInspection(Guid componentId)
        {
            using (var context = Database.getEntities())
            {
                var inspection = context.ComponentInspections.Where(i => i.ComponentID == componentId).OrderByDescending(x => x.Timestamp).FirstOrDefault();
                if (inspection == null)
                    return null;

                return CreateInspectionViewModel(inspection);
            }
        }

        public ComponentInspectionViewModel GetLastInspection(Guid componentId, string inspectionDefinition)
        {
            using (var context = Database.getEntities())
            {
                // Narrows the latest-inspection search to one inspection definition, matched by
                // its Name.
                var inspection = context.ComponentInspections.Where(i => i.ComponentID == componentId && i.ComponentInspectionDefinition.Name == inspectionDefinition).OrderByDescending(x => x.Timestamp).FirstOrDefault();
                if (inspection == null)
                    return null;

                return CreateInspectionViewModel(inspection);
            }
        }

        public ComponentInspectionViewModel GetLastInspection(Guid componentId, Guid inspectionDefinitionId)
        {
            using (var context = Database.getEntities())
            {
                // Same as the name overload but matches the definition by its id.
                var inspection = context.ComponentInspections.Where(i => i.ComponentID == componentId && i.ComponentInspectionDefinitionId == inspectionDefinitionId).OrderByDescending(x => x.Timestamp).FirstOrDefault();
                if (inspection == null)
                    return null;

                return CreateInspectionViewModel(inspection);
            }
        }

        /// <summary>
        /// Builds a MountData from one stored mount record, or returns null when no record has that
        /// id.
        /// </summary>
        public MountData GetMountData(Guid mountId)
        {
            using (var context = Database.getEntities())
            {
                var dbMountData = context.MountDatas.FirstOrDefault(md => md.Id == mountId);
                if (dbMountData != null)
                {
                    // Nullable shift, sequence, force and misfit columns become 0 through
                    // GetValueOrDefault; a missing misfit is therefore cast as MisfitCode 0.
                    // SpikeStartForce and PeakForce are copied as stored here, while
                    // GetComponentMountData maps null to 0.
                    MountData mountData = new MountData
                    {
                        Id = dbMountData.Id,
                        AarShopCode = dbMountData.AARShopCode,
                        MachineNumber = dbMountData.MachineNumber,
                        MachineName = dbMountData.Machine.MachineName,
                        Operator = dbMountData.Operator,
                        Shift = dbMountData.Shift.GetValueOrDefault(),
                        SequenceNumber = dbMountData.SequenceNumber.GetValueOrDefault(),
                        AarMaxForce = dbMountData.MaximumForce.GetValueOrDefault(),
                        AarMinForce = dbMountData.MinimumForce.GetValueOrDefault(),
                        LubricationType = dbMountData.LubricationType,
                        Misfit = (MisfitCode)dbMountData.Misfit.GetValueOrDefault(),
                        MountTimestamp = dbMountData.MountTimeStamp,
                        ChartData = dbMountData.Chart == null || dbMountData.Chart.Data == null ? null : dbMountData.Chart.Data,
                        SpikeStartForce = dbMountData.SpikeStartForce,
                        PeakForce = dbMountData.PeakForce,
                        Remount = dbMountData.Remount,
                        Reviewers = dbMountData.ReviewedBy.Select(r => r.Reviewer).ToArray(),
                        Comment = dbMountData.Comment
                    };
                    return mountData;
                }
                return null;
            }
        }

        public IEnumerable<MountData> GetComponentMountData(ComponentViewModel component)
        {
            using (var context = Database.getEntities())
            {
                // Chart and ReviewedBy are loaded eagerly and ToList pulls the rows into memory
                // before Select, so GetValueOrDefault, the null checks and ToArray run in .NET
                // rather than in the query. Only mounts of this component in its current parent
                // assembly are returned, so component.ParentAssembly must be set.
                var mounts = context.MountDatas.Include("Chart").Include("ReviewedBy").Where(md => md.ComponentID == component.Id && md.AssemblyID == component.ParentAssembly.Id).ToList()
                    .Select(mount => new MountData
                    {
                        Id = mount.Id,
                        AarShopCode = mount.AARShopCode,
                        MachineNumber = mount.MachineNumber,
                        MachineName = mount.Machine.MachineName,
                        Operator = mount.Operator,
                        Shift = mount.Shift.GetValueOrDefault(),
                        SequenceNumber = mount.SequenceNumber.GetValueOrDefault(),
                        AarMaxForce = mount.MaximumForce.GetValueOrDefault(),
                        AarMinForce = mount.MinimumForce.GetValueOrDefault(),
                        LubricationType = mount.LubricationType,
                        Misfit = (MisfitCode)mount.Misfit.GetValueOrDefault(),
                        MountTimestamp = mount.MountTimeStamp,
                        ChartData = mount.Chart == null || mount.Chart.Data == null ? null : mount.Chart.Data,
                        SpikeStartForce = mount.SpikeStartForce ?? 0,
                        PeakForce = mount.PeakForce ?? 0,
                        Remount = mount.Remount,
                        Reviewers = mount.ReviewedBy.Select(r => r.Reviewer).ToArray(),
                        Comment = mount.Comment
                    }).ToList();
                return mounts;
            }
        }

        /// <summary>
        /// Moves part of a component's history onto a new component record: the copy is saved first
        /// and then every reference listed below is pointed at the copy. The optional lists pick
        /// which inspections and mount records move; null leaves them on the old component.
        /// </summary>
        public void SplitComponent(Guid assemblyId, ComponentViewModel component, List<MountData> mountDataList = null, List<ComponentInspectionViewModel> inspectionList = null)
        {
            using (var context = Database.getEntities())
            {
                var existingComponent = context.Components.FirstOrDefault(c => c.ID == component.Id);
                if (existingComponent == null)
                    throw new Exception("Split component failed. Could not find component being split");
                // The assembly row is found through its ComponentID, and the same id is used below
                // as the AssemblyId of snapshots.
                var assembly = context.Assemblies.FirstOrDefault(a => a.ComponentID == assemblyId);
                if (assembly == null)
                    throw new Exception("Split component failed. Could not find assembly the component is being split from.");
                //Create new component instance to split in the database
                component.Id = null;
                // With Id cleared, Save must come back with a new Id; otherwise the split stops
                // before anything else changes in this context.
                if (!Save(component) || component.Id == null)
                    throw new Exception("Split component failed. Could not create new component.");
                // The new component is read through this context so that its entity can be
                // referenced by the changes saved at the end.
                var newComponent = context.Components.FirstOrDefault(c => c.ID == component.Id);
                if (newComponent == null)
                    throw new Exception(string.Format("Split component failed. Could not retrieve new component {0}.", component?.Id));
                //Adjust assembly snapshots
                var snaps = context.AssemblySnapshots.Where(a => a.AssemblyId == assemblyId && a.Subcomponents.Any(s => s.ComponentId == existingComponent.ID)).ToList();
                foreach (var snap in snaps)
                {
                    var changedComponent = snap.Subcomponents.FirstOrDefault(a => a.ComponentId == existingComponent.ID);
                    if (changedComponent != null)
                        changedComponent.ComponentId = newComponent.ID;
                }
                //Reroute old assembly subcompopnents to the new component
                var subs = assembly.AssemblySubcomponents.Where(sub => sub.ComponentID == existingComponent.ID).ToList();
                foreach (var sub in subs)
                {
                    // A fresh row keeps the assembly, type name and Position of the old one and
                    // only changes ComponentID.
                    var split = new AssemblySubcomponent()
                    {
                        AssemblyID = sub.AssemblyID,
                        ComponentID = newComponent.ID,
                        ComponentTypeName = sub.ComponentTypeName,
                        Position = sub.Position
                    };
                    assembly.AssemblySubcomponents.Remove(sub);
                    assembly.AssemblySubcomponents.Add(split);
                }
                //Reroute inspections
                if (inspectionList != null)
                {
                    foreach (var inspection in inspectionList)
                    {
                        // Each listed inspection is found again by id in this context so that the
                        // change is tracked and saved.
                        var change = context.ComponentInspections.FirstOrDefault(i => i.ID == inspection.Id);
                        change.ComponentID = newComponent.ID;
                    }
                }
                //Reroute mount records
                if (mountDataList != null && newComponent.ComponentType.IsMountable)
                {
                    foreach (var item in mountDataList)
                    {
                        var change = context.MountDatas.FirstOrDefault(m => m.Id == item.Id);
                        change.ComponentID = newComponent.ID;
                    }
                }
                // One SaveChanges call, stamped with the current user's name, stores the snapshot,
                // subcomponent, inspection and mount changes together.
                context.SaveChanges(CurrentUser.Username);
            }
        }
    }
}
