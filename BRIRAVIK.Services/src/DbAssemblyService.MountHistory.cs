/*
 * Reads mount records from the entity model and turns them into view items for display.
 * MountHistory pages through a machine's mounts in a shop over a time window, newest first.
 * GetMountHistory lists every mount of one assembly together with its latest demount. Each method
 * opens its own context, has the database fill an anonymous projection, materializes it with
 * ToList, and then maps the rows in memory to the view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRIRAVIK.Services.ViewModels;
using System.Data.Entity;
using System.ServiceModel;
using BRIRAVIK.Data;
using BRIRAVIK.Services.Services.Interfaces;
using Database = BRIRAVIK.Data.Database;

namespace BRIRAVIK.Services
{
    public partial class DbAssemblyService : IAssemblyService, ISearchService
    {
        /// <summary>
        /// startDate is inclusive and endDate exclusive. A componentType of "ALL", in any letter
        /// case, turns off the type filter. For example, skip 20 and take 10 return the 21st to
        /// 30th newest mounts.
        /// </summary>
        public IEnumerable<PressLogItem> MountHistory(String aarShopCode, Int16 machineNo, DateTime startDate, DateTime endDate, String componentType, int skip = 0, int? take = null)
        {
            // Both ToList calls run inside this block, so the rows are loaded before the context
            // is disposed. Returning the deferred query instead would fail once the caller
            // enumerates it.
            using (var entities = Database.getEntities())
            {
                // The descending sort has to come before Skip, because Entity Framework only pages
                // ordered queries. The lambda forms of Skip and Take send the values as query
                // parameters rather than constants.
                var query = entities.MountDatas.Where(md => md.AARShopCode == aarShopCode &&
                        md.MachineNumber == machineNo &&
                        md.MountTimeStamp >= startDate &&
                        md.MountTimeStamp < endDate &&
                        (componentType.Equals("ALL", StringComparison.InvariantCultureIgnoreCase) ||
                        md.Component.ComponentTypeName == componentType))
                        .OrderByDescending(md => md.MountTimeStamp)
                        .Skip(() => skip);

                // A null, zero or negative take leaves the result unlimited.
                if (take.HasValue && take.Value > 0)
                    query = query.Take(() => take.Value);

                // A component with no "SerialNumber" element gets a null SerialNumber. A null
                // Misfit is read as 0 and cast to MisfitCode before its description is looked up.
                return query.Select(md => new
                {
                    AssemblyId = md.AssemblyID,
                    ComponentId = md.ComponentID,
                    MountId = md.Id,
                    ComponentType = md.Component.ComponentType.Description,
                    MountTime = md.MountTimeStamp,
                    md.Operator,
                    SerialNumber = md.Component.ComponentElements.FirstOrDefault(ce => ce.ElementDescription.PropertyName == "SerialNumber").Value,
                    MisfitStatus = md.Misfit
                })
                .ToList()
                .Select(x => new PressLogItem()
                {
                    AssemblyId = x.AssemblyId,
                    ComponentId = x.ComponentId,
                    MountId = x.MountId,
                    ComponentType = x.ComponentType,
                    MountTime = x.MountTime,
                    Operator = x.Operator,
                    SerialNumber = x.SerialNumber,
                    Status = EnumerationDescription.GetDescription((MisfitCode)x.MisfitStatus.GetValueOrDefault())
                })
                .ToList();
            }
        }

        /// <summary>
        /// Every mount made on the assembly, with the last demount that took the component off
        /// again (none while it is still mounted).
        /// </summary>
        public IEnumerable<MountHistoryItem> GetMountHistory(Guid assemblyId)
        {
            using (var entities = Database.getEntities())
            {
                // No ordering is applied, so items come back in whatever order the database
                // returns. Demount is the one with the latest DemountDate. When there is none, all
                // four Demount fields stay null.
                return entities.MountDatas.Where(md => md.AssemblyID == assemblyId)
                    .Select(md => new
                    {
                        md.Id,
                        md.AssemblyID,
                        md.Component.ComponentTypeName,
                        md.Position,
                        ComponentName = md.Component.ComponentType.Description,
                        SerialNumber = md.Component.ComponentElements.FirstOrDefault(ce => ce.ElementDescription.PropertyName == "SerialNumber").Value,
                        md.MountTimeStamp,
                        Demount = md.DemountDatas.OrderByDescending(d => d.DemountDate)
                            .Select(d => new { d.Machine.MachineName, d.Operator, d.DemountDate, d.Comment }).FirstOrDefault()
                    })
                    .ToList()
                    .Select(x => new MountHistoryItem
                    {
                        Id = x.Id,
                        AssemblyId = x.AssemblyID,
                        ComponentTypeName = x.ComponentTypeName,
                        ComponentIndex = x.Position,
                        ComponentName = x.ComponentName,
                        SerialNumber = x.SerialNumber,
                        MountTimestamp = x.MountTimeStamp,
                        DemountMachine = x.Demount?.MachineName,
                        DemountOperator = x.Demount?.Operator,
                        DemountDate = x.Demount?.DemountDate,
                        DemountComment = x.Demount?.Comment
                    })
                    .ToList();
            }
        }
    }
}
