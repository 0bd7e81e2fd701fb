/*
 * One recorded value for one element within one machine inspection, stored as a string whatever
 * the element's data type.
 */
using System;

namespace BRIRAVIK.Data
{
    public class MachineInspectionElement
    {
        public System.Guid InspectionId { get; set; }
        public string ElementId { get; set; }
        public string AarShopCode { get; set; }
        public string Value { get; set; }

        public virtual InspectionElementDescription InspectionElementDescription { get; set; }
        public virtual MachineInspection MachineInspection { get; set; }
       
    }
}
