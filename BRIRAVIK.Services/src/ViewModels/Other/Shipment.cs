using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml.Serialization;
using BRIRAVIK.Data;
using BRIRAVIK.Tools.ConditionEvaluator;

namespace BRIRAVIK.Services.ViewModels
{
    /// <summary>
    /// A load coming in to or going out of the shop, with its paperwork and status stamps.
    /// </summary>
    public class ShipmentViewModel : ViewModelBase
    {
        private string _loadNumber;
        private ShipmentStatus? _status;
        private string _billOfLading;
        private string _orderNumber;
        private Guid? _accountId;
        private Guid? _accountLocationId;
        private Guid? _carrierId;
        private ShippingMethod _shippingMethod;
        private string _trailerNumber;
        private string _comment;

        /// <summary>
        /// Null until the shipment is saved.
        /// </summary>
        public Guid? Id { get; set; }

        public string AarShopCode { get; set; }
        public string LoadNumber { get => _loadNumber; set => SetProperty(ref _loadNumber, value); }

        public ShipmentDirection Direction { get; set; }

        public ShipmentItemType ItemType { get; set; }

        /// <summary>
        /// The name of the shipment type, whose configuration rules the shipment.
        /// </summary>
        public string ShipmentType { get; set; }

        public ShipmentStatus? Status { get => _status; set => SetProperty(ref _status, value); }
        public string BillOfLading { get => _billOfLading; set => SetProperty(ref _billOfLading, value); }
        public string OrderNumber { get => _orderNumber; set => SetProperty(ref _orderNumber, value); }

        public Guid? AccountId { get => _accountId; set => SetProperty(ref _accountId, value); }
        public string AccountName { get; set; }

        public Guid? AccountLocationId { get => _accountLocationId; set => SetProperty(ref _accountLocationId, value); }

        public string AccountLocationName { get; set; }

        public Guid? CarrierId { get => _carrierId; set => SetProperty(ref _carrierId, value); }

        public string CarrierName { get; set; }

        public ShippingMethod ShippingMethod { get => _shippingMethod; set => SetProperty(ref _shippingMethod, value); }
        public string TrailerNumber { get => _trailerNumber; set => SetProperty(ref _trailerNumber, value); }
        public string Comment { get => _comment; set => SetProperty(ref _comment, value); }

        public DateTimeOffset? CreationDate { get; set; }

        public string CompletedBy { get; set; }

        public DateTimeOffset? DateCompleted { get; set; }

        public string ReviewedBy { get; set; }

        public DateTimeOffset? DateReviewed { get; set; }

        /// <summary>
        /// The number of items (shipment details) on the shipment.
        /// </summary>
        public int ItemCount { get; set; }
    }

    /// <summary>
    /// One item of a shipment as the shipment plug-ins and screens see it, with its subcomponents
    /// when it is an assembly.
    /// </summary>
    public class ShipmentDetailsComponent
    {
        public Guid Id { get; set; }
        public string Cid { get; set; }

        public List<string> WipIds { get; set; }
        public string ComponentType { get; set; }

        /// <summary>
        /// The position in its assembly; null for a shipment item itself.
        /// </summary>
        public short? ComponentPosition { get; set; }

        public short Disposition { get; set; }

        /// <summary>
        /// The latest scrap reason code, or null when the component was never scrapped.
        /// </summary>
        public short? ScrapReason { get; set; }

        public List<string> Notes { get; set; }
        public List<ShipmentDetailsComponentElement> Elements { get; set; }

        /// <summary>
        /// Null for a component that is not an assembly.
        /// </summary>
        public List<ShipmentDetailsComponent> Subcomponents { get; set; }
    }

    public class ShipmentDetailsComponentElement
    {
        public string ElementId { get; set; }

        public string DisplayName { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// A kind of shipment that the shop sets up (direction and what it carries); its configuration
    /// is stored beside it.
    /// </summary>
    public class ShipmentTypeViewModel
    {
        public string Name { get; set; }

        public ShipmentDirection Direction { get; set; }

        public ShipmentItemType ItemType { get; set; }
    }

    /// <summary>
    /// The settings of a shipment type, stored as XML with the type: the plug-ins that take over
    /// each step (by their export name), the report and the item grid's columns.
    /// </summary>
    public abstract class ShipmentConfiguration
    {
        /// <summary>
        /// Not part of the XML: filled from the shipment type's row.
        /// </summary>
        [XmlIgnore]
        public string ShipmentTypeName { get; set; }

        public string IShipmentOnCreate { get; set; }

        public string IShipmentOnEdit { get; set; }

        public string IShipmentOnRemoved { get; set; }

        public string IShipmentOnManipulate { get; set; }

        public string IShipmentBeforeComplete { get; set; }

        public string IShipmentAfterComplete { get; set; }

        public string IShipmentBeforeReview { get; set; }

        public string IShipmentAfterReview { get; set; }

        /// <summary>
        /// The shipment report ("category/name"); blank when the type has none.
        /// </summary>
        public string ReportName { get; set; }

        public bool PrintOnReview { get; set; }

        public ObservableCollection<ComponentConfigurationFieldDefinition> ComponentFieldDefinitions { get; set; } = new ObservableCollection<ComponentConfigurationFieldDefinition>();

        public string ToXml() => StoredXml.Write(this);

        /// <summary>
        /// A type saved without configuration gets the defaults.
        /// </summary>
        protected static T FromXml<T>(string xml) where T : ShipmentConfiguration, new() => StoredXml.Read<T>(xml);
    }

    /// <summary>
    /// A view model kept as XML in a column beside its row; nothing stored gives the defaults.
    /// </summary>
    internal static class StoredXml
    {
        public static string Write(object value)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(value.GetType()).Serialize(writer, value);
                return writer.ToString();
            }
        }

        public static T Read<T>(string xml) where T : new()
        {
            if (string.IsNullOrWhiteSpace(xml)) return new T();
            using (var reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }

    public class InboundShipmentConfiguration : ShipmentConfiguration
    {
        public static InboundShipmentConfiguration FromXml(string xml) => FromXml<InboundShipmentConfiguration>(xml);
    }

    public class OutboundShipmentConfiguration : ShipmentConfiguration
    {
        /// <summary>
        /// Registers the shipped items with the registration service when the shipment is reviewed.
        /// </summary>
        public bool RegisterOnReview { get; set; }

        public bool ExportOnReview { get; set; }

        public static OutboundShipmentConfiguration FromXml(string xml) => FromXml<OutboundShipmentConfiguration>(xml);
    }

    /// <summary>
    /// A column of a shipment's item grid: Selector picks the value shown under Header.
    /// </summary>
    public class ComponentConfigurationFieldDefinition
    {
        public string Header { get; set; }

        public int Width { get; set; }

        public string Selector { get; set; }
    }

    /// <summary>
    /// A rule of a shipment type: an item for which ErrorCondition holds is refused with
    /// ErrorMessage; with RequireAccounts set, only on shipments of those accounts.
    /// </summary>
    public class ShipmentBusinessRule
    {
        public Guid? Id { get; set; }

        public string ShipmentTypeName { get; set; }

        public Condition ErrorCondition { get; set; }

        public string ErrorMessage { get; set; }

        public List<Guid> RequireAccounts { get; set; } = new List<Guid>();
    }
    public class ShippingCarrier
    {
        /// <summary>
        /// Null until the carrier is saved.
        /// </summary>
        public Guid? Id { get; set; }

        public string AarShopCode { get; set; }
        public string Name { get; set; }

        public ShippingMethod Method { get; set; }
    }

    /// <summary>
    /// Stored as BRIRAVIK.Data.ShippingMethod (by value); a new carrier starts as Shipment, the
    /// first method.
    /// </summary>
    public enum ShippingMethod : short
    {
        Truck = 0,
        Rail = 1,
        Shipment = Truck
    }

    public enum ShipmentDirection : short
    {
        Inbound = 0,
        Outbound = 1
    }

    /// <summary>
    /// Stored as BRIRAVIK.Data.ShipmentStatus. A new shipment (Created) takes items; Completed
    /// stamps who completed it, Reviewed who reviewed it.
    /// </summary>
    public enum ShipmentStatus : short
    {
        Created = 0,
        Planned = Created,
        New = Created,
        Completed = 1,
        Reviewed = 2
    }

    public enum ShipmentItemType : short
    {
        Assembly = 0,
        Component = 1,
        Assemblies = Assembly,
        Components = Component
    }
}
