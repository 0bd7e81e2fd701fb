/*
 * Records one association made for a component, with an optional status, response text and
 * timestamp. It also holds a required StartDate, an optional EndDate, and line items that each
 * carry their own status and response.
 */
using System;
using System.Collections.Generic;
namespace BRIRAVIK.Data
{
    public class ComponentAssociation
    {
        public ComponentAssociation()
        {
            LineItems = new HashSet<ComponentAssociation_LineItems>();
        }

        public System.Guid Id { get; set; }
        public System.Guid ComponentId { get; set; }
        public Nullable<System.DateTimeOffset> Timestamp { get; set; }
        public Nullable<AssociationStatus> Status { get; set; }
        public string Response { get; set; }
        public DateTimeOffset StartDate { get; set; }
        /// <summary>
        /// A null EndDate, unlike the required StartDate, leaves the association without an end.
        /// </summary>
        public DateTimeOffset? EndDate { get; set; }

        public virtual Assembly Assembly { get; set; }
        public virtual ICollection<ComponentAssociation_LineItems> LineItems { get; set; }
    }
}
