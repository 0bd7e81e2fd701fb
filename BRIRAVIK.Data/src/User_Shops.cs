/*
 * Links a user name to a shop code, with a group name for that pairing.
 */
namespace BRIRAVIK.Data
{
    public partial class User_Shops
    {
        public string UserName { get; set; }
        public string AARShopCode { get; set; }
        public string GroupName { get; set; }
    
        public virtual Group Group { get; set; }
        public virtual Shop Shop { get; set; }
        public virtual User User { get; set; }
    }
}
