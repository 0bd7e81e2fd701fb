/*
 * Places one component inspection inside an assembly inspection, locating it by component type
 * name and Position within the assembly.
 */
using System;
namespace BRIRAVIK.Data
{
    public class AssemblyInspectionSubInspection
    {
        public System.Guid AssemblyInspectionId { get; set; }
        public System.Guid ComponentInspectionId { get; set; }
        public string ComponentTypeName { get; set; }
        public short Position { get; set; }

        public virtual AssemblyInspection AssemblyInspection { get; set; }
        public virtual ComponentInspection ComponentInspection { get; set; }
    }
}
