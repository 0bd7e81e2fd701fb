/*
 * A named location with a description, configuration text, an optional inactive flag and a
 * component type name. It holds the components placed there, its status rows and the machines
 * linked to it, whose Location collection points back.
 */
using System;
using System.Collections.Generic;

namespace BRIRAVIK.Data
{
    public class Location
    {
        public Location()
        {
            Components = new HashSet<ComponentLocation>();
            Machines = new HashSet<Machine>();
            Statuses = new HashSet<LocationStatus>();
        }

        public int LocationId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Configuration { get; set; }
        public Nullable<bool> Inactive { get; set; }
        public string ComponentTypeName { get; set; }

        public virtual ICollection<ComponentLocation> Components { get; set; }
        public virtual ICollection<Machine> Machines { get; set; }
        public virtual ICollection<LocationStatus> Statuses { get; set; }
    }
}
