/*
 * One stretch of machine downtime for a shop code and machine number, with a start time, an
 * optional stop time, an optional reason, a manual flag and who ended it.
 */
using System;

namespace BRIRAVIK.Data
{
    public class Downtime
    {
        public string AARShopCode { get; set; }
        public short MachineNumber { get; set; }
        public DateTime DownTimeStart { get; set; }
        /// <summary>
        /// Null means no stop time has been recorded.
        /// </summary>
        public Nullable<DateTime> DownTimeStop { get; set; }
        public string Operator { get; set; }
        public Nullable<short> ReasonID { get; set; }
        public string Comment { get; set; }
        public bool Manual { get; set; }
        public string EndedBy { get; set; }

        public virtual DowntimeReason DowntimeReason { get; set; }
       
    }
}
