/*
 * Describes a kind of component and connects it to the rules, inventory, element descriptions,
 * assembly configurations, scrap reasons, dispositions, shops and materials that refer to it, and
 * to other component types in two directions. The constructor must run for the collections to
 * exist, so a new instance can be added to at once.
 */
using System;
using System.Collections.Generic;

namespace BRIRAVIK.Data
{
    public partial class ComponentType
    {
        /// <summary>
        /// All ten collection properties start as empty HashSets, so they are not null on a new
        /// object; Image is a single reference and stays null until set.
        /// </summary>
        public ComponentType()
        {
            this.ComponentBusinessRules = new HashSet<ComponentBusinessRule>();
            this.ComponentInventories = new HashSet<ComponentInventory>();
            this.ElementDescriptions = new HashSet<ComponentElementDescription>();
            this.AssemblyConfiguration_Components = new HashSet<AssemblyConfiguration_Components>();
            this.ComponentScrapReasons = new HashSet<ComponentScrapReason>();
            this.ComponentDispositions = new HashSet<ComponentDisposition>();
            // SubComponentTypes and AssemblyTypes both hold this same class, keeping the two
            // directions of type nesting as separate sets.
            this.SubComponentTypes = new HashSet<ComponentType>();
            this.AssemblyTypes = new HashSet<ComponentType>();
            this.Shops = new HashSet<Shop>();
            this.ComponentTypeMaterials = new HashSet<ComponentTypeMaterial>();
        }
    
        /// <summary>
        /// No id property is declared; ComponentScrapReason and ComponentTypeMaterial keep a string
        /// type name beside their ComponentType navigation.
        /// </summary>
        public string Name { get; set; }
        public string Description { get; set; }
        public string JobCode { get; set; }
        public string Modifier { get; set; }
        public Nullable<int> ImageId { get; set; }
        public bool IsMountable { get; set; }
    
        public virtual ICollection<ComponentBusinessRule> ComponentBusinessRules { get; set; }
        public virtual ICollection<ComponentInventory> ComponentInventories { get; set; }
        public virtual ICollection<ComponentElementDescription> ElementDescriptions { get; set; }
        public virtual Image Image { get; set; }
        public virtual ICollection<AssemblyConfiguration_Components> AssemblyConfiguration_Components { get; set; }
        public virtual ICollection<ComponentScrapReason> ComponentScrapReasons { get; set; }
        public virtual ICollection<ComponentDisposition> ComponentDispositions { get; set; }
        public virtual ICollection<ComponentType> SubComponentTypes { get; set; }
        public virtual ICollection<ComponentType> AssemblyTypes { get; set; }
        public virtual ICollection<Shop> Shops { get; set; }
        public virtual ICollection<ComponentTypeMaterial> ComponentTypeMaterials { get; set; }
    }
}
