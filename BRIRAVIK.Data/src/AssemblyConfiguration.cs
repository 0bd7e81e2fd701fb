/*
 * Names a reusable assembly layout that can be enabled or disabled. It collects the component
 * slots it defines, its own named settings, and the assemblies, machines and shops that use it.
 * Every collection starts as an empty HashSet.
 */
using System;
using System.Collections.Generic;
namespace BRIRAVIK.Data
{
    public class AssemblyConfiguration
    {
        public AssemblyConfiguration()
        {
            Assemblies = new HashSet<Assembly>();
            ComponentConfigurations = new HashSet<AssemblyConfiguration_Components>();
            Machines = new HashSet<Machine>();
            Settings = new HashSet<AssemblyConfiguration_Settings>();
            Shops = new HashSet<Shop>();
        }

        public System.Guid ID { get; set; }
        public string Name { get; set; }
        public bool Enabled { get; set; }
        /// <summary>
        /// ComponentType here is a plain string, unlike the ComponentType object reference on
        /// AssemblyConfiguration_Components.
        /// </summary>
        public string ComponentType { get; set; }

        public virtual ICollection<Assembly> Assemblies { get; set; }
        public virtual ICollection<AssemblyConfiguration_Components> ComponentConfigurations { get; set; }
        public virtual ICollection<Machine> Machines { get; set; }
        public virtual ICollection<AssemblyConfiguration_Settings> Settings { get; set; }
        public virtual ICollection<Shop> Shops { get; set; }
    }
}
