/*
 * Describes one station known to the station manager: shop code, machine identity, network
 * address, version and activity timestamps. Properties marked DataMember round-trip through
 * DataContractSerializer, while the unmarked ones at the end exist only in memory.
 */
using System;
using System.Runtime.Serialization;

namespace NorraZo
{
    [DataContract]
    public class UpdateStation
    {
        [DataMember]
        public string AarShopCode { get; set; }

        [DataMember]
        public string MachineName { get; set; }

        [DataMember]
        public short? MachineNumber { get; set; }

        [DataMember]
        public string Application { get; set; }

        [DataMember]
        public string IpAddress { get; set; }

        [DataMember]
        public string ComputerName { get; set; }

        [DataMember]
        public string ServicePort { get; set; }

        [DataMember]
        public string CurrentVersion { get; set; }

        [DataMember]
        public DateTimeOffset? LastUpdated { get; set; }

        [DataMember]
        public DateTimeOffset? LastStartup { get; set; }

        [DataMember]
        public DateTimeOffset? LastLogin { get; set; }

        [DataMember]
        public bool Active { get; set; }

        [DataMember]
        public string CurrentUser { get; set; }

        [DataMember]
        public bool IsUpdateable { get; set; }

        /// <summary>
        /// DataContractSerializer writes members without an Order first, alphabetically, then these
        /// in ascending Order, so these five always come after the earlier members in the XML.
        /// </summary>
        [DataMember(Order = 100)]
        public string DotNetVersion { get; set; }

        [DataMember(Order = 101)]
        public string OsVersion { get; set; }

        [DataMember(Order = 102)]
        public string IpMask { get; set; }

        [DataMember(Order = 103)]
        public string IpGateway { get; set; }

        [DataMember(Order = 104)]
        public string IpDnsServer { get; set; }

        /// <summary>
        /// Without DataMember these are neither written nor read, so after a ToXML and FromXML
        /// round trip they hold their defaults, false or null.
        /// </summary>
        public bool UpdateAvailable { get; set; }
        public string ApplicationStatus { get; set; }
        public string NetworkStatus { get; set; }
        public bool CanUpdateServer { get; set; }
        public string ChatDisplayName { get; set; }
        public string AvailableVersion { get; set; }
    }
}
