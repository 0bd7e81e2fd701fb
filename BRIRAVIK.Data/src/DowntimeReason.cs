/*
 * A downtime reason defined for a shop, optionally tied to one machine through MachineNumber,
 * together with the downtimes that cite it.
 */
using System;
using System.Collections.Generic;

namespace BRIRAVIK.Data
{
    public  class DowntimeReason
    {
        public DowntimeReason()
        {
            Downtimes = new HashSet<Downtime>();
        }


        public short Id { get; set; }
        public string Reason { get; set; }
        public string AARShopCode { get; set; }
        /// <summary>
        /// Null leaves the reason without a specific machine.
        /// </summary>
        public Nullable<short> MachineNumber { get; set; }

        public virtual ICollection<Downtime> Downtimes { get; set; }
        public virtual Machine Machine { get; set; }
   
    }
}
