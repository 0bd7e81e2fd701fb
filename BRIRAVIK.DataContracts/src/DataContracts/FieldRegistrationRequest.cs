/*
 * Request carrying one FieldComponent, with its subcomponents, for field registration.
 */
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class FieldRegistrationRequest : RequestBase
    {
        [DataMember]
        public FieldComponent Component { get; set; }
    }
}
