using System;
using System.Collections.Generic;
using BRIRAVIK.Data;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// Shipments, shipment types and their business rules, and shipment searches.
    /// </summary>
    public interface IShipmentService : ISearchService
    {
        void SaveBusinessRules(string shipmentType, ShipmentBusinessRule ruleViewModel);
        IEnumerable<ShipmentBusinessRule> GetShipmentBusinessRules(string shipmentName);
        ShipmentBusinessRule GetShipmentBusinessRule(Guid ruleId);
        ShipmentDetailsComponent GetShipmentItem(Guid shipmentId, Guid componentId);
        ShipmentConfiguration GetShipmentConfiguration(string shipmentTypeName);
        ShipmentConfiguration GetShipmentConfiguration(Guid shipmentId);
        List<ShipmentConfiguration> GetShipmentConfigurations(BRIRAVIK.Services.ViewModels.ShipmentDirection direction);
        IEnumerable<Guid> GetComponentsNotOutbounded(IEnumerable<Guid> keys);
        bool SaveShipmentType(ShipmentTypeViewModel shipmentType, ShipmentConfiguration shipmentConfig);
        IEnumerable<ShipmentConfiguration> GetAllConfigurations();
        /// <summary>
        /// ShipmentTypeCanDelete lets a caller check first; ShipmentTypeDelete also returns a bool.
        /// </summary>
        bool ShipmentTypeCanDelete(string shipmentType);
        bool ShipmentTypeDelete(string shipmentType);
        void RemoveBusinessRules(ShipmentBusinessRule ruleViewModel);
        bool HasBusinessRulesAccountsTable();
        void SaveRuleAccounts(ShipmentBusinessRule ruleViewModel);
        /// <summary>
        /// The user name is optional here and in AddComponentToShipment.
        /// </summary>
        bool SaveShipment(ShipmentViewModel shipment, string userName = null);
        bool DeleteShipment(Guid shipmentId);
        ShipmentViewModel GetShipment(Guid shipmentId);
        string GetNextWipId(string loadNumber);
        ShipmentViewModel GetShipment(string aarShopCode, string loadNumber, BRIRAVIK.Services.ViewModels.ShipmentDirection direction);
        /// <summary>
        /// Direction and status are nullable and searchTerm is null by default, so only aarShopCode
        /// must be given.
        /// </summary>
        IEnumerable<ShipmentViewModel> GetShipments(string aarShopCode, BRIRAVIK.Services.ViewModels.ShipmentDirection? direction, string searchTerm = null, BRIRAVIK.Services.ViewModels.ShipmentStatus? status = null);
        IEnumerable<ShipmentTypeViewModel> GetShipmentTypes();
        /// <summary>
        /// The direction and item type here are the ViewModels enums, written fully qualified.
        /// </summary>
        IEnumerable<ShipmentTypeViewModel> GetShipmentTypes(BRIRAVIK.Services.ViewModels.ShipmentDirection direction, BRIRAVIK.Services.ViewModels.ShipmentItemType itemType);
        ShipmentTypeViewModel GetShipmentType(string name);
        bool AddComponentToShipment(Guid shipmentId, ComponentViewModel componentVm, string username = null);
        bool RemoveComponentFromShipment(Guid shipmentId, Guid componentId);
        IEnumerable<BRIRAVIK.Services.ViewModels.ShippingCarrier> GetShippingCarriers(string aarShopCode);
        void DeleteShippingCarrier(Guid id);
        void SaveShippingCarrier(BRIRAVIK.Services.ViewModels.ShippingCarrier carrier);
        /// <summary>
        /// The load number is per shop and direction; GetShipment looks a shipment up by the same
        /// three values.
        /// </summary>
        string GetNextLoadNumber(string aarShopCode, BRIRAVIK.Services.ViewModels.ShipmentDirection direction);
        IEnumerable<Guid> GetShipmentItemIds(Guid shipmentId);
        /// <summary>
        /// type is a short.
        /// </summary>
        bool CheckShipmentItemDuplicate(Guid itemId, short type);
        IEnumerable<ShipmentDetailsComponent> GetShipmentItems(Guid shipmentId);
    }
}
