/*
 * Returns an array of RequiredElements, each entry tied to one component type.
 */
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class RetrieveRequiredElementListResponse : ResponseBase
    {
        [DataMember]
        public RequiredElements[] Components { get; set; }
    }
}
