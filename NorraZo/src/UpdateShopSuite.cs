using System.Runtime.Serialization;

namespace NorraZo
{
    /// <summary>
    /// The version of a suite that a shop runs.
    /// </summary>
    [DataContract]
    public class UpdateShopSuite
    {
        [DataMember]
        public string SuiteName { get; set; }

        [DataMember]
        public string Version { get; set; }
    }
}
