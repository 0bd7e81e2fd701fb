/*
 * Records a timed interval for a run rate from StartTime, with optional end, duration and
 * component id.
 */
namespace BRIRAVIK.Data
{
    using System;
    
    public partial class UnitTime
    {
        public System.Guid RunRateId { get; set; }
        public System.DateTimeOffset StartTime { get; set; }
        /// <summary>
        /// End, duration and component can each be null on their own; nothing here derives Duration
        /// from the two times.
        /// </summary>
        public Nullable<System.DateTimeOffset> EndTime { get; set; }
        public Nullable<int> Duration { get; set; }
        public Nullable<System.Guid> ComponentId { get; set; }
    
        public virtual RunRate RunRate { get; set; }
    }
}
