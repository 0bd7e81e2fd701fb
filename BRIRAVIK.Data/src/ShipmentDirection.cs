/*
 * Direction of a shipment stored as a short: inbound zero, outbound one.
 */
namespace BRIRAVIK.Data
{
    public enum ShipmentDirection : short
    {
        Inbound = 0,
        Outbound = 1
    }
}
