/*
 * Specializes an association line item for a component. It adds a type string, a Location and the
 * Component reference on top of the inherited ids, status and response.
 */
namespace BRIRAVIK.Data
{
    public class ComponentAssociation_ComponentLineItems : ComponentAssociation_LineItems
    {
        public string ComponentType { get; set; }
        public string Location { get; set; }

        public virtual Component Component { get; set; }
    }
}
