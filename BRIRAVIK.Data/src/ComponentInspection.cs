/*
 * Records one inspection of a single component: which component, which shop and machine, when, by
 * whom, on which shift, and with an integer Status. It may name the ComponentInspectionDefinition
 * it followed. The measured element values hang off ComponentInspectionElements, and the
 * inspection can also be referenced from assembly sub-inspections and association line items. All
 * three collections start empty.
 */
using System;
using System.Collections.Generic;
namespace BRIRAVIK.Data
{
    public class ComponentInspection
    {
        public ComponentInspection()
        {
            AssemblyInspectionSubInspections = new HashSet<AssemblyInspectionSubInspection>();
            ComponentInspectionElements = new HashSet<ComponentInspectionElement>();
            ComponentAssociation_InspectionLineItems = new HashSet<ComponentAssociation_InspectionLineItems>();
        }

        public System.Guid ID { get; set; }
        public System.Guid ComponentID { get; set; }
        public string AARShopCode { get; set; }
        public short MachineNumber { get; set; }
        public System.DateTimeOffset Timestamp { get; set; }
        public string UserName { get; set; }
        public Nullable<short> Shift { get; set; }
        /// <summary>
        /// Status is a bare int, and no allowed range is checked in this class.
        /// </summary>
        public int Status { get; set; }
        /// <summary>
        /// Nullable, so a component inspection can be recorded without a definition.
        /// </summary>
        public Nullable<System.Guid> ComponentInspectionDefinitionId { get; set; }

        public virtual ICollection<AssemblyInspectionSubInspection> AssemblyInspectionSubInspections { get; set; }
        public virtual ComponentInspectionDefinition ComponentInspectionDefinition { get; set; }
        public virtual ICollection<ComponentInspectionElement> ComponentInspectionElements { get; set; }
        public virtual Machine Machine { get; set; }
        public virtual Component Component { get; set; }
        public virtual Shop Shop { get; set; }
        public virtual ICollection<ComponentAssociation_InspectionLineItems> ComponentAssociation_InspectionLineItems { get; set; }
    }
}
