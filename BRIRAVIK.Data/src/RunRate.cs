/*
 * Defines a named run rate for a shop's machine with start and end values, a Days value and a unit
 * time, plus its exception periods and recorded unit times.
 */
namespace BRIRAVIK.Data
{
    using System;
    using System.Collections.Generic;
    
    public partial class RunRate
    {
        /// <summary>
        /// Exception and unit-time sets start empty.
        /// </summary>
        public RunRate()
        {
            this.RunRateExceptions = new HashSet<RunRateException>();
            this.UnitTimes = new HashSet<UnitTime>();
        }
    
        public System.Guid Id { get; set; }
        public string AARShopCode { get; set; }
        public short MachineNumber { get; set; }
        public int RunRateStart { get; set; }
        public int RunRateEnd { get; set; }
        public short Days { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// This int property shares its name with the UnitTime type used in UnitTimes; in an
        /// expression the bare name means the property, in a type position the class.
        /// </summary>
        public int UnitTime { get; set; }
    
        public virtual Machine Machine { get; set; }
        public virtual ICollection<RunRateException> RunRateExceptions { get; set; }
        public virtual ICollection<UnitTime> UnitTimes { get; set; }
    }
}
