/*
 * Serialized shape of one bearing job code: the code, a short qualifier, double dimensions, a
 * short condition code, and certificate and backing ring type strings.
 */
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class BearingJobCodeDefinition
    {
        [DataMember]
        public string JobCode { get; set; }
        /// <summary>
        /// A short here, while JobCodeDetails carries QualifierCode as a string.
        /// </summary>
        [DataMember]
        public short Qualifier { get; set; }
        [DataMember]
        public double Diameter { get; set; }
        [DataMember]
        public double Length { get; set; }
        [DataMember]
        public short ConditionCode { get; set; }
        [DataMember]
        public string Certificate { get; set; }
        [DataMember]
        public string BackingRingType { get; set; }
    }
}
