/*
 * Gives a component type a material with an optional default quantity.
 */
using System;

namespace BRIRAVIK.Data
{
    using System;
    
    public partial class ComponentTypeMaterial
    {
        public string ComponentType { get; set; }
        public int MaterialId { get; set; }
        public Nullable<int> DefaultQuantity { get; set; }
    
        /// <summary>
        /// The suffix is needed because ComponentType already names the string property.
        /// </summary>
        public virtual ComponentType ComponentType1 { get; set; }
        public virtual Material Material { get; set; }
    }
}
