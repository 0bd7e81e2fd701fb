/*
 * Maps a short disposition code within one component type to a display Value. It gathers the
 * components that carry that disposition in a set that starts empty.
 */
using System.Collections.Generic;
namespace BRIRAVIK.Data
{
    public class ComponentDisposition
    {
        public ComponentDisposition()
        {
            Components = new HashSet<Component>();
        }

        public string ComponentTypeName { get; set; }
        public short Disposition { get; set; }
        public string Value { get; set; }

        public virtual ComponentType ComponentType { get; set; }
        public virtual ICollection<Component> Components { get; set; }
    }
}
