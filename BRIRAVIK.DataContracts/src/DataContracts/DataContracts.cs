/*
 * Data contracts for shipments exchanged over WCF. ShipmentConfiguration and its inbound and
 * outbound subclasses hold the settings for a shipment type, and ShipmentDetails carries one
 * shipment. The remaining classes describe carriers, shops and wheel job codes. The
 * DataContractSerializer writes only members marked DataMember, so a new property needs that
 * attribute to be sent. It does not run constructors or initializers when reading, so a list or
 * array the sender left out arrives as null and should be checked before iterating.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    /// <summary>
    /// Base settings shared by inbound and outbound shipments: plugin names for create, edit,
    /// remove and manipulate actions, which fields are required, display field definitions, and
    /// three lookup lists keyed by component type.
    /// </summary>
    [DataContract]
    public class ShipmentConfiguration
    {
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// The four plugin members are plain strings; nothing in these contracts resolves them or
        /// checks that they name anything.
        /// </summary>
        [DataMember]
        public string OnCreatePlugin { get; set; }

        [DataMember]
        public string OnEditPlugin { get; set; }

        [DataMember]
        public string OnRemovePlugin { get; set; }

        [DataMember]
        public string OnManipulatePlugin { get; set; }

        [DataMember]
        public ShipmentRequirement RequiredFields { get; set; }

        [DataMember]
        public List<ComponentConfigurationFieldDefinition> ComponentFieldDefinitions { get; set; }

        /// <summary>
        /// Each item ties a component type, property name and element id to its own name/value
        /// list; nothing here prevents two items with the same three keys.
        /// </summary>
        [DataMember]
        public List<ShipmentConfigurationElementLookupItem> ElementLookups { get; set; }

        [DataMember]
        public List<ShipmentConfigurationScrapReasonLookupItem> ScrapLookups { get; set; }

        [DataMember]
        public List<ShipmentConfigurationDispositionLookupItem> DispositionLookups { get; set; }
    }

    /// <summary>
    /// Adds, for inbound shipments only, the root of a component configuration tree and a NextWipId
    /// string.
    /// </summary>
    [DataContract]
    [KnownType(typeof(ShipmentConfiguration))]
    public class InboundShipmentConfiguration : ShipmentConfiguration
    {
        [DataMember]
        public ShipmentConfigurationComponentConfiguration ComponentConfiguration { get; set; }

        [DataMember]
        public string NextWipId { get; set; }
    }

    [DataContract]
    [KnownType(typeof(ShipmentConfiguration))]
    public class OutboundShipmentConfiguration : ShipmentConfiguration
    {
        [DataMember]
        public DataContracts.RequiredElements[] SearchRequirements { get; set; }
    }

    /// <summary>
    /// Lookup list scoped by three strings: component type, property name and element id.
    /// </summary>
    [DataContract]
    public class ShipmentConfigurationElementLookupItem
    {
        [DataMember]
        public string ComponentType { get; set; }

        [DataMember]
        public string PropertyName { get; set; }

        [DataMember]
        public string ElementId { get; set; }

        [DataMember]
        public List<ShipmentConfigurationLookupItem> Lookups { get; set; }
    }

    /// <summary>
    /// Same shape as ShipmentConfigurationScrapReasonLookupItem but a separate contract type, so
    /// the disposition and scrap lists cannot be mixed up at compile time.
    /// </summary>
    [DataContract]
    public class ShipmentConfigurationDispositionLookupItem
    {
        [DataMember]
        public string ComponentType { get; set; }

        [DataMember]
        public List<ShipmentConfigurationLookupItem> Lookups { get; set; }
    }

    [DataContract]
    public class ShipmentConfigurationScrapReasonLookupItem
    {
        [DataMember]
        public string ComponentType { get; set; }

        [DataMember]
        public List<ShipmentConfigurationLookupItem> Lookups { get; set; }
    }

    /// <summary>
    /// A Name/Value string pair; the lists that hold it allow duplicate names.
    /// </summary>
    [DataContract]
    public class ShipmentConfigurationLookupItem
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Value { get; set; }
    }

    /// <summary>
    /// One bool per shipment field that a configuration can make mandatory. LoadNumber,
    /// BillOfLading, OrderNumber, TrailerNumber and Comment share names with ShipmentDetails
    /// properties. Every flag defaults to false, so a flag missing from the serialized data reads
    /// as not required.
    /// </summary>
    [DataContract]
    [KnownType(typeof(ShipmentConfiguration))]
    public class ShipmentRequirement
    {
        [DataMember]
        public bool LoadNumber { get; set; }

        [DataMember]
        public bool BillOfLading { get; set; }

        [DataMember]
        public bool OrderNumber { get; set; }

        [DataMember]
        public bool Account { get; set; }

        [DataMember]
        public bool AccountLocation { get; set; }

        /// <summary>
        /// Account ids for which a location is demanded; a plain array, so it may be null or hold
        /// duplicates, and this class does not tie it to the AccountLocation flag.
        /// </summary>
        [DataMember]
        public Guid[] AccountsThatRequireLocation { get; set; }

        [DataMember]
        public bool Carrier { get; set; }

        [DataMember]
        public bool TrailerNumber { get; set; }

        [DataMember]
        public bool Comment { get; set; }
    }

    /// <summary>
    /// One node of a component tree. Elements lists its configurable elements, and Subcomponents
    /// holds child nodes of the same type, so the tree can nest to any depth. Code walking it must
    /// recurse and treat null or empty Subcomponents as a leaf.
    /// </summary>
    [DataContract]
    public class ShipmentConfigurationComponentConfiguration
    {
        [DataMember]
        public string ComponentType { get; set; }

        [DataMember]
        public short ComponentPosition { get; set; }

        [DataMember]
        public ComponentConfigurationElement[] Elements { get; set; }

        [DataMember]
        public ShipmentConfigurationComponentConfiguration[] Subcomponents { get; set; }
    }

    /// <summary>
    /// Required here is a plain data flag carried with the element, unrelated to the
    /// DataAnnotations Required attribute.
    /// </summary>
    [DataContract]
    public class ComponentConfigurationElement
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public bool Required { get; set; }
    }

    /// <summary>
    /// Describes one displayed field by its Header text, an int Width and a Selector string; none
    /// of the three is validated here.
    /// </summary>
    [DataContract]
    public class ComponentConfigurationFieldDefinition
    {
        [DataMember]
        public string Header { get; set; }

        [DataMember]
        public int Width { get; set; }

        [DataMember]
        public string Selector { get; set; }
    }
}

namespace BRIRAVIK.DataContracts
{
    /// <summary>
    /// The data of a single shipment. Nullable ids and dates stay null until set. Enum members fall
    /// back to their first value when not sent: Inbound, Assembly, Incomplete and Truck.
    /// </summary>
    [DataContract]
    public class ShipmentDetails
    {
        [DataMember]
        public Guid? ShipmentId { get; set; }
        [DataMember]
        public string AarShopCode { get; set; }
        [DataMember]
        public ShipmentDirectionEnum Direction { get; set; }
        [DataMember]
        public ShipmentItemTypeEnum ItemType { get; set; }
        /// <summary>
        /// Required is a DataAnnotations rule, checked only when validation is run; the serializer
        /// ignores it, so a message without ShipmentTypeName still deserializes.
        /// </summary>
        [DataMember]
        [Required]
        public string ShipmentTypeName { get; set; }
        [DataMember]
        public string LoadNumber { get; set; }
        [DataMember]
        public ShipmentStatusEnum Status { get; set; }
        [DataMember]
        public string BillOfLading { get; set; }
        [DataMember]
        public string OrderNumber { get; set; }
        [DataMember]
        public Guid? CustomerId { get; set; }
        [DataMember]
        public string CustomerName { get; set; }
        [DataMember]
        public Guid? CustomerLocationId { get; set; }
        [DataMember]
        public string CustomerLocationName { get; set; }
        [DataMember]
        public DateTimeOffset? DateCompleted { get; set; }
        [DataMember]
        public string CompletedBy { get; set; }
        [DataMember]
        public DateTimeOffset? DateReviewed { get; set; }
        [DataMember]
        public string ReviewedBy { get; set; }
        [DataMember]
        public ShippingMethodEnum ShippingMethod { get; set; }
        [DataMember]
        public Guid? ShippingCarrierId { get; set; }
        [DataMember]
        public string TrailerNumber { get; set; }
        [DataMember]
        public string Comment { get; set; }
        /// <summary>
        /// Weight is nullable, so "not given" differs from zero, whereas ItemCount reads as 0 when
        /// absent.
        /// </summary>
        [DataMember]
        public int? Weight { get; set; }
        [DataMember]
        public int ItemCount { get; set; }
    }

    /// <summary>
    /// Wraps one ShipmentDetails in the RequestBase envelope; ShipmentResponseBase below does the
    /// same for responses.
    /// </summary>
    [DataContract]
    public class ShipmentRequestBase : RequestBase
    {
        [DataMember]
        public ShipmentDetails ShipmentDetails { get; set; }
    }

    [DataContract]
    public class ShipmentResponseBase : ResponseBase
    {
        [DataMember]
        public ShipmentDetails ShipmentDetails { get; set; }
    }

    /// <summary>
    /// Configuration is held as a string, not as a ShipmentConfiguration object, and this contract
    /// does not parse it.
    /// </summary>
    [DataContract]
    public class ShipmentType
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public ShipmentItemTypeEnum ItemType { get; set; }
        [DataMember]
        public string Configuration { get; set; }
    }

    [DataContract]
    public class ShippingCarrierDetails
    {
        [DataMember]
        public Guid Id { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public ShippingMethodEnum Method { get; set; }
    }

    [DataContract]
    public class ShopDetails
    {
        [DataMember]
        public string ShopCode { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public List<MachineDetails> Machines { get; set; }
    }

    /// <summary>
    /// Pairs a JobCode and a short Qualifier with wheel attributes: diameter as a short, and rim
    /// type, class, plate type and design as strings. This contract enforces no key or uniqueness.
    /// </summary>
    [DataContract]
    public class WheelJobCodeDefinition
    {
        [DataMember]
        public string JobCode { get; set; }
        [DataMember]
        public short Qualifier { get; set; }
        [DataMember]
        public short WheelDiameter { get; set; }
        [DataMember]
        public string RimType { get; set; }
        [DataMember]
        public string Class { get; set; }
        [DataMember]
        public string PlateType { get; set; }
        [DataMember]
        public string Design { get; set; }
    }

    /// <summary>
    /// Holds a JobCode with condition codes as shorts, bearing diameter and length as doubles, and
    /// wheel and backing-ring details as strings.
    /// </summary>
    [DataContract]
    public class WheelSetJobCodeDefinition
    {
        [DataMember]
        public string JobCode { get; set; }
        [DataMember]
        public short ConditionCode { get; set; }
        [DataMember]
        public double BearingDiameter { get; set; }
        [DataMember]
        public double BearingLength { get; set; }
        [DataMember]
        public short BearingConditionCode { get; set; }
        [DataMember]
        public short AxleConditionCode { get; set; }
        [DataMember]
        public short WheelDiameter { get; set; }
        [DataMember]
        public string WheelRimType { get; set; }
        [DataMember]
        public string WheelCondition { get; set; }
        [DataMember]
        public string WheelClass { get; set; }
        [DataMember]
        public string BearingBackingRing { get; set; }
    }
}
