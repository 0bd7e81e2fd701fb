// Stands in for the outside shipping server that ShippingClient calls. It keeps shipments and their
// components in memory: AddShipment opens an incomplete shipment, AddComponentToShipment adds the
// component that the search criteria name (by CID, WIP id or type and elements) once, and
// RetrieveShipment reads it back. The operations that nothing calls are not replaced.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using BRIRAVIK.DataContracts;
using BRIRAVIK.Shipping.ServiceContracts;

namespace BRIRAVIK.ServiceReplacements
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ShippingServiceReplacement : IShippingService
    {
        private readonly Dictionary<Guid, RetrieveShipmentResponse> _shipments = new Dictionary<Guid, RetrieveShipmentResponse>();

        private static T Failed<T>(string message) where T : ResponseBase, new()
        {
            return new T { TransactionFailed = true, ResponseMessage = message };
        }

        public AddShipmentResponse AddShipment(AddShipmentRequest request)
        {
            var details = request.ShipmentDetails;
            if (string.IsNullOrEmpty(details?.ShipmentTypeName))
                return Failed<AddShipmentResponse>("A shipment type is required.");
            lock (_shipments)
            {
                details.ShipmentId = Guid.NewGuid();
                details.Status = ShipmentStatusEnum.Incomplete;
                details.ItemCount = 0;
                _shipments[details.ShipmentId.Value] = new RetrieveShipmentResponse { Shipment = details, Components = new List<ComponentDetails>() };
                return new AddShipmentResponse { ShipmentDetails = details };
            }
        }

        public AddComponentToShipmentResponse AddComponentToShipment(AddComponentToShipmentRequest request)
        {
            lock (_shipments)
            {
                if (!_shipments.TryGetValue(request.ShipmentID, out var shipment))
                    return Failed<AddComponentToShipmentResponse>("Shipment not found.");
                if (shipment.Shipment.Status != ShipmentStatusEnum.Incomplete)
                    return Failed<AddComponentToShipmentResponse>("Only incomplete shipments take components.");
                var component = ComponentOf(request.SearchCriteria);
                if (component == null)
                    return Failed<AddComponentToShipmentResponse>("Search by these criteria is not supported.");
                if (shipment.Components.Any(c => Key(c) == Key(component)))
                    return Failed<AddComponentToShipmentResponse>("The component is already on this shipment.");
                shipment.Components.Add(component);
                shipment.Shipment.ItemCount = shipment.Components.Count;
                return new AddComponentToShipmentResponse { Component = component, ShipmentID = request.ShipmentID };
            }
        }

        public RetrieveShipmentResponse RetrieveShipment(RetrieveShipmentRequest request)
        {
            lock (_shipments)
            {
                return _shipments.TryGetValue(request.ShipmentID, out var shipment)
                    ? shipment
                    : Failed<RetrieveShipmentResponse>("Shipment not found.");
            }
        }

        private static ComponentDetails ComponentOf(ShipmentSearchCriteria criteria)
        {
            var component = new ComponentDetails { Id = Guid.NewGuid(), WipIds = new List<string>(), Elements = new List<Element>() };
            switch (criteria)
            {
                case CidShipmentSearchCriteria cid:
                    component.Cid = cid.Cid;
                    return component;
                case WipIdShipmentSearchCriteria wip:
                    component.WipIds.Add(wip.WipId);
                    return component;
                case ComponentElementShipmentSearchCriteria elements:
                    component.ComponentType = elements.ComponentType;
                    component.Elements.AddRange(elements.RequiredElements ?? new Element[0]);
                    return component;
                default:
                    return null;
            }
        }

        private static string Key(ComponentDetails component)
        {
            return component.Cid + "|" + component.ComponentType + "|" + string.Join(",", component.WipIds ?? new List<string>())
                + "|" + string.Join(",", (component.Elements ?? new List<Element>()).Select(e => e.ElementId + "=" + e.Value));
        }

        private static Exception NotReplaced()
        {
            return new NotSupportedException("This operation is not called by the program and not replaced.");
        }

        public AuthenticationResponse Authenticate(AuthenticationRequest request) { throw NotReplaced(); }
        public RemoveShipmentResponse RemoveShipment(RemoveShipmentRequest request) { throw NotReplaced(); }
        public ModifyShipmentResponse ModifyShipment(ModifyShipmentRequest request) { throw NotReplaced(); }
        public RetrieveCustomersResponse RetrieveCustomers(RetrieveCustomersRequest request) { throw NotReplaced(); }
        public RetrieveShippingCarriersResponse RetrieveShippingCarriers(RetrieveShippingCarriersRequest request) { throw NotReplaced(); }
        public RetrieveShipmentsResponse RetrieveShipments(RetrieveShipmentsRequest request) { throw NotReplaced(); }
        public RetrieveShipmentConfigurationsResponse RetrieveShipmentConfigurations(RetrieveShipmentConfigurationsRequest request) { throw NotReplaced(); }
        public RetrieveShopsResponse RetrieveShops() { throw NotReplaced(); }
        public RetrieveRequiredElementListResponse RetrieveRequiredElementList(RetrieveRequiredElementListRequest request) { throw NotReplaced(); }
        public RetrieveShipmentTypesResponse RetrieveShipmentTypes(RetrieveShipmentTypesRequest request) { throw NotReplaced(); }
        public RemoveComponentFromShipmentResponse RemoveComponentFromShipment(RemoveComponentFromShipmentRequest request) { throw NotReplaced(); }
        public SaveShipmentItemsResponse SaveShipmentItems(SaveShipmentItemsRequest request) { throw NotReplaced(); }
        public NextLoadNumberResponse GetNextLoadNumber(NextLoadNumberRequest request) { throw NotReplaced(); }
        public GetSettingsResponse GetSettings(GetSettingsRequest request) { throw NotReplaced(); }
        public SaveSettingResponse SaveSetting(SaveSettingRequest request) { throw NotReplaced(); }
        public GetBarcodeDefinitionsResponse GetBarcodeDefinitions(GetBarcodeDefinitionsRequest request) { throw NotReplaced(); }
    }
}
