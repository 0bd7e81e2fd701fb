using System.Collections.Generic;
using System.Runtime.Serialization;

namespace NorraZo
{
    /// <summary>
    /// A shop in the update server's shop list: the suites (and their versions) that it runs.
    /// </summary>
    [DataContract]
    public class UpdateShop
    {
        [DataMember]
        public string AarShopCode { get; set; }

        [DataMember]
        public string ShopName { get; set; }

        [DataMember]
        public List<UpdateShopSuite> Suites { get; set; } = new List<UpdateShopSuite>();

        [DataMember]
        public List<UpdateScript> Scripts { get; set; } = new List<UpdateScript>();
    }
}
