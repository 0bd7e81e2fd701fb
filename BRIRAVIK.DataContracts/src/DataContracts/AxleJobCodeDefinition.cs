/*
 * Serialized shape of one axle job code: the code, double diameter and length, a type string, a
 * short condition code and a body design string.
 */
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class AxleJobCodeDefinition
    {
        [DataMember]
        public string JobCode { get; set; }
        [DataMember]
        public double Diameter { get; set; }
        [DataMember]
        public double Length { get; set; }
        [DataMember]
        public string Type { get; set; }
        /// <summary>
        /// A short here, while JobCodeDetails sends ConditionCode as a string, so moving between
        /// them needs parsing.
        /// </summary>
        [DataMember]
        public short ConditionCode { get; set; }
        [DataMember]
        public string BodyDesign { get; set; }
    }
}
