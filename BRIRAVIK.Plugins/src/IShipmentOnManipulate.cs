/*
 * Declares OnManipulate, which takes a shipment, a ShipmentConfiguration and a
 * ShipmentDetailsComponent array, and returns a bool.
 */
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Plugins
{
  public interface IShipmentOnManipulate
    {
      bool OnManipulate(ShipmentViewModel shipment, ShipmentConfiguration configuration, ShipmentDetailsComponent[] components);
    }
}
