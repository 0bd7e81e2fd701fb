/*
 * Serves as the base line item of a component association, identified by AssociationId and
 * LineItemId, with its own optional Status and Response. Both the component and inspection line
 * item classes derive from it.
 */
using System;
namespace BRIRAVIK.Data
{
    public class ComponentAssociation_LineItems
    {
        public System.Guid AssociationId { get; set; }
        public System.Guid LineItemId { get; set; }
        public Nullable<AssociationStatus> Status { get; set; }
        public string Response { get; set; }

        public virtual ComponentAssociation Association { get; set; }
    }
}
