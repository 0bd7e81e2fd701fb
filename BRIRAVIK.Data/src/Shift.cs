/*
 * Defines a shift for a shop on one day of the week, from StartTime to EndTime, with its quotas
 * and exception periods.
 */
namespace BRIRAVIK.Data
{
    using System;
    using System.Collections.Generic;
    
    public partial class Shift
    {
        /// <summary>
        /// Quota and exception sets start empty so they can be filled without null checks.
        /// </summary>
        public Shift()
        {
            this.Quotas = new HashSet<Quota>();
            this.Shift_Exceptions = new HashSet<Shift_Exceptions>();
        }
    
        public int ID { get; set; }
        public string AarShopCode { get; set; }
        /// <summary>
        /// An int, not System.DayOfWeek, so comparing with that enum needs a cast.
        /// </summary>
        public int DayOfWeek { get; set; }
        public System.TimeSpan StartTime { get; set; }
        public System.TimeSpan EndTime { get; set; }
        public int Shift1 { get; set; }
        public string Description { get; set; }
    
        public virtual ICollection<Quota> Quotas { get; set; }
        public virtual Shop Shop { get; set; }
        public virtual ICollection<Shift_Exceptions> Shift_Exceptions { get; set; }
    }
}
