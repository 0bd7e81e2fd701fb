/*
 * Records one demount of a component from an assembly at a shop machine: when it happened, who did
 * it, the position, an optional disposition and a comment. MountId is nullable, so a demount
 * record can exist without a linked mount record; MountData is the matching navigation.
 */
using System;


namespace BRIRAVIK.Data
{
    public  class DemountData
    {
        public System.Guid Id { get; set; }
        public Nullable<System.Guid> MountId { get; set; }
        public System.Guid AssemblyID { get; set; }
        public System.Guid ComponentID { get; set; }
        public System.DateTimeOffset CreationDate { get; set; }
        public string AARShopCode { get; set; }
        public short MachineNumber { get; set; }
        public System.DateTimeOffset DemountDate { get; set; }
        public string Operator { get; set; }
        public string Comment { get; set; }
        /// <summary>
        /// Null when no disposition is stored.
        /// </summary>
        public Nullable<DemountDisposition> Disposition { get; set; }
        public short Position { get; set; }

    
        public virtual Assembly Assembly { get; set; }
        public virtual Component Component { get; set; }
        public virtual Machine Machine { get; set; }
        public virtual MountData MountData { get; set; }
        public virtual Shop Shop { get; set; }
    }
}
