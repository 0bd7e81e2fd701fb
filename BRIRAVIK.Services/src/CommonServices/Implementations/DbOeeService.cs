/*
 * Reads and writes run rates with their exceptions, quotas and unit times through the Entity
 * Framework context that Database.getEntities returns, and counts a machine's production over a
 * date range. Each public method opens its own context in a using block, queries or changes rows,
 * and maps between entities and view models through the private Convert methods, running queries
 * with ToList or FirstOrDefault before the context is disposed. Saves look a row up by its key,
 * add a new entity when none is found, copy the view model onto it and call SaveChanges once.
 * Times of day and durations are stored as whole milliseconds in int columns and turned back into
 * TimeSpan values on reading. Production totals pick one counting query from the machine's
 * application type, and each query logs and returns 0 when it throws.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using ALRATRA.Logging;
using BRIRAVIK.Data;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Services.Annotations;
using Database = BRIRAVIK.Data.Database;
using Machine = BRIRAVIK.Services.ViewModels.Machine;

namespace BRIRAVIK.Services.CommonServices.Implementations
{
    /// <summary>
    /// Besides the shift service it keeps no state, so calls don't depend on each other and every
    /// database access uses a fresh context.
    /// </summary>
    public class DbOeeService : IOeeService
    {
        /// <summary>
        /// Used only by ConvertQuotaEntity to map a quota's Shift entity. It is created once per
        /// service instance.
        /// </summary>
        private readonly DbShiftSchedulingService _shiftService = new DbShiftSchedulingService();
        #region Run rate

        /// <summary>
        /// The Includes load the machine, its quotas and the exceptions in the same query, because
        /// ConvertRunRateEntity reads Machine and RunRateExceptions after AsEnumerable has switched
        /// to in-memory mapping. ToList runs the query while the context is still open.
        /// </summary>
        public IEnumerable<RunRateViewModel> GetRunRates()
        {
            using (var m = Database.getEntities())
            {
                return m.RunRates
                    .Include(r => r.Machine)
                    .Include(r => r.Machine.Quotas)
                    .Include(r => r.RunRateExceptions)
                    .AsEnumerable()
                    .Select(ConvertRunRateEntity)
                    .ToList();
            }
        }

        /// <summary>
        /// Uses the same mapping as the parameterless overload, filtered in the database on shop
        /// code and machine number. An unknown pair gives an empty list, not null.
        /// </summary>
        public IEnumerable<RunRateViewModel> GetRunRates(string aarShopCode, short machineNumber)
        {
            using (var m = Database.getEntities())
            {
                return m.RunRates
                    .Include(r => r.Machine)
                    .Include(r => r.Machine.Quotas)
                    .Include(r => r.RunRateExceptions)
                    .Where(r => r.AARShopCode == aarShopCode && r.MachineNumber == machineNumber)
                    .AsEnumerable()
                    .Select(ConvertRunRateEntity)
                    .ToList();
            }
        }

        /// <summary>
        /// Yields null when no row has this Id. ConvertUnitTimeEntity also calls this method, so a
        /// second context opens while its caller's context is still open.
        /// </summary>
        public RunRateViewModel GetRunRate(Guid id)
        {
            using (var m = Database.getEntities())
            {
                var runRate = m.RunRates
                    .Include(r => r.Machine)
                    .Include(r => r.Machine.Quotas)
                    .Include(r => r.RunRateExceptions)
                    .Where(r => r.Id == id)
                    .AsEnumerable()
                    .Select(ConvertRunRateEntity)
                    .FirstOrDefault();
                return runRate;
            }
        }

        public void SaveRunRate(RunRateViewModel runRate)
        {
            using (var m = Database.getEntities())
            {
                // The lookup queries the database. A view model whose Id matches no row gets a
                // fresh entity, which is added and then filled in.
                var dbRunRate = m.RunRates.FirstOrDefault(r => r.Id == runRate.Id);

                if (dbRunRate == null)
                {
                    dbRunRate = new RunRate();
                    m.RunRates.Add(dbRunRate);
                }

                // Along with the scalar fields, this replaces the entity's exception collection
                // with new entities built from the view model's list.
                ConvertRunRateViewModel(runRate, dbRunRate);
                m.SaveChanges();
                // The database gives a new run rate its Id: written back, a second save of the
                // same run rate updates its row.
                runRate.Id = dbRunRate.Id;
            }
        }

        /// <summary>
        /// Saves a batch in one context with a single SaveChanges call. Each Id lookup goes to the
        /// database, so entities added earlier in the loop are not found by it. If an existing Id
        /// appears twice, both lookups return the one tracked entity and the later item's values
        /// are saved.
        /// </summary>
        public void SaveRunRates(IEnumerable<RunRateViewModel> runRates)
        {
            using (var m = Database.getEntities())
            {
                // Records which entity each view model was copied to, so Ids can be written back
                // after SaveChanges assigns them. Unlike Add, the indexer does not throw when the
                // same view model object is listed twice.
                var saved = new Dictionary<RunRateViewModel, RunRate>();
                foreach (var runRate in runRates)
                {
                    var dbRunRate = m.RunRates.FirstOrDefault(r=> r.Id == runRate.Id);

                    if (dbRunRate == null)
                    {
                        dbRunRate = new RunRate();
                        m.RunRates.Add(dbRunRate);
                    }

                    ConvertRunRateViewModel(runRate,dbRunRate);
                    saved[runRate] = dbRunRate;
                }

                m.SaveChanges();
                // As in SaveRunRate: new run rates take the Ids the database gave them.
                foreach (var pair in saved)
                    pair.Key.Id = pair.Value.Id;
            }
        }

        /// <summary>
        /// Looks the row up by Id only. A view model with no stored row is ignored and nothing is
        /// saved.
        /// </summary>
        public void RemoveRunRate(RunRateViewModel runRate)
        {
            using (var m = Database.getEntities())
            {
                var dbRunRate = m.RunRates.FirstOrDefault(r => r.Id == runRate.Id);
                
                if (dbRunRate == null) return;

                m.RunRates.Remove(dbRunRate);
                m.SaveChanges();
            }
        }

        /// <summary>
        /// Times are stored as whole milliseconds in int columns: a start of 06:30 becomes
        /// 23,400,000 and an 8-hour unit time becomes 28,800,000. The cast drops fractions of a
        /// millisecond, and an int column holds at most about 24.8 days. Days is the FlaggableDays
        /// value cast to short.
        /// </summary>
        private void ConvertRunRateViewModel(RunRateViewModel vm, RunRate dbRunRate)
        {
            // Convert Run Rate.
            dbRunRate.AARShopCode = vm.AarShopCode;
            // The machine number is read from vm.Machine, so a view model without a Machine throws
            // here.
            dbRunRate.MachineNumber = vm.Machine.MachineNumber;
            dbRunRate.RunRateStart = (int)vm.StartTime.TotalMilliseconds;
            dbRunRate.RunRateEnd = (int) vm.EndTime.TotalMilliseconds;
            dbRunRate.UnitTime = (int)vm.UnitTime.TotalMilliseconds;
            dbRunRate.Days = (short)vm.Days;
            dbRunRate.Name = vm.Name;

            // Convert Run Rate Exceptions.
            dbRunRate.RunRateExceptions.Clear();
            // Each save builds new exception entities instead of updating the old ones. RunRateId
            // comes from each exception view model, not from the run rate being saved.
            dbRunRate.RunRateExceptions = vm.Exceptions.Select(ConvertRunRateExceptionViewModel).ToList();
        }

        /// <summary>
        /// Start and duration go into millisecond ints, so a 15-minute break at 10:00 gives
        /// 36,000,000 and 900,000. A null view model gives null.
        /// </summary>
        private RunRateException ConvertRunRateExceptionViewModel(RunRateExceptionViewModel vm)
        {
            RunRateException exception = null;
            if (vm != null)
            {
                exception = new RunRateException
                {
                    RunRateId = vm.RunRateId,
                    ExceptionStart = (int) vm.StartTime.TotalMilliseconds,
                    ExceptionDuration = (int) vm.Duration.TotalMilliseconds,
                    Days = (short) vm.Days,
                    Description = vm.Description
                };
            }

            return exception;
        }

        /// <summary>
        /// Reverses ConvertRunRateViewModel: the millisecond columns become TimeSpans again and the
        /// short Days becomes FlaggableDays. dbRunRate.Machine must already be loaded, which the
        /// Includes in the GetRunRate methods ensure. The Machine view model gets null as its
        /// second argument. A null entity gives null.
        /// </summary>
        private RunRateViewModel ConvertRunRateEntity(RunRate dbRunRate)
        {
            RunRateViewModel runRate = null;
            if (dbRunRate != null)
            {
                runRate = new RunRateViewModel
                {
                    Id = dbRunRate.Id,
                    Name = dbRunRate.Name,
                    AarShopCode = dbRunRate.AARShopCode,
                    Machine = new Machine(dbRunRate.AARShopCode, null, dbRunRate.MachineNumber, dbRunRate.Machine.MachineName,dbRunRate.Machine.ApplicationType),
                    StartTime = TimeSpan.FromMilliseconds(dbRunRate.RunRateStart),
                    EndTime = TimeSpan.FromMilliseconds(dbRunRate.RunRateEnd),
                    UnitTime = TimeSpan.FromMilliseconds(dbRunRate.UnitTime),
                    Days = (FlaggableDays)dbRunRate.Days,
                    Exceptions = dbRunRate.RunRateExceptions.Select(ConvertRunRateExceptionEntity).ToList()
                };
            }
            return runRate;
        }

        /// <summary>
        /// Reverses ConvertRunRateExceptionViewModel. A null entity gives null.
        /// </summary>
        private RunRateExceptionViewModel ConvertRunRateExceptionEntity(RunRateException dbException)
        {
            RunRateExceptionViewModel exceptionVm = null;
            if (dbException != null)
            {
                exceptionVm = new RunRateExceptionViewModel
                {
                    RunRateId = dbException.RunRateId,
                    StartTime = TimeSpan.FromMilliseconds(dbException.ExceptionStart),
                    Duration = TimeSpan.FromMilliseconds(dbException.ExceptionDuration),
                    Days = (FlaggableDays)dbException.Days,
                    Description = dbException.Description
                };
            }

            return exceptionVm;
        }

        #endregion

        #region Quotas

        /// <summary>
        /// Reads every stored procedure name from sysobjects (type 'P') and keeps those that start
        /// with "Quota". If the connection fails to open, the result is null rather than an empty
        /// list.
        /// </summary>
        public IEnumerable<string> GetQuotaStoredProcedures()
        {
            using (var con = new SqlConnection(Database.sqlConnectionString))
            {
                try
                {
                    con.Open();
                }
                catch
                {
                    return null;
                }

                var command = new SqlCommand("SELECT Name FROM dbo.sysobjects WHERE (type = 'P')", con);//query the database for procedures

                command.CommandType = System.Data.CommandType.Text;


                var procNames = new List<string>();
                var dataReader = command.ExecuteReader();
                while (dataReader.Read())//all the procs into the list
                    procNames.Add(dataReader["Name"].ToString());                //add the name to the list
                dataReader.Close();

                // StartsWith here is case-sensitive, so a name like "quotaDaily" is dropped. The
                // filter runs in memory after all names have been read.
                var quotaProcs = procNames.Where(n => n.StartsWith("Quota")).ToList();

                return quotaProcs;
            }
        }

        /// <summary>
        /// Machine and Shift are included because ConvertQuotaEntity reads both after AsEnumerable.
        /// </summary>
        public IEnumerable<QuotaViewModel> GetQuotas()
        {
            using (var m = Database.getEntities())
            {
                return m.Quotas
                    .Include("Machine")
                    .Include("Shift")
                    .AsEnumerable()
                    .Select(ConvertQuotaEntity)
                    .ToList();
            }
        }

        /// <summary>
        /// Filters in the database by shop code only, so the result spans all machines and shifts
        /// of that shop.
        /// </summary>
        public IEnumerable<QuotaViewModel> GetQuotas(string aarShopCode)
        {
            using (var m = Database.getEntities())
            {
                return m.Quotas
                    .Include("Machine")
                    .Include("Shift")
                    .Where(r => r.AARShopCode == aarShopCode)
                    .AsEnumerable()
                    .Select(ConvertQuotaEntity)
                    .ToList();
            }
        }

        public IEnumerable<QuotaViewModel> GetQuotas(string aarShopCode, short machineNumber)
        {
            using (var m = Database.getEntities())
            {
                return m.Quotas
                    .Include("Machine")
                    .Include("Shift")
                    .Where(r => r.AARShopCode == aarShopCode && r.MachineNumber == machineNumber)
                    .AsEnumerable()
                    .Select(ConvertQuotaEntity)
                    .ToList();
            }
        }

        /// <summary>
        /// Shift, machine number and shop code together identify a quota. With no match the result
        /// is null, because ConvertQuotaEntity returns null for a null entity.
        /// </summary>
        public QuotaViewModel GetQuota(int shiftId, int machineNumber, string shopCode)
        {
            using (var m = Database.getEntities())
            {
                var quota = m.Quotas.Include("Machine")
                    .Include("Shift")
                    .FirstOrDefault(
                        r => r.ShiftId == shiftId && r.MachineNumber == machineNumber && r.AARShopCode == shopCode);

                return ConvertQuotaEntity(quota);
            }
        }

        /// <summary>
        /// The lookup key comes from quota.Shift.Id and quota.Machine, so both must be set. The
        /// lookup and ConvertQuotaViewModel read the shop code from Machine.ShopCode.
        /// </summary>
        public void SaveQuota(QuotaViewModel quota)
        {
            using (var m = Database.getEntities())
            {
                var dbQuota =
                    m.Quotas.Include("Machine")
                        .Include("Shift")
                        .FirstOrDefault(
                            r =>
                                r.ShiftId == quota.Shift.Id && r.MachineNumber == quota.Machine.MachineNumber &&
                                r.AARShopCode == quota.Machine.ShopCode);

                if (dbQuota == null)
                {
                    dbQuota = new Quota();
                    m.Quotas.Add(dbQuota);
                }

                ConvertQuotaViewModel(quota, dbQuota);
                m.SaveChanges();
            }
        }

        /// <summary>
        /// Saves all quotas with one SaveChanges. Lookups query the database, so two items with the
        /// same stored key resolve to one tracked entity and the later item's values are saved.
        /// Entities added earlier in the loop are not found by later lookups.
        /// </summary>
        public void SaveQuotas(IEnumerable<QuotaViewModel> quotas)
        {
            using (var m = Database.getEntities())
            {
                foreach (var quota in quotas)
                {
                    var dbQuota =
                        m.Quotas
                            .FirstOrDefault(
                                r =>
                                    r.ShiftId == quota.Shift.Id && r.MachineNumber == quota.Machine.MachineNumber &&
                                    r.AARShopCode == quota.Machine.ShopCode);

                    if (dbQuota == null)
                    {
                        dbQuota = new Quota();
                        m.Quotas.Add(dbQuota);
                    }

                    ConvertQuotaViewModel(quota,dbQuota);
                }

                m.SaveChanges();
            }
        }

        /// <summary>
        /// Nothing happens if no quota matches the shift, machine number and shop code key.
        /// </summary>
        public void RemoveQuota(QuotaViewModel quota)
        {
            using (var m = Database.getEntities())
            {
                var dbQuota = m.Quotas
                        .FirstOrDefault(
                            r =>
                                r.ShiftId == quota.Shift.Id && r.MachineNumber == quota.Machine.MachineNumber &&
                                r.AARShopCode == quota.Machine.ShopCode);

                if (dbQuota == null) return;

                m.Quotas.Remove(dbQuota);
                m.SaveChanges();
            }
        }

        /// <summary>
        /// The shop code comes from vm.Machine.ShopCode; vm.AarShopCode is not read here.
        /// </summary>
        private void ConvertQuotaViewModel(QuotaViewModel vm, Quota dbQuota)
        {
            dbQuota.AARShopCode = vm.Machine.ShopCode;
            dbQuota.MachineNumber = vm.Machine.MachineNumber;
            dbQuota.Name = vm.Name;
            dbQuota.StoredProcedure = vm.StoredProcedure;
            dbQuota.Goal = vm.Goal;
            // GetValueOrDefault stores a shift without an Id as shift 0.
            dbQuota.ShiftId = vm.Shift.Id.GetValueOrDefault();

        }
        /// <summary>
        /// The shift service maps the included Shift entity. Machine is rebuilt from the included
        /// machine's name and application type. A null entity gives null.
        /// </summary>
        private QuotaViewModel ConvertQuotaEntity(Quota dbQuota)
        {
            QuotaViewModel quota = null;
            if (dbQuota != null)
            {
                quota = new QuotaViewModel
                {
                    AarShopCode = dbQuota.AARShopCode,
                    Name = dbQuota.Name,
                    Machine = new Machine(dbQuota.AARShopCode, null, dbQuota.MachineNumber, dbQuota.Machine.MachineName, dbQuota.Machine.ApplicationType),
                    StoredProcedure = dbQuota.StoredProcedure,
                    Goal = dbQuota.Goal,
                    Shift = _shiftService.ConvertShift(dbQuota.Shift)
                };
            }

            return quota;
        }

        #endregion

        #region Unit Time

        /// <summary>
        /// Without startTime, this returns an open unit time of the run rate, meaning one with no
        /// EndTime. With startTime, a row matches if it has that start or is open. The query has no
        /// ordering, so when both kinds exist either one may come back. Null when nothing matches.
        /// </summary>
        public UnitTimeViewModel GetUnitTime(Guid runRateId, DateTimeOffset? startTime = null)
        {
            using (var entities = Database.getEntities())
            {
                var dbUnitTime = entities.UnitTimes
                    .Include("RunRate")
                    .FirstOrDefault(r => r.RunRateId == runRateId && ((startTime != null && r.StartTime == startTime) || r.EndTime == null));

                return ConvertUnitTimeEntity(dbUnitTime);
            }
        }

        /// <summary>
        /// A unit time is keyed by run rate Id and start time. An unmatched pair adds a new row.
        /// </summary>
        public void SaveUnitTime(UnitTimeViewModel unitTime)
        {
            using (var entities = Database.getEntities())
            {
                var dbUnitTime = entities.UnitTimes
                    .Include("RunRate")
                    .FirstOrDefault(r => r.RunRateId == unitTime.RunRate.Id && r.StartTime == unitTime.StartTime);

                if (dbUnitTime == null)
                {
                    dbUnitTime = new UnitTime();
                    entities.UnitTimes.Add(dbUnitTime);
                }

                ConvertUnitTimeViewModel(unitTime, dbUnitTime);
                entities.SaveChanges();
            }
        }

        /// <summary>
        /// With no matching row, nothing is removed and SaveChanges has nothing to write.
        /// </summary>
        public void DeleteUnitTime(UnitTimeViewModel unitTime)
        {
            using (var entities = Database.getEntities())
            {
                var dbUnitTime = entities.UnitTimes
                    .Include("RunRate")
                    .FirstOrDefault(r => r.RunRateId == unitTime.RunRate.Id && r.StartTime == unitTime.StartTime);

                if (dbUnitTime != null)
                {
                    entities.UnitTimes.Remove(dbUnitTime);
                }

                entities.SaveChanges();
            }
        }

        private void ConvertUnitTimeViewModel(UnitTimeViewModel vm, UnitTime dbUnitTime)
        {
            dbUnitTime.RunRateId = vm.RunRate.Id;
            dbUnitTime.ComponentId = vm.ComponentId;
            dbUnitTime.StartTime = vm.StartTime;
            dbUnitTime.EndTime = vm.EndTime;
            // Duration is the span in milliseconds: a start of 08:00:00 and an end of 08:02:30
            // give 150,000. While EndTime is null the unit time is open and Duration stays null.
            dbUnitTime.Duration = vm.EndTime == null ? (int?)null : (int?)vm.EndTime.Value.Subtract(vm.StartTime).TotalMilliseconds;
        }

        /// <summary>
        /// RunRate is fetched again through GetRunRate instead of using the RunRate loaded by
        /// Include, so it carries the machine and the exceptions. Duration is set only when one is
        /// stored; otherwise the view model keeps its default.
        /// </summary>
        private UnitTimeViewModel ConvertUnitTimeEntity(UnitTime dbUnitTime)
        {
            UnitTimeViewModel unitTime = null;
            if (dbUnitTime != null)
            {
                unitTime = new UnitTimeViewModel
                {
                    RunRate = GetRunRate(dbUnitTime.RunRateId),
                    ComponentId = dbUnitTime.ComponentId,
                    StartTime = dbUnitTime.StartTime,
                    EndTime = dbUnitTime.EndTime
                };
                if (dbUnitTime.Duration != null) unitTime.Duration = TimeSpan.FromMilliseconds(dbUnitTime.Duration.Value);
            }

            return unitTime;
        }

        #endregion

        /// <summary>
        /// Maps the machine's application type to a production type, fills in missing dates and
        /// hands off to one count query over the range from startDate up to but not including
        /// endDate. A null machine throws at the switch. A null or unrecognized application type
        /// keeps AssemblyMount, the initial value.
        /// </summary>
        public int GetProductionTotals([NotNull] Machine machine, DateTime? startDate, DateTime? endDate)
        {
            ProductionType type = type = ProductionType.AssemblyMount;
            switch (machine.ApplicationType)
            {
                case "Wheel Press Recorder":
                case "Universal Press Recorder":
                case "Bearing Press Recorder":
                case "Bearing Tracking":
                    type = ProductionType.AssemblyMount;
                    break;
                case "Component Demount":
                    type = ProductionType.Demount;
                    break;
                case "Component Inspection":
                    type = ProductionType.Inspection;
                    break;
                case "Inbound Tracking":
                    type = ProductionType.Inbound;
                    break;
                case "Outbound Tracking":
                    type = ProductionType.Outbound;
                    break;
            }

            // With both dates null, the range runs from 1900-01-01 up to midnight at the start of
            // tomorrow, so every record up to the end of today is counted.
            if (startDate == null) startDate = new DateTime(1900, 1, 1);
            if (endDate == null) endDate = DateTime.Today.AddDays(1);

            int? total = 0;

            switch (type)
            {
                case ProductionType.AssemblyInspection:
                    total = GetAssemblyInspectionCount(machine, startDate, endDate);
                    break;
                case ProductionType.Inspection:
                    total = GetComponentInspectionCount(machine, startDate, endDate);
                    break;
                case ProductionType.Demount:
                    total = GetDemountCount(machine, startDate, endDate);
                    break;
                case ProductionType.Inbound:
                    total = GetInboundCount(machine, startDate, endDate);
                    break;
                case ProductionType.AssemblyMount:
                    total = GetMountCount(machine, startDate, endDate);
                    break;
                case ProductionType.Outbound:
                    total = GetOutboundCount(machine, startDate, endDate);
                    break;
            }

            // Each count helper catches its own exceptions and returns 0, so a failed query and a
            // range with no records both give 0.
            return total.GetValueOrDefault();
        }

        /// <summary>
        /// Counts components, not shipments. A component counts once if any of its shipment details
        /// belongs to a completed inbound shipment of the machine's shop with DateCompleted in
        /// range. The machine number plays no part, so every machine of a shop gets the same total.
        /// </summary>
        private int? GetInboundCount(Machine machine, DateTime? startDate, DateTime? endDate)
        {
            try
            {
                using (var m = Database.getEntities())
                {
                    return m.Components.Count(c => c.ShipmentDetails.Any(d => d.Shipment.Direction == BRIRAVIK.Data.ShipmentDirection.Inbound && d.Shipment.AarShopCode == machine.ShopCode &&
                        d.Shipment.DateCompleted.HasValue && d.Shipment.DateCompleted.Value >= startDate && d.Shipment.DateCompleted.Value < endDate));
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Unable to retrieve inbound data");
                Logger.LogException(ex);
                return 0;
            }
        }

        /// <summary>
        /// Works like GetInboundCount, but counts components on completed outbound shipments of the
        /// shop.
        /// </summary>
        private int? GetOutboundCount(Machine machine, DateTime? startDate, DateTime? endDate)
        {
            try
            {
                using (var m = Database.getEntities())
                {
                    return m.Components.Count(c => c.ShipmentDetails.Any(d => d.Shipment.Direction == BRIRAVIK.Data.ShipmentDirection.Outbound && d.Shipment.AarShopCode == machine.ShopCode &&
                        d.Shipment.DateCompleted.HasValue && d.Shipment.DateCompleted.Value >= startDate && d.Shipment.DateCompleted.Value < endDate));
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Unable to retrieve outbound data");
                Logger.LogException(ex);
                return 0;
            }
        }

        /// <summary>
        /// Counts distinct assemblies mounted on this machine in range. Grouping by AssemblyID and
        /// counting the groups means three mount rows for one assembly and one row for another give
        /// 2.
        /// </summary>
        private int? GetMountCount(Machine machine, DateTime? startDate, DateTime? endDate)
        {
            var assembliesMounted = 0;
            try
            {
                using (var entities = Database.getEntities())
                {
                    assembliesMounted = entities.MountDatas
                        .Where(
                            m => m.MachineNumber == machine.MachineNumber &&
                                 m.AARShopCode == machine.ShopCode &&
                                 m.MountTimeStamp >= startDate &&
                                 m.MountTimeStamp <
                                 endDate)
                        .GroupBy(m => m.AssemblyID)
                        .Count();
                }
            }
            catch (Exception ex)
            {
                
                Logger.LogError(string.Format("Unable to retrieve mount data for machineNumber={0}", machine?.MachineNumber));
                Logger.LogException(ex);
                assembliesMounted = 0;
            }
            return assembliesMounted;
        }

        /// <summary>
        /// Gives the same distinct-assembly count as GetMountCount, over demount records filtered
        /// by DemountDate.
        /// </summary>
        private int? GetDemountCount(Machine machine, DateTime? startDate, DateTime? endDate)
        {
            var assembliesDemounted = 0;
            try
            {
                using (var m = Database.getEntities())
                {
                    assembliesDemounted = m.DemountDatas
                        .Where(
                            dm => dm.MachineNumber == machine.MachineNumber &&
                                  dm.AARShopCode == machine.ShopCode &&
                                  dm.DemountDate >=
                                  startDate &&
                                  dm.DemountDate < endDate)
                        .GroupBy(dm => dm.AssemblyID)
                        .Count();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(string.Format("Unable to retrieve demount data for machineNumber={0}", machine?.MachineNumber));
                Logger.LogException(ex);
                assembliesDemounted = 0;
            }
            return assembliesDemounted;
        }

        /// <summary>
        /// Adds the component and assembly inspection rows of this machine in range, counting every
        /// row with no distinct step. A null machine.InspectionId counts every definition;
        /// otherwise the same id is matched against both the component and the assembly definition
        /// ids.
        /// </summary>
        private int? GetComponentInspectionCount(Machine machine, DateTime? startDate, DateTime? endDate)
        {
            try
            {
                using (var m = Database.getEntities())
                {
                    var componentInspectionCount = m.ComponentInspections
                        .Count(
                            i => i.MachineNumber == machine.MachineNumber &&
                                 i.AARShopCode == machine.ShopCode &&
                                 (i.ComponentInspectionDefinitionId == machine.InspectionId ||
                                  machine.InspectionId == null) && i.Timestamp >= startDate &&
                                 i.Timestamp < endDate);
                    var assemblyInspectionCount = m.AssemblyInspections
                        .Count(
                            i => i.MachineNumber == machine.MachineNumber &&
                                 i.AARShopCode == machine.ShopCode &&
                                 (i.AssemblyInspectionDefinitionId == machine.InspectionId
                                  || machine.InspectionId == null) &&
                                 i.Timestamp >=
                                 startDate && i.Timestamp < endDate);
                    return componentInspectionCount + assemblyInspectionCount;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(string.Format("Unable to retrieve inspection data for machineNumber={0}", machine.MachineNumber));
                Logger.LogException(ex);
                return 0;
            }
        }
        /// <summary>
        /// Counts only assembly inspection rows, using the same machine, definition and time
        /// filters as GetComponentInspectionCount.
        /// </summary>
        private int? GetAssemblyInspectionCount(Machine machine, DateTime? startDate, DateTime? endDate)
        {
            try
            {
                using (var m = Database.getEntities())
                {
                    return m.AssemblyInspections
                        .Count(
                            i => i.MachineNumber == machine.MachineNumber &&
                                 i.AARShopCode == machine.ShopCode &&
                                 (i.AssemblyInspectionDefinitionId == machine.InspectionId
                                  || machine.InspectionId == null) &&
                                 i.Timestamp >=
                                 startDate && i.Timestamp < endDate);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(string.Format("Unable to retrieve inspection data for machineNumber={0}", machine.MachineNumber));
                Logger.LogException(ex);
                return 0;
            }
        }
    }
}
