/*
 * Names one element that a component inspection definition captures. Two flags say whether to
 * pre-fill the previous value and whether to enforce the requirement.
 */
using System;
namespace BRIRAVIK.Data
{
    public class ComponentInspectionDefinition_Elements
    {
        public string ElementID { get; set; }
        public string AARShopCode { get; set; }
        public bool LoadPreviousValue { get; set; }
        public bool EnforceRequirement { get; set; }
        public System.Guid ComponentInspectionDefinitionId { get; set; }

        public virtual InspectionElementDescription ElementDescription { get; set; }
        public virtual ComponentInspectionDefinition ComponentInspectionDefinition { get; set; }
    }
}
