/*
 * Returns shops; it does not derive from ResponseBase, so it carries no failure flags or message.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class RetrieveShopsResponse
    {
        [DataMember]
        public List<ShopDetails> Shops { get; set; }
    }
}
