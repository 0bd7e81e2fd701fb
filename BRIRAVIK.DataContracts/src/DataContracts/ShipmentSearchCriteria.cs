/*
 * Empty base for shipment search criteria; the subclasses add the fields to match on.
 */
using System;
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [Serializable]
    [DataContract]
    public class ShipmentSearchCriteria
    {
    }
}
