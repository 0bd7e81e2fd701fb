using System.Runtime.Serialization;

namespace NorraZo
{
    /// <summary>
    /// An application of a suite version: its zip on the update server.
    /// </summary>
    [DataContract]
    public class UpdateApp
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public string FileName { get; set; }
    }
}
