/*
 * Stores one named preference value for a user at a shop.
 */
namespace BRIRAVIK.Data
{
    public partial class Preference
    {
        public string AARShopCode { get; set; }
        public string UserName { get; set; }
        public string PrefName { get; set; }
        public string PrefValue { get; set; }
    
        public virtual User User { get; set; }

        /// <summary>
        /// Copies the four arguments as given, with no checks, so null or empty names pass through.
        /// </summary>
        public Preference(string aarShopCode, string userName, string preferenceName, string preferenceValue)
        {
            this.AARShopCode = aarShopCode;
            this.UserName = userName;
            this.PrefName = preferenceName;
            this.PrefValue = preferenceValue;
        }

        /// <summary>
        /// Lets code create the object first and fill its properties afterwards.
        /// </summary>
        public Preference()
        {
        }
    }
}
