/*
 * Job, condition and qualifier codes, all strings, attached to a field component through
 * FieldComponentBase.JobCode.
 */
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class JobCodeDetails
    {
        [DataMember]
        public string JobCode { get; set; }

        [DataMember]
        public string ConditionCode { get; set; }

        [DataMember]
        public string QualifierCode { get; set; }
    }
}
