/*
 * Serializable data contract holding a root directory, an optional update time span and a support
 * email address.
 */
using System;
using System.Runtime.Serialization;

namespace NorraZo
{
    [DataContract]
    public class SettingsResponse
    {
        [DataMember]
        public string RootDir { get; set; }

        [DataMember]
        public TimeSpan? UpdateTime { get; set; }

        [DataMember]
        public string SupportEmail { get; set; }
    }
}
