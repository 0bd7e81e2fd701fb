/*
 * Returns settings as an array of name and value pairs.
 */
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class GetSettingsResponse : ResponseBase
    {
        [DataMember]
        public Setting[] Settings { get; set; }
    }
}
