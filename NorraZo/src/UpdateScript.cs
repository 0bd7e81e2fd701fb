using System.Runtime.Serialization;

namespace NorraZo
{
    /// <summary>
    /// A database script listed for a shop, a file on the update server.
    /// </summary>
    [DataContract]
    public class UpdateScript
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string FileName { get; set; }
    }
}
