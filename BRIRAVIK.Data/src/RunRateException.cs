/*
 * Marks a period within a run rate by integer start and duration plus a Days value, with a
 * description.
 */
namespace BRIRAVIK.Data
{
    using System;
    
    public partial class RunRateException
    {
        public System.Guid RunRateId { get; set; }
        public int ExceptionStart { get; set; }
        public int ExceptionDuration { get; set; }
        public short Days { get; set; }
        public string Description { get; set; }
    
        public virtual RunRate RunRate { get; set; }
    }
}
