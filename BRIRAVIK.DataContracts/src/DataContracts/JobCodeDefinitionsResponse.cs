/*
 * Returns every kind of job code definition in one response. Axles, bearings, wheels and wheel
 * sets each have their own list, and each list uses its own definition type with its own fields.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class JobCodeDefinitionsResponse : ResponseBase
    {
        [DataMember]
        public List<AxleJobCodeDefinition> AxleJobCodeDefinitions { get; set; }
        [DataMember]
        public List<BearingJobCodeDefinition> BearingJobCodeDefinitions { get; set; }
        [DataMember]
        public List<WheelJobCodeDefinition> WheelJobCodeDefinitions { get; set; }
        [DataMember]
        public List<WheelSetJobCodeDefinition> WheelSetJobCodeDefinitions { get; set; }
    }
}
