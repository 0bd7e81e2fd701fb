using System.Runtime.Serialization;

namespace NorraZo.Models
{
    /// <summary>
    /// A file sent with a support request (a zip of logs, a screenshot, ...).
    /// </summary>
    [DataContract]
    public class SupportFile
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public byte[] Data { get; set; }
    }
}
