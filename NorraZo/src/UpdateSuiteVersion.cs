using System.Collections.Generic;
using System.Runtime.Serialization;

namespace NorraZo
{
    /// <summary>
    /// One version of a suite: the version of each of its applications.
    /// </summary>
    [DataContract]
    public class UpdateSuiteVersion
    {
        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public List<UpdateApp> Apps { get; set; } = new List<UpdateApp>();

        /// <summary>
        /// The suite that holds this version; set by UpdateSuiteList.FromXML, not serialized.
        /// </summary>
        public UpdateSuite Parent { get; set; }
    }
}
