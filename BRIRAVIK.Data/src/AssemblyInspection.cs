/*
 * Records one inspection of an assembly. It notes the shop and machine, the time, the user, the
 * shift and an integer Status, and it may name the AssemblyInspectionDefinition it followed.
 * Per-component results are reached through AssemblyInspectionSubInspections, each of which links
 * to a ComponentInspection.
 */
using System;
using System.Collections.Generic;
namespace BRIRAVIK.Data
{
    public class AssemblyInspection
    {
        public AssemblyInspection()
        {
            AssemblyInspectionSubInspections = new HashSet<AssemblyInspectionSubInspection>();
        }

        public System.Guid Id { get; set; }
        /// <summary>
        /// Nullable, so an assembly inspection can exist without a definition.
        /// </summary>
        public Nullable<System.Guid> AssemblyInspectionDefinitionId { get; set; }
        public System.Guid AssemblyId { get; set; }
        public string AARShopCode { get; set; }
        public short MachineNumber { get; set; }
        public System.DateTimeOffset Timestamp { get; set; }
        public string UserName { get; set; }
        /// <summary>
        /// Shift is optional, and no range is enforced here.
        /// </summary>
        public Nullable<short> Shift { get; set; }
        public int Status { get; set; }

        public virtual Assembly Assembly { get; set; }
        public virtual AssemblyInspectionDefinition AssemblyInspectionDefinition { get; set; }
        public virtual Machine Machine { get; set; }
        public virtual Shop Shop { get; set; }
        public virtual ICollection<AssemblyInspectionSubInspection> AssemblyInspectionSubInspections { get; set; }
    }
}
