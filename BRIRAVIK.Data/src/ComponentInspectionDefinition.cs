/*
 * Defines a named inspection template for one component type at a shop. It lists the elements to
 * capture in ComponentInspectionDefinition_Elements and gathers the inspections that used it. It
 * also gathers the assembly definitions that refer to it.
 */
using System;
using System.Collections.Generic;
namespace BRIRAVIK.Data
{
    public class ComponentInspectionDefinition
    {
        public ComponentInspectionDefinition()
        {
            AssemblyInspectionDefinition_ComponentInspections = new HashSet<AssemblyInspectionDefinition_ComponentInspections>();
            ComponentInspections = new HashSet<ComponentInspection>();
            ComponentInspectionDefinition_Elements = new HashSet<ComponentInspectionDefinition_Elements>();
        }

        public string Name { get; set; }
        public string AARShopCode { get; set; }
        public string ComponentTypeName { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// This Guid is the value that ComponentInspection and
        /// AssemblyInspectionDefinition_ComponentInspections hold in their nullable definition-id
        /// fields.
        /// </summary>
        public System.Guid Id { get; set; }

        public virtual ICollection<AssemblyInspectionDefinition_ComponentInspections> AssemblyInspectionDefinition_ComponentInspections { get; set; }
        public virtual ICollection<ComponentInspection> ComponentInspections { get; set; }
        public virtual ICollection<ComponentInspectionDefinition_Elements> ComponentInspectionDefinition_Elements { get; set; }
    }
}
