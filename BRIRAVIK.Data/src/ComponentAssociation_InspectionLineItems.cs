/*
 * Specializes an association line item for an inspection, adding an InspectionType string and the
 * linked ComponentInspection.
 */
namespace BRIRAVIK.Data
{
    public class ComponentAssociation_InspectionLineItems: ComponentAssociation_LineItems
    {
        public string InspectionType { get; set; }

        public virtual ComponentInspection ComponentInspection { get; set; }
    }
}
