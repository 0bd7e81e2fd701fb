/*
 * A machine with its number held as a string, unlike the numeric MachineNumber in the other
 * contracts.
 */
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class MachineDetails
    {
        [DataMember]
        public string MachineNumber { get; set; }

        [DataMember]
        public string Name { get; set; }
    }
}
