/*
 * Describes a material by part number, with optional unit price, quantity and discontinue flag,
 * and lists the component and component-type links that use it.
 */
namespace BRIRAVIK.Data
{
    using System;
    using System.Collections.Generic;
    
    public partial class Material
    {
        /// <summary>
        /// Starts both link collections empty, so callers can add to them without a null check.
        /// </summary>
        public Material()
        {
            this.ComponentMaterials = new HashSet<ComponentMaterial>();
            this.ComponentTypeMaterials = new HashSet<ComponentTypeMaterial>();
        }
    
        public int Id { get; set; }
        public string PartNumber { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Price, quantity and discontinue flag are nullable; null is distinct from zero or false.
        /// </summary>
        public Nullable<decimal> UnitPrice { get; set; }
        public Nullable<int> Quantity { get; set; }
        public Nullable<bool> Discontinue { get; set; }
    
        public virtual ICollection<ComponentMaterial> ComponentMaterials { get; set; }
        public virtual ICollection<ComponentTypeMaterial> ComponentTypeMaterials { get; set; }
    }
}
