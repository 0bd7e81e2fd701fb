using System.Collections.Generic;
using System.Runtime.Serialization;

namespace NorraZo
{
    /// <summary>
    /// A suite of applications released together, with its versions.
    /// </summary>
    [DataContract]
    public class UpdateSuite
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public List<UpdateSuiteVersion> Versions { get; set; } = new List<UpdateSuiteVersion>();
    }
}
