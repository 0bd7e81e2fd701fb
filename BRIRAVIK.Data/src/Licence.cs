/*
 * A licence record with a GUID id and metadata text, for a shop and optionally for a specific
 * machine.
 */
using System;

namespace BRIRAVIK.Data
{
    public class Licence
    {
        public System.Guid Id { get; set; }
        public string AARShopCode { get; set; }
        public Nullable<short> MachineNumber { get; set; }
        public string Metadata { get; set; }

        public virtual Machine Machine { get; set; }
       
    }
}
