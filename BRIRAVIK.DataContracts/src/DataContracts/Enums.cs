/*
 * Enums used by the shipment contracts. Those marked DataContract are sent under the given name,
 * without the Enum suffix. Each value marked EnumMember is sent by its member name, so reordering
 * the values does not change the wire form. ShipmentItemTypeEnum has none of these attributes and
 * keeps its own type name.
 */
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract(Name = "SearchType")]
    public enum SearchTypeEnum
    {
        [EnumMember]
        Cid,
        [EnumMember]
        WipId,
        [EnumMember]
        ComponentElements
    }

    [DataContract(Name = "ShipmentDirection")]
    public enum ShipmentDirectionEnum
    {
        [EnumMember]
        Inbound,
        [EnumMember]
        Outbound
    }

    public enum ShipmentItemTypeEnum
    {
        Assembly,
        Component
    }

    [DataContract(Name = "ShipmentStatus")]
    public enum ShipmentStatusEnum
    {
        [EnumMember]
        Incomplete,
        [EnumMember]
        Complete,
        [EnumMember]
        Reviewed
    }

    [DataContract(Name = "ShippingMethod")]
    public enum ShippingMethodEnum
    {
        [EnumMember]
        Truck,
        [EnumMember]
        Rail
    }
}
