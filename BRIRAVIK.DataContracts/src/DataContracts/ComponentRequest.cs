/*
 * Base for component requests, carrying a full ComponentDetails, a nullable ComponentId, or both.
 */
using System;
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class ComponentRequest : RequestBase
    {
        [DataMember]
        public ComponentDetails Component { get; set; }

        [DataMember]
        public Guid? ComponentId { get; set; }
    }
}
