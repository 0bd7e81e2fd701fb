/*
 * One inspection of a machine by a user at a point in time, with an optional shift, an integer
 * status, the recorded element values and its reviewers. InspectionDefinitionId is nullable, so an
 * inspection can exist without a definition; Definition is the matching navigation.
 */
using System;
using System.Collections.Generic;

namespace BRIRAVIK.Data
{
    public class MachineInspection
    {
        public MachineInspection()
        {
            Elements = new HashSet<MachineInspectionElement>();
            ReviewedBy = new HashSet<MachineInspectionReviewer>();
        }

        public System.Guid Id { get; set; }
        public string AarShopCode { get; set; }
        public short MachineNumber { get; set; }
        public System.DateTimeOffset Timestamp { get; set; }
        public Nullable<System.Guid> InspectionDefinitionId { get; set; }
        public string UserName { get; set; }
        public Nullable<short> Shift { get; set; }
        public int Status { get; set; }

        public virtual MachineInspectionDefinition Definition { get; set; }
        public virtual Machine Machine { get; set; }
        public virtual Shop Shop { get; set; }
        public virtual ICollection<MachineInspectionElement> Elements { get; set; }
        public virtual ICollection<MachineInspectionReviewer> ReviewedBy { get; set; }

    }
}
