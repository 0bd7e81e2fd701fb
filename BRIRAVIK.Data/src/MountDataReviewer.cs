/*
 * Pairs a mount record's id with the name of one reviewer of it.
 */
namespace BRIRAVIK.Data
{
    using System;
    
    public partial class MountDataReviewer
    {
        public System.Guid MountId { get; set; }
        public string Reviewer { get; set; }
    
        public virtual MountData MountData { get; set; }
    }
}
