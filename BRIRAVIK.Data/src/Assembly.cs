/*
 * Describes an assembly that has no ID field of its own and is tied to a Component through
 * ComponentID. It can point at an AssemblyConfiguration and gathers its subcomponents, snapshots,
 * inspections, mount and demount data, work order details and component associations. The
 * constructor creates all seven collections empty, while Component, AssemblyConfiguration and
 * Registration start null.
 */
using System;
using System.Collections.Generic;
namespace BRIRAVIK.Data
{
    public class Assembly
    {
        public Assembly()
        {
            AssemblySubcomponents = new HashSet<AssemblySubcomponent>();
            Snapshots = new HashSet<AssemblySnapshot>();
            AssemblyInspections = new HashSet<AssemblyInspection>();
            DemountDatas = new HashSet<DemountData>();
            MountDatas = new HashSet<MountData>();
            WorkOrderDetails = new HashSet<WorkOrderDetail>();
            ComponentAssociations = new HashSet<ComponentAssociation>();
        }

        public System.Guid ComponentID { get; set; }
        /// <summary>
        /// A null value means no configuration is assigned. Timestamp below is optional in the same
        /// way.
        /// </summary>
        public Nullable<System.Guid> AssemblyConfigurationId { get; set; }
        public Nullable<System.DateTimeOffset> Timestamp { get; set; }

        public virtual Component Component { get; set; }
        public virtual ICollection<AssemblySubcomponent> AssemblySubcomponents { get; set; }
        public virtual AssemblyConfiguration AssemblyConfiguration { get; set; }
        public virtual Registration Registration { get; set; }
        public virtual ICollection<AssemblySnapshot> Snapshots { get; set; }
        public virtual ICollection<AssemblyInspection> AssemblyInspections { get; set; }
        public virtual ICollection<DemountData> DemountDatas { get; set; }
        public virtual ICollection<MountData> MountDatas { get; set; }
        public virtual ICollection<WorkOrderDetail> WorkOrderDetails { get; set; }
        public virtual ICollection<ComponentAssociation> ComponentAssociations { get; set; }
    }
}
