/*
 * An element description extended for inspections, with a status flag and an optional scrap reason
 * code. It links the element to the machine and component inspection definitions that include it,
 * and to the recorded inspection values that use it.
 */
using System;
using System.Collections.Generic;

namespace BRIRAVIK.Data
{
    public class InspectionElementDescription : ElementDescription
    {
        /// <summary>
        /// The base constructor runs first and creates the defaults and lookups collections; this
        /// one adds the four inspection collections.
        /// </summary>
        public InspectionElementDescription()
        {
            this.ComponentInspectionDefinition_Elements = new HashSet<ComponentInspectionDefinition_Elements>();
            ComponentInspectionElements = new HashSet<ComponentInspectionElement>();
            this.MachineInspectionDefinition_Elements = new HashSet<MachineInspectionDefinition_Elements>();
            MachineInspectionElements = new HashSet<MachineInspectionElement>();
        }

        public bool IsStatusElement { get; set; }
        public Nullable<short> ScrapReasonCode { get; set; }

        public virtual ICollection<ComponentInspectionDefinition_Elements> ComponentInspectionDefinition_Elements { get; set; }
        public virtual ICollection<ComponentInspectionElement> ComponentInspectionElements { get; set; }
        public virtual ICollection<MachineInspectionDefinition_Elements> MachineInspectionDefinition_Elements { get; set; }
        public virtual ICollection<MachineInspectionElement> MachineInspectionElements { get; set; }
    }
}
