/*
 * Logs a component's stay at one Location from TimeIn to an optional TimeOut, with a Status
 * string. A null TimeOut marks a stay with no end recorded.
 */
namespace BRIRAVIK.Data
{
    using System;
    
    public class ComponentLocation
    {
        public System.Guid ComponentId { get; set; }
        public int LocationId { get; set; }
        public System.DateTimeOffset TimeIn { get; set; }
        public Nullable<System.DateTimeOffset> TimeOut { get; set; }
        public string Status { get; set; }
    
        public virtual Component Component { get; set; }
        public virtual Location Location { get; set; }
    }
}
