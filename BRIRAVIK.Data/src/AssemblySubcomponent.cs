/*
 * Places one component into an assembly at a component type name and Position. It holds both ids
 * plus references to the assembly, the component and the ComponentType.
 */
using System;
namespace BRIRAVIK.Data
{
    public class AssemblySubcomponent
    {
        public System.Guid AssemblyID { get; set; }
        public System.Guid ComponentID { get; set; }
        public string ComponentTypeName { get; set; }
        public short Position { get; set; }

        public virtual Assembly Assembly { get; set; }
        public virtual Component Component { get; set; }
        public virtual ComponentType ComponentType { get; set; }
    }
}
