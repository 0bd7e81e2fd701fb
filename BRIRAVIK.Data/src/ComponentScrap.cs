/*
 * Records a component being scrapped, with reason code, time, operator, optional machine and
 * comment.
 */
using System;

namespace BRIRAVIK.Data
{
    using System;
    
    public partial class ComponentScrap
    {
        public System.Guid ComponentId { get; set; }
        /// <summary>
        /// Same short type as ComponentScrapReason.ReasonCode, but no navigation to the reason is
        /// declared here.
        /// </summary>
        public short ReasonCode { get; set; }
        public System.DateTimeOffset Timestamp { get; set; }
        public string Operator { get; set; }
        public Nullable<short> MachineNumber { get; set; }
        public string Comment { get; set; }
    
        public virtual Component Component { get; set; }
    }
}
