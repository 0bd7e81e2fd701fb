/*
 * Response to adding a shipment; every member comes from ShipmentResponseBase.
 */
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class AddShipmentResponse : ShipmentResponseBase
    {
    }
}
