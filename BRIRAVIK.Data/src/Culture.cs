/*
 * A culture entry with a name and description that owns the resource string values written for it.
 */
using System.Collections.Generic;

namespace BRIRAVIK.Data
{
    public class Culture
    {
        public Culture()
        {
            // The collection starts empty, so values can be added to a new culture without a null
            // check.
            ResourceStringValues = new HashSet<ResourceStringValue>();
        }

        public string Name { get; set; }
        public string Description { get; set; }

        public virtual ICollection<ResourceStringValue> ResourceStringValues { get; set; }
    }
}
