/*
 * Describes a saved query that can nest under a parent query, forming a tree through ParentID,
 * Parent and Children, and that is attached to users through UserQueries.
 */
namespace BRIRAVIK.Data
{
    using System;
    using System.Collections.Generic;
    
    public partial class Query
    {
        /// <summary>
        /// Starts the children and user links empty.
        /// </summary>
        public Query()
        {
            this.Children = new HashSet<Query>();
            this.UserQueries = new HashSet<UserQuery>();
        }
    
        public System.Guid ID { get; set; }
        public string Name { get; set; }
        public string FullName { get; set; }
        /// <summary>
        /// A null ParentID marks a root query with no parent.
        /// </summary>
        public Nullable<System.Guid> ParentID { get; set; }
        public string Value { get; set; }
        public bool Default { get; set; }
        public string Type { get; set; }
        public string ComponentTypeName { get; set; }
    
        public virtual ICollection<Query> Children { get; set; }
        public virtual Query Parent { get; set; }
        public virtual ICollection<UserQuery> UserQueries { get; set; }
    }
}
