/*
 * Shipment progress as a short, from incomplete through complete to reviewed.
 */
namespace BRIRAVIK.Data
{
    public enum ShipmentStatus : short
    {
        Incomplete = 0,
        Complete = 1,
        Reviewed = 2
    }
}
