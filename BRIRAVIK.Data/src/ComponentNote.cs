/*
 * Holds one timestamped note about a component, written by a named user. Its Id is a short rather
 * than a Guid.
 */
using System;
namespace BRIRAVIK.Data
{
    public class ComponentNote
    {
        public System.Guid ComponentId { get; set; }
        public System.DateTimeOffset Timestamp { get; set; }
        public string UserName { get; set; }
        public string Note { get; set; }
        public short Id { get; set; }

        public virtual Component Component { get; set; }
    }
}
