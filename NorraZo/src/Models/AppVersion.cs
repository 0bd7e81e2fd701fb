using System.Runtime.Serialization;

namespace NorraZo.Models
{
    /// <summary>
    /// An application managed by the update service: a folder under the root path and its first .exe.
    /// </summary>
    [DataContract]
    public class AppVersion
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string ExePath { get; set; }

        [DataMember]
        public string FolderPath { get; set; }

        [DataMember]
        public string Version { get; set; }
    }
}
