/*
 * Describes a recall for a component type: reference, criteria, description, who added it and
 * when, and an optional expiry, linked to recalled components and shops.
 */
namespace BRIRAVIK.Data
{
    using System;
    using System.Collections.Generic;
    
    public partial class Recall
    {
        /// <summary>
        /// Both link sets start empty.
        /// </summary>
        public Recall()
        {
            this.ComponentRecalls = new HashSet<ComponentRecall>();
            this.Shops = new HashSet<Shop>();
        }
    
        public int Id { get; set; }
        public string ComponentType { get; set; }
        public string Reference { get; set; }
        /// <summary>
        /// A null expiration date means no expiry is set.
        /// </summary>
        public Nullable<System.DateTime> ExpirationDate { get; set; }
        public System.DateTime DateAdded { get; set; }
        public string AddedBy { get; set; }
        public string Criteria { get; set; }
        public string Description { get; set; }
    
        public virtual ICollection<ComponentRecall> ComponentRecalls { get; set; }
        public virtual ICollection<Shop> Shops { get; set; }
    }
}
