/*
 * Asks for the next load number for the given shipment direction.
 */
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class NextLoadNumberRequest : RequestBase
    {
        [DataMember]
        public ShipmentDirectionEnum ShipmentDirection { get; set; }
    }
}
