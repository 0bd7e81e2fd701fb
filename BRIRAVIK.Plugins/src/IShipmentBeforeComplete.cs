/*
 * Declares BeforeComplete, which takes a ShipmentViewModel and returns a bool to its caller.
 */
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Plugins
{
  public interface IShipmentBeforeComplete
    {
      bool BeforeComplete(ShipmentViewModel shipment);
    }
}
