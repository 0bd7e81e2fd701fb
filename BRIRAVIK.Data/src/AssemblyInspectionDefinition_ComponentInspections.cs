/*
 * Links an assembly inspection definition to the component inspection definition used for one
 * component type name. Because ComponentInspectionDefinitionId is nullable, a type can be listed
 * without any component inspection.
 */
using System;
namespace BRIRAVIK.Data
{
    public class AssemblyInspectionDefinition_ComponentInspections
    {
        public System.Guid AssemblyInspectionDefinitionId { get; set; }
        public string ComponentTypeName { get; set; }
        public Nullable<System.Guid> ComponentInspectionDefinitionId { get; set; }

        public virtual ComponentInspectionDefinition ComponentInspectionDefinition { get; set; }
        public virtual AssemblyInspectionDefinition AssemblyInspectionDefinition { get; set; }
    }
}
