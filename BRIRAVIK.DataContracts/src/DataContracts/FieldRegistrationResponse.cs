/*
 * Returns the registered result as a ComponentDetails rather than the FieldComponent that was
 * sent.
 */
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class FieldRegistrationResponse : ResponseBase
    {
        [DataMember]
        public ComponentDetails Component { get; set; }
    }
}
