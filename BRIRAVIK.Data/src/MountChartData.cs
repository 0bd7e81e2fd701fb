/*
 * Holds raw chart bytes for one mount record, linked back through MountDataID.
 */
namespace BRIRAVIK.Data
{
    using System;
    
    public partial class MountChartData
    {
        public System.Guid MountDataID { get; set; }
        public byte[] Data { get; set; }
    
        public virtual MountData MountData { get; set; }
    }
}
