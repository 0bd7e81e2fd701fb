/*
 * Base for component responses: the resulting ComponentDetails and a ShipmentID, plus the
 * ResponseBase flags.
 */
using System;
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class ComponentResponse : ResponseBase
    {
        [DataMember]
        public ComponentDetails Component { get; set; }

        [DataMember]
        public Guid ShipmentID { get; set; }
    }
}
