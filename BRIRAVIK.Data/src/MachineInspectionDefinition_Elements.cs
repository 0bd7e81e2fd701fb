/*
 * Link row placing one inspection element in one machine inspection definition, with flags for
 * loading the previous value and for enforcing the element's requirement.
 */
using System;

namespace BRIRAVIK.Data
{
    public class MachineInspectionDefinition_Elements
    {
        public System.Guid InspectionDefinitionId { get; set; }
        public string ElementId { get; set; }
        public string AarShopCode { get; set; }
        public bool LoadPreviousValue { get; set; }
        public bool EnforceRequirement { get; set; }

        public virtual InspectionElementDescription InspectionElementDescription { get; set; }
        public virtual MachineInspectionDefinition MachineInspectionDefinition { get; set; }
       
    }
}
