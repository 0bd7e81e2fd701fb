/*
 * A named inspection template for one shop and application type. It lists its elements through
 * MachineInspectionDefinition_Elements rows and collects the inspections made from it.
 */
using System;
using System.Collections.Generic;

namespace BRIRAVIK.Data
{
    public class MachineInspectionDefinition
    {
        public MachineInspectionDefinition()
        {
            this.MachineInspectionDefinition_Elements = new HashSet<MachineInspectionDefinition_Elements>();
            MachineInspections = new HashSet<MachineInspection>();
        }

        public System.Guid Id { get; set; }
        public string Name { get; set; }
        public string AarShopCode { get; set; }
        public string Description { get; set; }
        public string ApplicationType { get; set; }

        public virtual ICollection<MachineInspectionDefinition_Elements> MachineInspectionDefinition_Elements { get; set; }
        public virtual ICollection<MachineInspection> MachineInspections { get; set; }
    }
}
