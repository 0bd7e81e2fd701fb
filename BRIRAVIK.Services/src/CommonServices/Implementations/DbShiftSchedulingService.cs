/*
 * Reads, writes and deletes shift records and their exception records, opening and disposing a
 * database context from Database.getEntities() in each call and mapping entities to view models.
 * Query results are filtered in the database and then mapped in memory by ConvertShiftEntity,
 * which also maps each shift's exceptions through ConvertExceptionEntity while the context is
 * still open. Save stores the shift first and its exceptions second, so that each exception can
 * take the shift's ID. Remove deletes a shift's exceptions before the shift itself, and
 * RemoveException deletes a single exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALRATRA.Logging;
using BRIRAVIK.Data;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services.CommonServices.Implementations
{
    public class DbShiftSchedulingService : IShiftSchedulingService
    {
        public ShiftSchedulingViewModel GetShift(int id)
        {
            using (var dbe = Database.getEntities())
            {
                // AsEnumerable ends the database query, so the method-group mapping runs in
                // memory. FirstOrDefault gives null when no shift has this id.
                ShiftSchedulingViewModel result = (from s in dbe.Shifts
                                                   where s.ID == id
                                                   select s).AsEnumerable().Select(ConvertShiftEntity).FirstOrDefault();
                return result;
            }
        }

        /// <summary>
        /// this will get a shift by shop code, day and time 
        /// </summary>
        public ShiftSchedulingViewModel GetShift(string shopCode, int dayOfWeek, TimeSpan time)
        {
            using (var dbe = Database.getEntities())
            {
                // A shift matches when time falls in [StartTime, EndTime), or, for a shift
                // crossing midnight (EndTime < StartTime), when time is at or after the start or
                // before the end. For 22:00–06:00, a time of 23:00 or 05:00 matches and 12:00 does
                // not. dayOfWeek is compared only with the shift's own stored day. If several
                // shifts match, the first row returned is used.
                ShiftSchedulingViewModel result = (from s in dbe.Shifts
                                                   where s.AarShopCode == shopCode && s.DayOfWeek == dayOfWeek
                                                         && (s.StartTime <= time && s.EndTime > time || s.EndTime < s.StartTime && (s.StartTime <= time || s.EndTime > time))
                                                   select s).AsEnumerable().Select(ConvertShiftEntity).FirstOrDefault();
                return result;
            }
        }

        public List<ShiftSchedulingViewModel> GetShifts(string shopCode)
        {
            using (var dbe = Database.getEntities())
            {
                IEnumerable<ShiftSchedulingViewModel> shifts =
                    dbe.Shifts.Where(s => s.AarShopCode == shopCode).AsEnumerable().Select(ConvertShiftEntity);

                // ToList runs inside the using block because the query is lazy and could not be
                // enumerated after the context is disposed.
                return shifts.ToList();
            }
        }

        /// <summary>
        /// Returns null for a null entity.
        /// </summary>
        private ShiftSchedulingViewModel ConvertShiftEntity(Shift dbShift)
        {
            ShiftSchedulingViewModel sshift = null;
            if (dbShift != null)
            {
                try
                {
                    // Reading Shift_Exceptions may run its own query. If that query fails with
                    // EntityCommandExecutionException, the catch builds the same model but leaves
                    // Exceptions unset.
                    sshift = new ShiftSchedulingViewModel
                    {
                        Id = dbShift.ID,
                        DayOfWeek = (FlaggableDays)dbShift.DayOfWeek,
                        StartTime = dbShift.StartTime,
                        EndTime = dbShift.EndTime,
                        Shift = dbShift.Shift1,
                        Description = dbShift.Description,
                        ShopCode = dbShift.AarShopCode,
                        Exceptions =
                            dbShift.Shift_Exceptions.Select(ConvertExceptionEntity).ToList()
                    };
                }
                catch (System.Data.Entity.Core.EntityCommandExecutionException)
                {
                    sshift = new ShiftSchedulingViewModel
                    {
                        Id = dbShift.ID,
                        DayOfWeek = (FlaggableDays)dbShift.DayOfWeek,
                        StartTime = dbShift.StartTime,
                        EndTime = dbShift.EndTime,
                        Shift = dbShift.Shift1,
                        Description = dbShift.Description,
                        ShopCode = dbShift.AarShopCode
                    };
                }
            }
            return sshift;
        }

        /// <summary>
        /// This method takes an entity and returns a view model
        /// </summary>
        /// <param name="e">the shift exception entity</param>
        /// <returns>the view model</returns>
        private ShiftExceptionsViewModel ConvertExceptionEntity(Shift_Exceptions e)
        {
            ShiftExceptionsViewModel se = null;
            if (e != null)
            {
                se = new ShiftExceptionsViewModel()
                {
                    Description = e.Description,
                    Duration = TimeSpan.FromMilliseconds(e.Duration),
                    ExceptionStart = TimeSpan.FromMilliseconds(e.ExceptionStart),
                    Id = e.Id,
                    ShiftId = e.ShiftId
                };
            }
            return se;
        }

        /// <summary>
        /// Unlike ConvertShiftEntity, this does not map exceptions, and it throws on a null shift.
        /// </summary>
        internal ShiftSchedulingViewModel ConvertShift(Shift shift)
        {
            var retVal = new ShiftSchedulingViewModel
                         {
                             Id = shift.ID,
                             DayOfWeek = (FlaggableDays)shift.DayOfWeek,
                             StartTime = shift.StartTime,
                             EndTime = shift.EndTime,
                             Shift = shift.Shift1,
                             Description = shift.Description,
                             ShopCode = shift.AarShopCode
                         };
            // A shift crossing midnight has its start moved one day back so that the start comes
            // before the end. For 22:00–06:00, StartTime becomes -02:00 and EndTime stays 06:00.
            if ( retVal.StartTime > retVal.EndTime)
                retVal.StartTime = retVal.StartTime.Subtract(TimeSpan.FromDays(1));      
            return retVal;
        }

        public void Save(ShiftSchedulingViewModel shift)
        {
            using (var dbe = Database.getEntities())
            {
                // A shift is inserted when Id is null or no row has that Id. The view model's Id
                // is never copied onto the entity.
                var dbShift = shift.Id.HasValue ? dbe.Shifts.FirstOrDefault(d => d.ID == shift.Id) : null;
                if (dbShift == null)
                {
                    dbShift = new Shift();
                    dbe.Shifts.Add(dbShift);
                }
                dbShift.Description = shift.Description;
                // The stored number round-trips with the (FlaggableDays) cast in the converters.
                dbShift.DayOfWeek = (short)shift.DayOfWeek;
                dbShift.StartTime = shift.StartTime;
                dbShift.EndTime = shift.EndTime;
                dbShift.Shift1 = shift.Shift;
                dbShift.AarShopCode = shift.ShopCode;

                // Saving the shift before its exceptions ensures dbShift.ID is read only after a
                // new shift has been inserted.
                dbe.SaveChanges();


                try
                {
                    foreach (var exception in shift.Exceptions)
                    {
                        // An exception whose Id matches no row, for example a new one, is added as
                        // a new row.
                        var e = dbe.Shift_Exceptions.FirstOrDefault(e1 => e1.Id == exception.Id);
                        if (e == null)
                        {
                            e = new Shift_Exceptions();
                            dbe.Shift_Exceptions.Add(e);
                        }
                        e.Description = exception.Description;
                        // The (int) cast truncates fractions of a millisecond.
                        e.Duration = (int)exception.Duration.TotalMilliseconds;
                        e.ExceptionStart = (int)exception.ExceptionStart.TotalMilliseconds;
                        // The exception belongs to the shift just saved, new or not.
                        e.ShiftId = dbShift.ID;
                    }
                }
                catch (System.Data.Entity.Core.EntityCommandExecutionException)
                {
                    // Only failures raised inside the loop are turned into this general exception.
                    // The shift saved earlier stays stored.
                    throw new Exception("Database version needs to be updated in order to save Exceptions for Shifts");
                }

                // Commits the exceptions. If this step fails, the shift from the first SaveChanges
                // remains in the database.
                dbe.SaveChanges();
            }
        }


        public void Remove(ShiftSchedulingViewModel shift)
        {
            using (var dbe = Database.getEntities())
            {
                var existingShift = dbe.Shifts.FirstOrDefault(d => d.ID == shift.Id);
                // Removing a shift that is not in the database does nothing.
                if (existingShift == null) return;
                try
                {
                    // ToList copies the collection first, because removing each exception from the
                    // context also takes it out of this navigation collection while it is being
                    // iterated. Exceptions are removed before the shift that owns them.
                    foreach (var exception in existingShift.Shift_Exceptions.ToList())
                    {
                        dbe.Shift_Exceptions.Remove(exception);
                    }
                }
                catch (System.Data.Entity.Core.EntityCommandExecutionException)
                {
                    // A failure to load the exceptions is only logged, and the shift is still
                    // removed below.
                    Logger.LogError("Database version needs to be updated in order to remove Exceptions for Shifts");
                }
                
                dbe.Shifts.Remove(existingShift);
                dbe.SaveChanges();
                
            }
        }

        public void RemoveException(ShiftExceptionsViewModel exception)
        {
            using (var dbe = Database.getEntities())
            {
                var existingException = dbe.Shift_Exceptions.FirstOrDefault(d => d.Id == exception.Id);
                // An exception with no matching row is ignored.
                if (existingException == null) return;
                try
                {
                    dbe.Shift_Exceptions.Remove(existingException);          
                }
                catch (System.Data.Entity.Core.EntityCommandExecutionException)
                {
                    Logger.LogError("Database version needs to be updated in order to remove Exceptions for Shifts");
                }

                dbe.SaveChanges();
            }
        }
    }
}
