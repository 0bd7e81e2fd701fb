using System;
using System.Collections.Generic;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// Shifts and shift exceptions.
    /// </summary>
    public interface IShiftSchedulingService
    {
        ShiftSchedulingViewModel GetShift(int id);
        /// <summary>
        /// dayOfWeek is a plain int here, not the DayOfWeek enum, so check which numbering callers
        /// use.
        /// </summary>
        ShiftSchedulingViewModel GetShift(string shopCode, int dayOfWeek, TimeSpan time);
        List<ShiftSchedulingViewModel> GetShifts(string shopCode);
        void Save(ShiftSchedulingViewModel shift);
        void Remove(ShiftSchedulingViewModel shift);
        void RemoveException(ShiftExceptionsViewModel exception);
    }
}
