using System;
using System.Linq;
using System.Collections.Generic;
using System.Data.Entity;
using BRIRAVIK.Data;
using RENBEVIA.Reports;
using ALRATRA;
using System.Data.Entity.Core.Objects;
using System.ServiceModel;
using BRIRAVIK.Common;
using ALRATRA.Logging;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;
using EntityState = System.Data.Entity.EntityState;
using Database = BRIRAVIK.Data.Database;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// Assembly related services that are implemented as direct call to the database
    /// </summary>
    public partial class DbAssemblyService : IAssemblyService, ISearchService
    {
        #region IAssemblyService Implementation

        /// <summary>
        /// Find most recent assemblies of the given type for the given shop and up to the given counter. 
        /// It uses the last modification date of the component to determine the most recent assemblies.
        /// </summary>
        /// <param name="shopCode">5letter AAR Shop Code</param>
        /// <param name="componentType">Component Type (case-insensitive)</param>
        /// <param name="counter">The quantity of records to be retrieved. Default is 10.</param>
        /// <returns></returns>
        public IEnumerable<AssemblyViewModel> FindMostRecent(string shopCode, string componentType, int counter)
        {
            // A zero or negative counter falls back to the default of 10 records.
            if (counter <= 0) counter = 10;

            using (LORRANIA6Entities context = Database.getEntities())
            {
                // Only componentType is uppercased, so it matches stored names regardless of case.
                // shopCode must match exactly. Take applies after ordering, so the newest rows by
                // component LastModified are kept.
                var query = (from c in context.Assemblies
                             where c.Component.AARShopCode == shopCode && c.Component.ComponentTypeName == componentType.ToUpper()
                             orderby c.Component.LastModified descending
                             select c).Take(counter);

                // The results are materialized before the context is disposed at the end of the
                // using block.
                return CreateAssemblyViewModel(query, false).ToList();
            }
        }

        /// <summary>
        /// Get a list containing the AssemblyId and Timestamp (date the first time the assembly was ready) of each assembly that 
        /// was wheelpressed in the specified timeframe.
        /// </summary>
        /// <param name="shopCode">5letter AAR Shop Code</param>
        /// <param name="machineNumber">Wheel Press Machine Number</param>
        /// <param name="startDate">Start Date</param>
        /// <param name="endDate">End Date</param>
        /// <returns></returns>
        public IEnumerable<HistoryItem> WheelPressHistory(string shopCode, short machineNumber, DateTime startDate, DateTime endDate)
        {
            using (LORRANIA6Entities context = Database.getEntities())
            {
                // The window is half-open: startDate is included and endDate is excluded. Passing
                // midnight of two consecutive days therefore covers exactly one day. ToList runs
                // the query before grouping.
                var results = context.MountDatas
                                     .Where(md =>
                                         md.AARShopCode == shopCode
                                         && md.MachineNumber == machineNumber
                                         && md.Component.ComponentTypeName == "WHEEL"
                                         && md.MountTimeStamp >= startDate
                                         && md.MountTimeStamp < endDate
                                     )
                                     .OrderByDescending(md => md.MountTimeStamp)
                                     .Select(md => new HistoryItem
                                     {
                                         AssemblyId = md.AssemblyID,
                                         Timestamp = md.MountTimeStamp
                                     })
                                     .ToList();

                // The list is already materialized, so grouping runs in memory. It keeps one item
                // per assembly, the one with the latest mount. An assembly with two wheel mounts
                // in the window, at 08:10 and 08:25, appears once with 08:25.
                return results.GroupBy(a => a.AssemblyId)
                              .Select(grp => grp.OrderByDescending(a => a.Timestamp).First());
            }
        }

        /// <summary>
        /// Given a list of where conditions (specifying a query with similar syntax to SQL), 
        /// return the list of all the assemblies that matching this requirement.
        /// </summary>
        /// <param name="whereConditions">Query</param>
        /// <returns></returns>
        /// <remarks>Currently only used by the Wheel Press History.</remarks>
        public IEnumerable<HistoryItem> WheelPressHistory(List<WhereCondition> whereConditions)
        {
            using (LORRANIA6Entities context = Database.getEntities())
            {
                var query = GetQueryable(context.Assemblies.AsQueryable(), whereConditions);
                // ToList runs the query while the context is still open. The assembly's
                // ComponentID is reported as the AssemblyId.
                return query.Select(a => new HistoryItem { AssemblyId = a.ComponentID, Timestamp = a.Timestamp }).ToList();
            }
        }

        /// <summary>
        /// Returns the mount date immediately before the given date. The search is done for the given shop and wheel press.
        /// </summary>
        /// <param name="aarShopCode">Shop Code where the wheel press is</param>
        /// <param name="machineNumber">Wheel Press Machine Number</param>
        /// <param name="currentDate">Date from which find the preceeding mount date</param>
        /// <returns></returns>
        public DateTime? GetPreviousMountDate(string aarShopCode, short machineNumber, DateTime currentDate)
        {
            using (LORRANIA6Entities context = Database.getEntities())
            {
                // The comparison is against currentDate.Date, so assemblies timestamped on the
                // same day are excluded, even earlier that day. Only assemblies with at least one
                // mount on this shop and machine count.
                var firstAssembly = context.Assemblies
                    .Where(a => a.Timestamp != null && a.Timestamp < currentDate.Date && a.MountDatas.Any(md => md.AARShopCode == aarShopCode && md.MachineNumber == machineNumber))
                    .OrderByDescending(a => a.Timestamp)
                    .FirstOrDefault();

                // Only the date part is returned, and the result is null when no earlier assembly
                // exists.
                return firstAssembly?.Timestamp?.Date;
            }
        }

        /// <summary>
        /// Returns the mount date immediately after the given date. The search is done for the given shop and wheel press.
        /// </summary>
        /// <param name="aarShopCode">Shop Code where the wheel press is</param>
        /// <param name="machineNumber">Wheel Press Machine Number</param>
        /// <param name="currentDate">Date from which find the next mount date</param>
        /// <returns></returns>
        public DateTime? GetNextMountDate(string aarShopCode, short machineNumber, DateTime currentDate)
        {
            using (LORRANIA6Entities context = Database.getEntities())
            {
                // The search starts at midnight of the following day, so later mounts on the same
                // day as currentDate are skipped. For a currentDate of 14:30 on any day, matches
                // begin at 00:00 the next day.
                var nextDate = currentDate.Date.AddDays(1);

                var firstAssembly = context.Assemblies
                    .Where(a => a.Timestamp != null && a.Timestamp >= nextDate && a.MountDatas.Any(md => md.AARShopCode == aarShopCode && md.MachineNumber == machineNumber))
                    .OrderBy(a => a.Timestamp)
                    .FirstOrDefault();

                // Only the date part is returned, and the result is null when no later assembly
                // exists.
                return firstAssembly?.Timestamp?.Date;
            }
        }

        /// <summary>
        /// Returns the list of Assemblies that have been pressed on the specified date (up to the minute).
        /// </summary>
        /// <param name="shopCode"></param>
        /// <param name="machineNumber"></param>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <returns></returns>
        public IEnumerable<AssemblyViewModel> GetWheelsetsByMountDate(string shopCode, short machineNumber, DateTime startDate, DateTime endDate)
        {
            // The filter uses the MountTimeStamp of any mount on this shop and machine, but
            // ordering and the null check use the assembly's own Timestamp.
            using (LORRANIA6Entities context = Database.getEntities())
            {
                // Note: trying to start from the MountData table is not domable because we need the assemblyId
                var query = context.Assemblies
                    .AsNoTracking()
                    .Where(a => a.Timestamp != null
                             && a.MountDatas.Any(md => md.AARShopCode == shopCode 
                                                    && md.MachineNumber == machineNumber 
                                                    && md.MountTimeStamp >= startDate && md.MountTimeStamp < endDate))
                    .OrderByDescending(a => a.Timestamp); 
                
                return CreateAssemblyViewModel(query, true);
            }
        }
        #endregion IAssemblyService Implementation

    }
}
