/*
 * Request to add a shipment; every member comes from ShipmentRequestBase.
 */
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class AddShipmentRequest : ShipmentRequestBase
    {
    }
}
