/*
 * Search criterion matching a component by manufacturer, serial number, and stamped month and
 * year. All four are strings, so no date format is checked here.
 */
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    [KnownType(typeof(ShipmentSearchCriteria))]
    public class SerialNumberShipmentSearchCriteria : ShipmentSearchCriteria
    {
        [DataMember]
        public string Manufacturer { get; set; }

        [DataMember]
        public string SerialNumber { get; set; }

        [DataMember]
        public string StampedMonth { get; set; }

        [DataMember]
        public string StampedYear { get; set; }

    }
}
