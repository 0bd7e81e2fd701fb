/*
 * Reads and writes machine downtime records and their reasons, mapping entity rows to view models
 * for callers. Each public method opens its own short-lived entity context and materialises
 * results before that context is disposed, so nothing returned stays tied to a live context.
 * Several methods first try the entity query and, if it throws EntityCommandExecutionException,
 * repeat the work another way: reads drop EndedBy from the projection, and writes switch to
 * parameterised SQL on a separate connection. Rows are identified by shop code, machine number and
 * start time, matched to the second through entities and to the minute through SQL. ModifyDowntime
 * composes RemoveDowntime and SaveDowntime.
 */
using ALRATRA.Logging;
using System;
using System.Collections.Generic;
using System.Data.Entity.Core;
using System.Data.SqlClient;
using System.Linq;
using BRIRAVIK.Data;
using BRIRAVIK.Security;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using Downtime = BRIRAVIK.Services.ViewModels.Downtime;
using DowntimeReason = BRIRAVIK.Services.ViewModels.DowntimeReason;

namespace BRIRAVIK.Services.CommonServices.Implementations
{
    /// <summary>
    /// Keeps no fields, and every call opens and disposes its own context, so calls share no state.
    /// </summary>
    public class DbDowntimeService : IDowntimeService
    {
        public IEnumerable<DowntimeReason> GetDowntimeReasons(string shopCode, short machineNumber)
        {
            using (var db = Database.getEntities()) {
                // A reason row with a null shop code or null machine number matches any value in
                // that column, so a reason with no shop and machine 3 is offered to machine 3 in
                // every shop. ToList runs the query before the using block disposes the context.
                return db.DowntimeReasons.Where(s => (s.AARShopCode == null || s.AARShopCode == shopCode) && (s.MachineNumber == null || s.MachineNumber == machineNumber)).Select(dr => new DowntimeReason { Id = dr.Id, Reason = dr.Reason }).ToList();
            }
        }

        public Downtime GetLastDowntime(string aarShopCode, short machineNumber)
        {
            using (var db = Database.getEntities()) {
                try {
                    // Takes the downtime with the latest start for the shop and machine; when
                    // there is none the method returns null rather than an empty model.
                    var data = db.Downtimes.OrderByDescending(d => d.DownTimeStart).FirstOrDefault(d => d.AARShopCode == aarShopCode && d.MachineNumber == machineNumber);

                    // The null-conditional on the navigation runs in memory after the row loads,
                    // so a row without a linked reason yields a reason with the stored Id and a
                    // null text.
                    return data != null
                        ? new Downtime
                        {
                            AarShopCode = data.AARShopCode,
                            MachineNumber = data.MachineNumber,
                            StartTime = data.DownTimeStart,
                            Operator = data.Operator,
                            EndTime = data.DownTimeStop,
                            Reason = new DowntimeReason { Id = data.ReasonID, Reason = data.DowntimeReason?.Reason },
                            EndedBy = data.EndedBy,
                            Comment = data.Comment,
                        }
                        : null;
                }
                catch (EntityCommandExecutionException) {
                    // Runs after the entity query fails. The view model is built inside the query,
                    // so the reason join happens in SQL, and EndedBy is left unset in the result.
                    var data = db.Downtimes.OrderByDescending(d => d.DownTimeStart).Where(d => d.AARShopCode == aarShopCode && d.MachineNumber == machineNumber).Select(s => new Downtime {
                        Reason = new DowntimeReason { Id = s.ReasonID, Reason = s.DowntimeReason.Reason },
                        AarShopCode = s.AARShopCode,
                        Comment = s.Comment,
                        EndTime = s.DownTimeStop,
                        StartTime = s.DownTimeStart,
                        MachineNumber = s.MachineNumber,
                        Operator = s.Operator
                    }).FirstOrDefault();
                    return data;
                }

            }
        }
        /// <summary>
        /// Sums closed downtime for one shop and machine, and a bound equal to DateTime.MinValue is
        /// left out of the query. The start bound tests the start time and the end bound tests the
        /// stop time, so with both set only downtimes lying wholly inside the range count. Example:
        /// rows 08:00–08:30 and 09:00–10:15 inside the range give 1 hour 45 minutes.
        /// </summary>
        public TimeSpan? GetDowntimeOnRange(DateTime StartDate, DateTime EndDate, string shopCode, short? machine)
        {
            //Total Over All Downtimes for each machine in the selected range
            TimeSpan? Over_All_Downtime = new TimeSpan(0);

            using (var db = Database.getEntities()) { 
             // The query stays deferred here. The optional filters below are composed onto it, and
             // the whole query runs once, when the foreach enumerates it inside the using block.
             var downtimes = db.Downtimes.Where(m => m.MachineNumber == machine && m.AARShopCode == shopCode);

            //Downtimes projected to an anonymous type
            var downtimeData = from dt in downtimes
                                select new
                                {
                                    dt.MachineNumber,
                                    dt.DowntimeReason.Reason,
                                    dt.DownTimeStart,
                                    dt.DownTimeStop
                                };
            //Filter downtimes to selected date range
            if (StartDate != DateTime.MinValue)
            {
                downtimeData = downtimeData.Where(dt => dt.DownTimeStart >= StartDate);
            }
            if (EndDate != DateTime.MinValue)
            {
                // Rows with no stop time fail this comparison in SQL, so once an end date is
                // given, open downtimes drop out before the null handling in the loop.
                downtimeData = downtimeData.Where(dt => dt.DownTimeStop <= EndDate);
            }
            //List of all downtimes within the date range and selected machine number
            var DowntimesInRange = downtimeData;

            //Project results to another object
            var timeRange = from dt in DowntimesInRange
                            select new
                            {
                                dt.MachineNumber,
                                dt.Reason,
                                dt.DownTimeStart,
                                dt.DownTimeStop
                            }; 

            //Calculate Downtime for each downtime within date range and sum Over all
            foreach (var DownTimes in timeRange)
            {
                // Lifted arithmetic: an open downtime gives a null difference, which counts as
                // zero so the total keeps the sum of the closed downtimes.
                Over_All_Downtime += (DownTimes.DownTimeStop - DownTimes.DownTimeStart) ?? TimeSpan.Zero;
            }
            }

            // The loop never makes the total null, so this returns the sum, or zero when no rows
            // match.
            return (Over_All_Downtime ?? new TimeSpan(0));
        }
        /// <summary>
        /// Sums downtime for one reason across all machines of a shop. Unlike GetDowntimeOnRange,
        /// both bounds are always applied, so DateTime.MinValue is an ordinary date here. Only
        /// downtimes starting on or after StartDate and stopping on or before EndDate count.
        /// </summary>
        public TimeSpan GetDowntimeByReasonOnRange(DateTime StartDate, DateTime EndDate, int ReasonId, string shopCode)
        {
            //Total Over All Downtimes for each machine in the selected range
            TimeSpan? Over_All_Downtime = new TimeSpan(0);

            using (var db = Database.getEntities())
            {
                // Rows with a null stop time fail the stop comparison in SQL, so every row
                // reaching the loop has both times and each difference below has a value.
                var downtimes = db.Downtimes.Where(m => m.ReasonID == ReasonId && m.AARShopCode == shopCode && m.DownTimeStart >= StartDate && m.DownTimeStop <= EndDate);

                //Downtimes projected to an anonymous type
                var downtimeData = from dt in downtimes
                                    select new
                                    {
                                        dt.MachineNumber,
                                        dt.DowntimeReason.Reason,
                                        dt.DownTimeStart,
                                        dt.DownTimeStop
                                    };

                //List of all downtimes within the date range and selected reason
                var DowntimesInRange = downtimeData;

                //Calculate Downtime for each downtime within date range and sum Over all
                foreach (var DownTimes in DowntimesInRange)
                {
                    // This is lifted addition: a null difference would make the total null, and
                    // GetValueOrDefault below would then return zero instead of a null TimeSpan.
                    Over_All_Downtime += (DownTimes.DownTimeStop - DownTimes.DownTimeStart);
                }
            }

            return Over_All_Downtime.GetValueOrDefault();
        }
        /// <summary>
        /// Lists downtimes for a shop whose start falls between the two dates, with optional
        /// filters on machine, operator and reason; an empty user string counts as no filter. Both
        /// date bounds test the start time, so a downtime that began in range is listed even if it
        /// ends after endDate.
        /// </summary>
        public IEnumerable<Downtime> GetDowntimeCollection(string AarShopcode,
                                                           DateTime? startDate,
                                                           DateTime? endDate,
                                                           short? machineID = null,
                                                           string user = null,
                                                           short? reasonID = null)
        {
            // A missing bound becomes the widest DateTime value, so the date conditions are always
            // in the query but exclude nothing on that side.
            if (startDate == null)
                startDate = DateTime.MinValue;

            if (endDate == null)
                endDate = DateTime.MaxValue;

            using (var db = Database.getEntities()) { 
                // Each optional filter below wraps this IQueryable, so all conditions are sent
                // together as one SQL query when ToList runs.
                IQueryable<Data.Downtime> queryableDowntimes =
                    (from sp in db.Downtimes
                     where sp.AARShopCode == AarShopcode
                     where sp.DownTimeStart >= startDate
                     where sp.DownTimeStart <= endDate
                        select sp);

                if (machineID != null) {
                    queryableDowntimes = (from mn in queryableDowntimes
                                          where mn.MachineNumber == machineID
                                          select mn);
                }

                if (!string.IsNullOrEmpty(user)) {
                    queryableDowntimes = (from o in queryableDowntimes
                                          where o.Operator == user
                                          select o);
                }

                if (reasonID != null) {
                    queryableDowntimes = (from r in queryableDowntimes
                                          where r.ReasonID == reasonID
                                          select r);
                }

                try { 
            
                var data = (from dw in queryableDowntimes
                            select new Downtime
                            {
                                // MachineName is looked up for each row from Machines by shop and
                                // machine inside the same query, and comes back null when no
                                // machine matches. Reason is null, not an empty reason, when the
                                // row has no linked reason.
                                AarShopCode = dw.AARShopCode,
                                MachineNumber = dw.MachineNumber,
                                StartTime = dw.DownTimeStart,
                                EndTime = dw.DownTimeStop,
                                Operator = dw.Operator,
                                EndedBy = dw.EndedBy,
                                Comment = dw.Comment,
                                MachineName = db.Machines.FirstOrDefault(m => m.AARShopCode == dw.AARShopCode && m.MachineNumber == dw.MachineNumber).MachineName,
                                Reason = dw.DowntimeReason == null ? null :
                                    new DowntimeReason
                                    {
                                        Id = dw.ReasonID,
                                        Reason = dw.DowntimeReason.Reason
                                    }
                            }).ToList();
                return data;
                }
                catch (EntityCommandExecutionException)
                {
                    // Runs after the entity query fails: it is the same projection without
                    // EndedBy, run against the same composed query.
                    var data = (from dw in queryableDowntimes
                                select new Downtime
                                {
                                    AarShopCode = dw.AARShopCode,
                                    MachineNumber = dw.MachineNumber,
                                    StartTime = dw.DownTimeStart,
                                    EndTime = dw.DownTimeStop,
                                    Operator = dw.Operator,
                                    Comment = dw.Comment,
                                    MachineName = db.Machines.FirstOrDefault(m => m.AARShopCode == dw.AARShopCode && m.MachineNumber == dw.MachineNumber).MachineName,
                                    Reason = dw.DowntimeReason == null ? null :
                                        new DowntimeReason
                                        {
                                            Id = dw.ReasonID,
                                            Reason = dw.DowntimeReason.Reason
                                        }
                                }).ToList();
                    return data;
                }
            
                
            }
        }
        /// <summary>
        /// Creates or updates the downtime identified by shop, machine and start time. The entity
        /// path matches the start by its date and time parts down to seconds, so fractional seconds
        /// are ignored. The SQL fallback matches to the minute via smalldatetime.
        /// </summary>
        public void SaveDowntime(Downtime downtime)
        {
            using (var db = Database.getEntities()) {
                /******
                 * This was added to solve the nullableDateTime issue.
                 ******/
                try { 

                    // Ordering by start picks the earliest row when several share the same second.
                    // Example: an input start of 10:15:30.750 matches a stored 10:15:30.200.
                    Data.Downtime data = db.Downtimes.OrderBy(d => d.DownTimeStart).FirstOrDefault(d => d.AARShopCode == downtime.AarShopCode && d.MachineNumber == downtime.MachineNumber && d.DownTimeStart.Year == downtime.StartTime.Year && d.DownTimeStart.Month == downtime.StartTime.Month && d.DownTimeStart.Day == downtime.StartTime.Day && d.DownTimeStart.Hour == downtime.StartTime.Hour && d.DownTimeStart.Minute == downtime.StartTime.Minute && d.DownTimeStart.Second == downtime.StartTime.Second);
                    if (data == null)
                    {
                        data = new Data.Downtime();
                        data.AARShopCode = downtime.AarShopCode;
                        data.MachineNumber = downtime.MachineNumber;
                        // Round-tripping through the sortable "s" format drops fractional seconds,
                        // so 10:15:30.750 is stored as 10:15:30 and later lookups by second find
                        // this row.
                        data.DownTimeStart = DateTime.Parse(downtime.StartTime.ToString("s")); //NOTE: New, adding DownTimeStart for STIG hole
                        db.Downtimes.Add(data);
                    }
                    // These fields are overwritten on both new and existing rows, so a null
                    // EndTime or Reason clears a stored stop time or reason.
                    data.Operator = downtime.Operator;
                    // The stop time is truncated to whole seconds in the same way as the start.
                    data.DownTimeStop = downtime.EndTime != null ? DateTime.Parse(downtime.EndTime.Value.ToString("s")) : (DateTime?)null;
                    data.ReasonID = downtime.Reason?.Id;
                    // A null comment is stored as an empty string.
                    data.Comment = downtime.Comment ?? string.Empty;
                    data.EndedBy = downtime.EndedBy;
                    db.SaveChanges(CurrentUser.Username);
                 }
                catch (EntityCommandExecutionException) {
                    try
                    {
                        // Updates the row whose start falls on the same smalldatetime minute as
                        // the input, and inserts a row only when nothing was updated, so a retry
                        // does not add a duplicate. This path writes Manual as 0 and leaves
                        // EndedBy unwritten. CAST to smalldatetime rounds to the nearest minute,
                        // so 10:15:29 becomes 10:15 while 10:15:31 becomes 10:16.
                        string text = @"UPDATE Downtime SET DownTimeStop=@DownTimeStop, Operator=@Operator, ReasonID = @ReasonId, Comment=@Comment, Manual=@Manual WHERE AARShopCode=@AARShopCode AND MachineNumber=@MachineNumber AND CAST(DownTimeStart as smalldatetime) = CAST(@DownTimeStart as smalldatetime) IF @@ROWCOUNT < 1 BEGIN INSERT INTO Downtime(AARShopCode,MachineNumber,DownTimeStart,DownTimeStop, Operator,ReasonID,Comment,Manual) VALUES (@AARShopCode,@MachineNumber,@DownTimeStart, @DownTimeStop, @Operator,@ReasonID,@Comment,@Manual) END";

                        using (SqlConnection cn = new SqlConnection(Database.sqlConnectionString))
                        {
                            //NOTE: Use a "using" block to guarantee that the command object is destroyed.
                            using (SqlCommand cm = new SqlCommand(text, cn))
                            {
                                cm.Parameters.AddWithValue("@AARShopCode", downtime.AarShopCode);
                                cm.Parameters.AddWithValue("@MachineNumber", downtime.MachineNumber);
                                // Dates are sent as "s" format strings, which SQL Server converts
                                // when comparing and inserting, so fractional seconds are dropped
                                // here as on the entity path.
                                cm.Parameters.AddWithValue("@DownTimeStart", downtime.StartTime.ToString("s"));
                                // The cast lets the null case fall through to DBNull.Value,
                                // because ADO.NET treats a parameter whose value is plain null as
                                // not supplied rather than as SQL NULL.
                                cm.Parameters.AddWithValue("@DownTimeStop", (object)(downtime.EndTime != null ? downtime.EndTime.Value.ToString("s") : null) ?? DBNull.Value);
                                cm.Parameters.AddWithValue("@Operator", downtime.Operator);
                                // A missing reason is sent as SQL NULL in the same way.
                                cm.Parameters.AddWithValue("@ReasonID", (object)downtime.Reason?.Id ?? DBNull.Value);
                                cm.Parameters.AddWithValue("@Comment", downtime.Comment ?? string.Empty);
                                cm.Parameters.AddWithValue("@Manual", 0);

                                cn.Open();
                                int x = cm.ExecuteNonQuery();
                                cn.Close();
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        // Failures on the SQL path are logged and thrown on, so the caller knows
                        // the save did not happen.
                        Logger.LogException(ex);
                        throw;
                    }
                   
                }
            }
        }

        /// <summary>
        /// Deletes the downtime matching the input. The entity path also requires operator and
        /// reason to match and compares the start to the second. The SQL fallback matches only
        /// shop, machine and start minute, so it can delete every row that starts in that minute.
        /// </summary>
        public void RemoveDowntime(Downtime downtime)
        {
            // A null input is logged and ignored rather than thrown.
            if (downtime == null)
            {
                Logger.LogError("Cannot delete a Null Downtime Record.", "RemoveDowntime");
                return;
            }

            using (var db = Database.getEntities()) {
                try { 
                // The Id is read into a local because the null-conditional operator cannot appear
                // in an expression tree, so the query compares against a captured value instead.
                var reasonId = downtime.Reason?.Id;
                var data = db.Downtimes.FirstOrDefault(
                        d =>
                        d.AARShopCode == downtime.AarShopCode && d.MachineNumber == downtime.MachineNumber
                        && d.Operator == downtime.Operator && d.ReasonID == reasonId
                        && d.DownTimeStart.Year == downtime.StartTime.Year && d.DownTimeStart.Month == downtime.StartTime.Month && d.DownTimeStart.Day == downtime.StartTime.Day && d.DownTimeStart.Hour == downtime.StartTime.Hour && d.DownTimeStart.Minute == downtime.StartTime.Minute && d.DownTimeStart.Second == downtime.StartTime.Second);

                // When no row matches, nothing is deleted and no error is raised.
                if (data == null)
                    return;

                db.Downtimes.Remove(data);
                db.SaveChanges(CurrentUser.Username);
                }
                catch (EntityCommandExecutionException) {
                    try {
			            string sqlText = @"DELETE FROM Downtime WHERE AARShopCode = @AARShopCode and MachineNumber = @MachineNumber and CAST(DowntimeStart as smalldatetime) = CAST(@DownTimeStart as smalldatetime)";

                        using (SqlConnection cn = new SqlConnection(Database.sqlConnectionString))
                        {
                            //NOTE: Use a "using" block to guarantee that the command object is destroyed.
                            using (SqlCommand cm = new SqlCommand(sqlText, cn))
                            {
                                cm.Parameters.AddWithValue("@AARShopCode", downtime.AarShopCode);
                                cm.Parameters.AddWithValue("@MachineNumber", downtime.MachineNumber);
                                // Unlike the fallback in SaveDowntime, the start is passed as a
                                // DateTime value rather than as an "s" string.
                                cm.Parameters.AddWithValue("@DownTimeStart", downtime.StartTime);
                                cn.Open();
                                int x = cm.ExecuteNonQuery();
                                cn.Close();
                            }
                        }
                    }
                    catch(Exception ex) {
                        // Failures here are logged and swallowed, so the caller is not told that
                        // nothing was deleted.
                        Logger.LogException(ex); 
                    }
            }

            }
        }
        /// <summary>
        /// Replaces one downtime with another by removing the old one and saving the new one. If
        /// either argument is null, this is logged and the call returns without changes.
        /// </summary>
        public void ModifyDowntime(Downtime oldDowntime, Downtime newDowntime)
        {
            if (oldDowntime == null || newDowntime == null)
            {
                Logger.LogError("A Downtime parameter is null", "ModifyDowntime");
                return;
            }

            using (var db = Database.getEntities()) {
                try
                {
                    // Removal runs before the save so that, when old and new share the same start,
                    // the save inserts a fresh row rather than updating the one about to be
                    // deleted. Both calls open their own contexts, so the outer context is not
                    // used, and a failed remove on the SQL path does not stop the save.
                    RemoveDowntime(oldDowntime);
                    SaveDowntime(newDowntime);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Error trying to Modify Downtme", "ModifyDowntime");
                    Logger.LogException(ex);
                    // The old record is saved back, so a failed save loses nothing, and the
                    // failure is thrown on to the caller.
                    SaveDowntime(oldDowntime);
                    throw;
                }

            }
        }

        /// <summary>
        /// Inserts an open downtime with raw SQL: DownTimeStop is not in the column list, and
        /// Manual is 0. Returns true once the command runs, whatever the affected row count, and
        /// false after logging any exception, so callers check the result rather than catch.
        /// </summary>
        public static bool InsertDowntime(Data.Downtime dt)
        {
            try
            {
                bool ret = true;

                string sqlText = @"INSERT INTO Downtime(AARShopCode,MachineNumber,DownTimeStart,Operator,ReasonID,Comment,Manual) VALUES (@AARShopCode,@MachineNumber,@DownTimeStart,@Operator,@ReasonID,@Comment,@Manual)";

                using (SqlConnection cn = new SqlConnection(Database.sqlConnectionString))
                {
                    //NOTE: Use a "using" block to guarantee that the command object is destroyed.
                    using (SqlCommand cm = new SqlCommand(sqlText, cn))
                    {
                        cm.Parameters.AddWithValue("@AARShopCode", dt.AARShopCode);
                        cm.Parameters.AddWithValue("@MachineNumber", dt.MachineNumber);
                        // The start is sent in "s" format, so fractional seconds are dropped.
                        cm.Parameters.AddWithValue("@DownTimeStart", dt.DownTimeStart.ToString("s"));
                        cm.Parameters.AddWithValue("@Operator", dt.Operator);
                        cm.Parameters.AddWithValue("@ReasonID", dt.ReasonID);
                        cm.Parameters.AddWithValue("@Comment", dt.Comment ?? string.Empty);
                        cm.Parameters.AddWithValue("@Manual", 0);

                        cn.Open();

                        int x = cm.ExecuteNonQuery();

                        cn.Close();

                        return ret;
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                return false;
            }
        }

        /// <summary>
        /// Closes a downtime with raw SQL by writing its stop time and operator and setting Manual
        /// to 0. Rows match on shop and machine, with the stored start cast to smalldatetime, so
        /// the start is compared at minute precision. The result works as in InsertDowntime, and
        /// zero matched rows still return true.
        /// </summary>
        public static bool UpdateDowntime(Data.Downtime dt)
        {
            try
            {
                bool ret = true;
                string sqlText = "Update Downtime SET DownTimeStop=@DownTimeStop,Operator=@Operator,Manual=0 "
                               + "Where AARShopCode=@AARShopCode AND MachineNumber=@MachineNumber AND CAST(DownTimeStart as smalldatetime)=@DownTimeStart";

                using (SqlConnection cn = new SqlConnection(Database.sqlConnectionString))
                {
                    //NOTE: Use a "using" block to guarantee that the command object is destroyed.
                    using (SqlCommand cm = new SqlCommand(sqlText, cn))
                    {
                        cm.Parameters.AddWithValue("@DownTimeStop", string.Format("{0:s}", dt.DownTimeStop));
                        // A null operator or shop code is sent as an empty string.
                        cm.Parameters.AddWithValue("@Operator", dt.Operator ?? string.Empty);
                        cm.Parameters.AddWithValue("@AARShopCode", dt.AARShopCode ?? string.Empty);
                        cm.Parameters.AddWithValue("@MachineNumber", dt.MachineNumber);
                        cm.Parameters.AddWithValue("@DownTimeStart", dt.DownTimeStart.ToString("s"));

                        cn.Open();

                        int x = cm.ExecuteNonQuery();

                        cn.Close();

                        return ret;
                    }


                }

            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                return false;
            }

        }
        /// <summary>
        /// Updates the reason text for an existing Id or adds a new reason. The input Id is not
        /// copied onto a new entity, so an Id with no matching row, such as 0, leads to an insert
        /// without that Id being set.
        /// </summary>
        public void SaveDowntimeReason(DowntimeReason downtimeReason)
        {
            using (var db = Database.getEntities()) {
                var reason = db.DowntimeReasons.OrderBy(d => d.Id).FirstOrDefault(d => d.Id == downtimeReason.Id);
                if (reason == null)
                {
                    reason = new Data.DowntimeReason();
                    reason.Reason = downtimeReason.Reason;
                    db.DowntimeReasons.Add(reason);
                }
                // Runs for both found and new rows, so an existing reason takes the input text.
                reason.Reason = downtimeReason.Reason;
                // The new row's key is not copied back into downtimeReason, which keeps its
                // original Id.
                db.SaveChanges(CurrentUser.Username);
            }
        }
    }
}
