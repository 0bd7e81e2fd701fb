/*
 * Saves one named setting value under an AAR shop code and machine number, the same scope that
 * GetSettingsRequest reads.
 */
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class SaveSettingRequest : RequestBase
    {
        [DataMember]
        public string AarShopCode { get; set; }

        [DataMember]
        public short MachineNumber { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Value { get; set; }
    }
}
