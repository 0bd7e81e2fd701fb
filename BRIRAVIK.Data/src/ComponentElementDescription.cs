/*
 * Extends ElementDescription with the component type it belongs to, a property name, and flags for
 * being user-defined, searchable by default and required for uniqueness. The values recorded
 * against the description collect in ComponentElements, which starts empty.
 */
using System.Collections.Generic;
namespace BRIRAVIK.Data
{
    public class ComponentElementDescription : ElementDescription
    {
        public ComponentElementDescription()
        {
            ComponentElements = new HashSet<ComponentElement>();
        }

        public string ComponentTypeName { get; set; }
        public string PropertyName { get; set; }
        public bool IsUserDefined { get; set; }
        public bool SearchableByDefault { get; set; }
        public bool RequiredForUniqueness { get; set; }

        public virtual ComponentType ComponentType { get; set; }
        public virtual ICollection<ComponentElement> ComponentElements { get; set; }
    }
}
