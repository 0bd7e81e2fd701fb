/*
 * Top-level component for field registration: the base fields plus a shop code and a list of
 * positioned subcomponents.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class FieldComponent : FieldComponentBase
    {
        [DataMember]
        public List<FieldSubComponent> SubComponents { get; set; }

        [DataMember]
        public string ShopCode { get; set; }
    }
}
