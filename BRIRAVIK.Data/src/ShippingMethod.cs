/*
 * Shipping means stored as a short: truck zero, rail one.
 */
namespace BRIRAVIK.Data
{
    public enum ShippingMethod : short
    {
        Truck = 0,
        Rail = 1
    }
}
