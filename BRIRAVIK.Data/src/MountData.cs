/*
 * Records one mounting of a component onto an assembly at a position, done on a shop's machine,
 * with time stamp, operator, shift, lubrication, force and temperature readings, timing values and
 * press distance. It links to the assembly, component, machine and shop, to an optional chart, to
 * any demount records and to the reviewers listed for it.
 */
namespace BRIRAVIK.Data
{
    using System;
    using System.Collections.Generic;
    
    public partial class MountData
    {
        /// <summary>
        /// Starts the demount and reviewer collections empty so a new record can be filled without
        /// null checks.
        /// </summary>
        public MountData()
        {
            this.DemountDatas = new HashSet<DemountData>();
            this.ReviewedBy = new HashSet<MountDataReviewer>();
        }
        
        public System.Guid Id { get; set; }
        public System.Guid AssemblyID { get; set; }
        public System.Guid ComponentID { get; set; }
        public short Position { get; set; }
        public bool IsCurrent { get; set; }
        /// <summary>
        /// DateTimeOffset keeps the UTC offset with the instant, so mounts stamped in different
        /// zones still compare by instant.
        /// </summary>
        public System.DateTimeOffset MountTimeStamp { get; set; }
        public string AARShopCode { get; set; }
        public short MachineNumber { get; set; }
        public Nullable<int> SequenceNumber { get; set; }
        public string Operator { get; set; }
        public Nullable<short> Shift { get; set; }
        public string LubricationType { get; set; }
        /// <summary>
        /// Force, temperature and distance readings are nullable decimals; null means no reading,
        /// which differs from a reading of zero.
        /// </summary>
        public Nullable<decimal> MinimumForce { get; set; }
        public Nullable<decimal> MaximumForce { get; set; }
        public Nullable<decimal> AxleTemperature { get; set; }
        public Nullable<decimal> ItemTemperature { get; set; }
        public Nullable<decimal> SpikeStartForce { get; set; }
        public Nullable<decimal> PeakForce { get; set; }
        public Nullable<short> Misfit { get; set; }
        public Nullable<bool> Remount { get; set; }
        public string Comment { get; set; }
        public Nullable<int> TotalTime { get; set; }
        public Nullable<int> MountTime { get; set; }
        public Nullable<decimal> PressDistance { get; set; }
        public Nullable<decimal> MountingForce { get; set; }
    
        public virtual Assembly Assembly { get; set; }
        public virtual Component Component { get; set; }
        public virtual ICollection<DemountData> DemountDatas { get; set; }
        public virtual Machine Machine { get; set; }
        public virtual Shop Shop { get; set; }
        public virtual ICollection<MountDataReviewer> ReviewedBy { get; set; }
        public virtual MountChartData Chart { get; set; }
    }
}
