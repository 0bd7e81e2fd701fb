/*
 * Records a material used on a component, with an optional Quantity and an optional TransactionId.
 * MaterialId is an int, unlike the Guid ids around it.
 */
namespace BRIRAVIK.Data
{
    using System;
    
    public class ComponentMaterial
    {
        public System.Guid Id { get; set; }
        public System.Guid ComponentId { get; set; }
        public int MaterialId { get; set; }
        public Nullable<int> Quantity { get; set; }
        public Nullable<Guid> TransactionId { get; set; }
    
        public virtual Component Component { get; set; }
        public virtual Material Material { get; set; }
    }
}
