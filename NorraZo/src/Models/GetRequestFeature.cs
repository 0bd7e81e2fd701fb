using System.Runtime.Serialization;

namespace NorraZo.Models
{
    /// <summary>
    /// A user's feature request, mailed to the feature request address.
    /// </summary>
    [DataContract]
    public class GetRequestFeature
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string UserEmail { get; set; }

        [DataMember]
        public string Phone { get; set; }

        [DataMember]
        public string[] StationInfo { get; set; }

        [DataMember]
        public SupportFile[] SupportFiles { get; set; }
    }
}
