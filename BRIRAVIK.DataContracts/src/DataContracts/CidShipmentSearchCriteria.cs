/*
 * Search criterion that narrows a shipment search to a single Cid string.
 */
using System;
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [Serializable]
    [DataContract]
    [KnownType(typeof(ShipmentSearchCriteria))]
    public class CidShipmentSearchCriteria : ShipmentSearchCriteria
    {
        [DataMember]
        public string Cid { get; set; }
    }
}
