/*
 * Asks whether SearchString is a valid search for the shop with AarShopCode; it also inherits the
 * component request members.
 */
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class GetIsSearchValidRequest : ComponentRequest
    {
        [DataMember]
        public string AarShopCode { get; set; }

        [DataMember]
        public string SearchString { get; set; }
    }
}
