/*
 * Subcomponent inside a FieldComponent; it adds a string Position to the base fields.
 */
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class FieldSubComponent : FieldComponentBase
    {
        [DataMember]
        public string Position { get; set; }
    }
}
