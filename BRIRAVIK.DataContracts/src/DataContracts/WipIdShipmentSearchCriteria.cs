/*
 * Search criterion that narrows a shipment search to a single WipId string.
 */
using System;
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [Serializable]
    [DataContract]
    [KnownType(typeof(ShipmentSearchCriteria))]
    public class WipIdShipmentSearchCriteria : ShipmentSearchCriteria
    {
        [DataMember]
        public string WipId { get; set; }
    }
}
