/*
 * Records that a component of a given type is held in inventory at a shop. Its Timestamp has a
 * private setter that nothing here assigns.
 */
using System;
namespace BRIRAVIK.Data
{
    public class ComponentInventory
    {
        public System.Guid ComponentID { get; set; }
        public string ComponentTypeName { get; set; }
        public string AARShopCode { get; set; }
        public System.DateTimeOffset Timestamp { get; private set; }

        public virtual Component Component { get; set; }
        public virtual ComponentType ComponentType { get; set; }
    }
}
