/*
 * Names a resource string and holds its culture-specific values.
 */
namespace BRIRAVIK.Data
{
    using System.Collections.Generic;
    
    public partial class ResourceString
    {
        /// <summary>
        /// The value set starts empty so values can be added without a null check.
        /// </summary>
        public ResourceString()
        {
            this.ResourceStringValues = new HashSet<ResourceStringValue>();
        }
    
        public string Name { get; set; }
    
        public virtual ICollection<ResourceStringValue> ResourceStringValues { get; set; }
    }
}
