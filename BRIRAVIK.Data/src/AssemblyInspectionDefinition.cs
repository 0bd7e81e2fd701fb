/*
 * Defines a named inspection template for one assembly type at a shop. Through
 * AssemblyInspectionDefinition_ComponentInspections it maps component type names to component
 * inspection definitions. The AssemblyInspection records made under this template collect in
 * AssemblyInspections.
 */
using System;
using System.Collections.Generic;
namespace BRIRAVIK.Data
{
    public class AssemblyInspectionDefinition
    {
        public AssemblyInspectionDefinition()
        {
            AssemblyInspections = new HashSet<AssemblyInspection>();
            AssemblyInspectionDefinition_ComponentInspections = new HashSet<AssemblyInspectionDefinition_ComponentInspections>();
        }

        public string Name { get; set; }
        public string AARShopCode { get; set; }
        public System.Guid Id { get; set; }
        public string Description { get; set; }
        public string AssemblyType { get; set; }

        public virtual ICollection<AssemblyInspection> AssemblyInspections { get; set; }
        public virtual ICollection<AssemblyInspectionDefinition_ComponentInspections> AssemblyInspectionDefinition_ComponentInspections { get; set; }
    }
}
