/*
 * Returns the available shipment types as a list of strings.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class RetrieveShipmentTypesResponse : ResponseBase
    {
        [DataMember]
        public List<string> ShipmentTypes { get; set; }
    }
}
