/*
 * One reviewer of a machine inspection; the review date is null when none is recorded.
 */
using System;

namespace BRIRAVIK.Data
{
    public class MachineInspectionReviewer
    {
        public System.Guid InspectionId { get; set; }
        public string Reviewer { get; set; }
        public Nullable<System.DateTimeOffset> DateReviewed { get; set; }

        public virtual MachineInspection MachineInspection { get; set; }
       
    }
}
