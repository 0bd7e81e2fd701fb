/*
 * Declares the WCF contract for a shipping service. Each method is a remote operation that takes
 * one request message and returns a matching response message, except the shop lookup, which takes
 * no arguments. A class implementing the interface must supply every operation, and renaming,
 * removing or reshaping one changes what remote callers see.
 */
using System.ServiceModel;
using BRIRAVIK.DataContracts;

namespace BRIRAVIK.Shipping.ServiceContracts
{
    /// <summary>
    /// Without this attribute WCF would not treat the interface as a contract, so none of these
    /// operations could be hosted.
    /// </summary>
    [ServiceContract]
    public interface IShippingService
    {
        /// <summary>
        /// WCF exposes only interface methods that carry OperationContract; a member added without
        /// it is invisible to remote callers.
        /// </summary>
        [OperationContract]
        AuthenticationResponse Authenticate(AuthenticationRequest request);

        [OperationContract]
        AddShipmentResponse AddShipment(AddShipmentRequest request);

        [OperationContract]
        RemoveShipmentResponse RemoveShipment(RemoveShipmentRequest request);

        [OperationContract]
        ModifyShipmentResponse ModifyShipment(ModifyShipmentRequest request);

        [OperationContract]
        RetrieveCustomersResponse RetrieveCustomers(RetrieveCustomersRequest request);

        [OperationContract]
        RetrieveShippingCarriersResponse RetrieveShippingCarriers(RetrieveShippingCarriersRequest request);

        [OperationContract]
        RetrieveShipmentResponse RetrieveShipment(RetrieveShipmentRequest request);

        [OperationContract]
        RetrieveShipmentsResponse RetrieveShipments(RetrieveShipmentsRequest request);

        [OperationContract]
        RetrieveShipmentConfigurationsResponse RetrieveShipmentConfigurations(RetrieveShipmentConfigurationsRequest request);
        
        /// <summary>
        /// Unlike its neighbours this operation takes no request message, so adding a parameter
        /// later changes its signature for existing callers.
        /// </summary>
        [OperationContract]
        RetrieveShopsResponse RetrieveShops();

        [OperationContract]
        RetrieveRequiredElementListResponse RetrieveRequiredElementList(RetrieveRequiredElementListRequest request);

        [OperationContract]
        RetrieveShipmentTypesResponse RetrieveShipmentTypes(RetrieveShipmentTypesRequest request);

        [OperationContract]
        AddComponentToShipmentResponse AddComponentToShipment(AddComponentToShipmentRequest request);

        [OperationContract]
        RemoveComponentFromShipmentResponse RemoveComponentFromShipment(RemoveComponentFromShipmentRequest request);

        [OperationContract]
        SaveShipmentItemsResponse SaveShipmentItems(SaveShipmentItemsRequest request);

        [OperationContract]
        NextLoadNumberResponse GetNextLoadNumber(NextLoadNumberRequest request);
        
        [OperationContract]
        GetSettingsResponse GetSettings(GetSettingsRequest request);

        [OperationContract]
        SaveSettingResponse SaveSetting(SaveSettingRequest request);

        [OperationContract]
        GetBarcodeDefinitionsResponse GetBarcodeDefinitions(GetBarcodeDefinitionsRequest request);
    }
}
