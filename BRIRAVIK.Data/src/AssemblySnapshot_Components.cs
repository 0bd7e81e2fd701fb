/*
 * Records which component sat at one component type and Position within a given snapshot, holding
 * both the id and the object reference for the component.
 */
using System;
namespace BRIRAVIK.Data
{
    public class AssemblySnapshot_Components
    {
        public System.Guid SnapshotId { get; set; }
        public string ComponentTypeName { get; set; }
        public short Position { get; set; }
        public System.Guid ComponentId { get; set; }

        public virtual AssemblySnapshot Snapshot { get; set; }
        public virtual Component Component { get; set; }
    }
}
