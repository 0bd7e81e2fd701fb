/*
 * Reads wheel-set assembly data from the Entity Framework context for four operations: paged
 * demount history for one shop and machine, a paged boring-mill trend of pressed wheel sets, the
 * assemblies most recently changed on a machine, and removal of one subcomponent from an assembly.
 * Each method opens its own context from Database.getEntities and disposes it before returning, so
 * no state is shared between calls. The query methods return materialized lists, so callers never
 * touch the context after it closes.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Dynamic.Core;
using ALRATRA.Logging;
using BRIRAVIK.Common;
using BRIRAVIK.Data;
using BRIRAVIK.Security;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using Assembly = BRIRAVIK.Data.Assembly;
using Component = BRIRAVIK.Data.Component;
using Database = BRIRAVIK.Data.Database;

namespace BRIRAVIK.Services
{
    public partial class DbAssemblyService : IAssemblyService, ISearchService
    {

        #region IAssemblyService Members

        #region Public Methods

        /// <summary>
        /// The date window includes startDate and excludes endDate. A componentType of "ALL", in
        /// any letter case, turns off the type filter. Results are newest first. With skip=20 and
        /// take=10 the call returns the 21st to 30th newest demounts. A null, zero or negative take
        /// returns every record after the skipped ones.
        /// </summary>
        public IEnumerable<DemountLogItem> DemountHistory(string aarShopCode, short machineNo, DateTime startDate,
          DateTime endDate, string componentType, int skip=0, int? take = null)
        {
            using (var db = Database.getEntities())
            {
                // Skip is given as a lambda so the value goes to SQL as a parameter rather than a
                // constant.
                var records = db.DemountDatas.Where(d => d.AARShopCode == aarShopCode
                                                   && d.MachineNumber == machineNo
                                                   && d.DemountDate >= startDate
                                                   && d.DemountDate < endDate
                                                   && ((componentType.Equals("ALL", StringComparison.InvariantCultureIgnoreCase) ||
                                                        d.MountData.Component.ComponentTypeName == componentType)))
                                                   .OrderByDescending(d => d.DemountDate).Skip(() => skip);

                if (take.HasValue && take.Value > 0)
                {
                    records = records.Take(() => take.Value);
                }

                // The anonymous projection runs in SQL, including the SerialNumber lookup on the
                // component's first element whose property name is "SerialNumber". The second
                // Select maps the rows to DemountLogItem in memory after the first ToList.
                return records.Select(d => new
                {
                    d.AssemblyID,
                    d.ComponentID,
                    d.MountId,
                    d.MountData.Component.ComponentType.Description,
                    d.DemountDate,
                    d.Operator,
                    SerialNumber = d.MountData.Component.ComponentElements.FirstOrDefault(ce => ce.ElementDescription.PropertyName == "SerialNumber").Value,
                    d.Disposition,
                    d.Comment
                }).ToList()
                 .Select(x => new DemountLogItem
                 {
                     MountId = x.MountId.GetValueOrDefault(),
                     AssemblyId = x.AssemblyID,
                     ComponentId = x.ComponentID,
                     ComponentType = x.Description,
                     DemountTime = x.DemountDate,
                     Operator = x.Operator,
                     SerialNumber = x.SerialNumber,
                     Disposition = x.Disposition,
                     Comment = x.Comment
                 }).ToList();
            }
        }

        public IEnumerable<BoringMillTrendPoint> GetBoringMillTrend(int skip, int take, int? boringMillMachine = null, int? wheelPressMachine = null)
        {
            // A non-positive take returns an empty list without opening a context.
            if (take <= 0) return new List<BoringMillTrendPoint>();

            using (var db = Database.getEntities())
            {
                // We use a few subqueries, but we want SQL to do that for us rather than loading a ton of entities and
                // (of course) askng the DB each time anyway.
                var assemblies = db.Assemblies.Where(a => a.MountDatas.Any(
                    md => md.IsCurrent &&
                          md.Component.ComponentTypeName == "WHEEL" &&
                          (wheelPressMachine == null || md.MachineNumber == wheelPressMachine)));

                // With a boring mill given, only assemblies that have a subcomponent inspected on
                // that machine are kept.
                if (boringMillMachine != null)
                {
                    assemblies = assemblies.Where(a =>
                        a.AssemblySubcomponents.Any(
                            sub =>
                                sub.Component.ComponentInspections.Any(i => i.MachineNumber == boringMillMachine)));
                }

                // Sorts by the timestamp of the first current wheel mount that meets the same
                // wheel-press filter. Skip and Take are applied after that sort, so pages follow
                // mount time from newest to oldest.
                var records =
                    assemblies.OrderByDescending(a => a.MountDatas.FirstOrDefault(md => md.IsCurrent && md.Component.ComponentTypeName == "WHEEL" && (wheelPressMachine == null || md.MachineNumber == wheelPressMachine)).MountTimeStamp)
                        .Skip(() => skip)
                        .Take(() => take);

                // The whole projection becomes one SQL query. MaxForce and MinForce come from the
                // first current wheel mount, without the wheel-press filter. MountTime is the
                // latest timestamp among current wheel mounts.
                var generatedList = records.Select(a =>
                            new BoringMillTrendPoint
                            {
                                // Closet mount records representing a pressed set
                                MaxForce = a.MountDatas.FirstOrDefault(md => md.Component.ComponentTypeName == "WHEEL" && md.IsCurrent).MaximumForce,
                                MinForce = a.MountDatas.FirstOrDefault(md => md.Component.ComponentTypeName == "WHEEL" && md.IsCurrent).MinimumForce,
                                MountTime = a.MountDatas.Where(md => md.Component.ComponentTypeName == "WHEEL" && md.IsCurrent).Max(md => md.MountTimeStamp),

                                Wheel1PeakForce = a.MountDatas.FirstOrDefault(md => md.Component.ComponentTypeName == "WHEEL" && md.Position == 1 && md.IsCurrent) == null ? null :
                                        a.MountDatas.FirstOrDefault(md =>
                                            md.Component.ComponentTypeName == "WHEEL" &&
                                            md.Position == 1 && md.IsCurrent).PeakForce,

                                Wheel2PeakForce = a.MountDatas.FirstOrDefault(md => md.Component.ComponentTypeName == "WHEEL" && md.Position == 2 && md.IsCurrent) == null ? null :
                                        a.MountDatas.FirstOrDefault(md =>
                                            md.Component.ComponentTypeName == "WHEEL" &&
                                            md.Position == 2 && md.IsCurrent).PeakForce,

                                WheelsetId = a.ComponentID,

                                Wheel1Id = a.AssemblySubcomponents.FirstOrDefault(s => s.ComponentTypeName == "WHEEL" && s.Position == 1).ComponentID,

                                Wheel2Id = a.AssemblySubcomponents.FirstOrDefault(s => s.ComponentTypeName == "WHEEL" && s.Position == 2).ComponentID,
                            })
                        .ToList();

                return generatedList;
            }
        }

        public IEnumerable<RecentAssemblyItem> RecentAssemblies(int count, string aarShopCode, short machineNumber)
        {

            // Keeps assemblies with a current mount at this shop and machine, sorts them by the
            // component's LastModified with the newest first, and returns at most count items.
            using (var db = Database.getEntities())
                return
                    db.Assemblies.Where(a => a.MountDatas.Any(m => m.IsCurrent && m.AARShopCode == aarShopCode && m.MachineNumber == machineNumber)).OrderByDescending(a => a.Component.LastModified)
                        .Take(count)
                        .Select(a => new RecentAssemblyItem { AssemblyId = a.ComponentID, LastModified = a.Component.LastModified, ConfigurationType = a.AssemblyConfiguration.Name })
                        .ToList();
        }

        /// <summary>
        /// Returns false when the assembly or the subcomponent is not found, and in that case
        /// nothing is saved.
        /// </summary>
        public bool RemoveSubcomponent(Guid assemblyId, Guid componentId)
        {
            using (var db = Database.getEntities())
            {
                var assembly = db.Assemblies.FirstOrDefault(a => a.ComponentID == assemblyId);
                if (assembly == null)
                    return false;

                var subcomponent = assembly.AssemblySubcomponents.FirstOrDefault(s => s.ComponentID == componentId);
                if (subcomponent == null)
                    return false;

                // The delete and the snapshot row are saved together by the single SaveChanges
                // call below. The snapshot records the assembly's subcomponent collection as it
                // stands after the Remove call.
                db.AssemblySubcomponents.Remove(subcomponent);
                db.AssemblySnapshots.Add(new AssemblySnapshot
                {
                    AssemblyId = assembly.ComponentID,
                    Subcomponents = assembly.AssemblySubcomponents.Select(s => new AssemblySnapshot_Components
                    {
                        ComponentId = s.ComponentID,
                        ComponentTypeName = s.ComponentTypeName,
                        Position = s.Position,
                    }).ToList(),
                });
                // The current user's name is passed to SaveChanges along with the changes.
                db.SaveChanges(CurrentUser.Username);

            }
            return true;
        }
        #endregion
        #endregion
    }
}
