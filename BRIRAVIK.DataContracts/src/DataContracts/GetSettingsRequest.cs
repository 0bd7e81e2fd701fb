/*
 * Asks for settings scoped to an AAR shop code and a machine number.
 */
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class GetSettingsRequest : RequestBase
    {
        [DataMember]
        public string AarShopCode { get; set; }

        /// <summary>
        /// A short here, while AuthenticationRequest sends MachineNumber as an int.
        /// </summary>
        [DataMember]
        public short MachineNumber { get; set; }
    }
}
