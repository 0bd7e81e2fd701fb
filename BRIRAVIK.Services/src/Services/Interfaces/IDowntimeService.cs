using System;
using System.Collections.Generic;
using BRIRAVIK.Data;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services.Services.Interfaces
{
    /// <summary>
    /// Machine downtimes and their reasons.
    /// </summary>
    public interface IDowntimeService
    {
        /// <summary>
        /// The types are named in full to pick the BRIRAVIK.Services.ViewModels types, as
        /// BRIRAVIK.Data is imported too.
        /// </summary>
        IEnumerable<BRIRAVIK.Services.ViewModels.DowntimeReason> GetDowntimeReasons(string shopCode, short machineNumber);
        BRIRAVIK.Services.ViewModels.Downtime GetLastDowntime(string aarShopCode, short machineNumber);
        /// <summary>
        /// The machine is optional here and the result nullable, unlike GetDowntimeByReasonOnRange,
        /// which always returns a TimeSpan.
        /// </summary>
        TimeSpan? GetDowntimeOnRange(DateTime StartDate, DateTime EndDate, string shopCode, short? machine);
        TimeSpan GetDowntimeByReasonOnRange(DateTime StartDate, DateTime EndDate, int ReasonId, string shopCode);
        /// <summary>
        /// Both dates may be null, and machine, user and reason default to null.
        /// </summary>
        IEnumerable<BRIRAVIK.Services.ViewModels.Downtime> GetDowntimeCollection(string AarShopcode, DateTime? startDate, DateTime? endDate, short? machineID = null, string user = null, short? reasonID = null);
        void SaveDowntime(BRIRAVIK.Services.ViewModels.Downtime downtime);
        void RemoveDowntime(BRIRAVIK.Services.ViewModels.Downtime downtime);
        /// <summary>
        /// Takes the old and the new downtime together.
        /// </summary>
        void ModifyDowntime(BRIRAVIK.Services.ViewModels.Downtime oldDowntime, BRIRAVIK.Services.ViewModels.Downtime newDowntime);
        void SaveDowntimeReason(BRIRAVIK.Services.ViewModels.DowntimeReason downtimeReason);
    }
}
