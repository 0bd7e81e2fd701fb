/*
 * Captures the makeup of an assembly at a Timestamp. SnapshotId names the capture, AssemblyId
 * names the assembly, and Subcomponents lists the component recorded for each type and position.
 */
using System;
using System.Collections.Generic;
namespace BRIRAVIK.Data
{
    public class AssemblySnapshot
    {
        public AssemblySnapshot()
        {
            Subcomponents = new HashSet<AssemblySnapshot_Components>();
        }

        public System.Guid SnapshotId { get; set; }
        public System.Guid AssemblyId { get; set; }
        public System.DateTimeOffset Timestamp { get; set; }

        public virtual Assembly Assembly { get; set; }
        public virtual ICollection<AssemblySnapshot_Components> Subcomponents { get; set; }
    }
}
