/*
 * Places one item in a shipment at an index, with a timestamp and user name.
 */
namespace BRIRAVIK.Data
{
    using System;
    
    public partial class ShipmentDetail
    {
        public System.Guid ShipmentID { get; set; }
        public System.Guid ItemID { get; set; }
        public short ItemIndex { get; set; }
        /// <summary>
        /// A DateTime without offset, unlike the shipment's DateTimeOffset fields.
        /// </summary>
        public System.DateTime Timestamp { get; set; }
        public string Username { get; set; }

        public virtual Component Component { get; set; }
        public virtual Shipment Shipment { get; set; }

        public ShipmentDetail()
        {
        }
    }
}
