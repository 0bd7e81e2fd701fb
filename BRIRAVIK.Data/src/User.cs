/*
 * Describes a user at a home shop with a group, full name, description, password field and two
 * flags, plus shop memberships, preferences and saved queries.
 */
namespace BRIRAVIK.Data
{
    using System.Collections.Generic;
    
    public partial class User
    {
        /// <summary>
        /// The three sets start empty so they can be filled without null checks.
        /// </summary>
        public User()
        {
            this.User_Shops = new HashSet<User_Shops>();
            this.Preferences = new HashSet<Preference>();
            this.UserQueries = new HashSet<UserQuery>();
        }
    
        public string AARShopCode { get; set; }
        public string Name { get; set; }
        public string Password { get; set; }
        public string GroupName { get; set; }
        public string FullName { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Both flags are non-nullable bools that are false on a new object.
        /// </summary>
        public bool PasswordChangeRequired { get; set; }
        public bool AccountDisabled { get; set; }
    
        public virtual Group Group { get; set; }
        public virtual Shop Shop { get; set; }
        /// <summary>
        /// Each User_Shops row has its own GroupName, apart from this user's AARShopCode and
        /// GroupName.
        /// </summary>
        public virtual ICollection<User_Shops> User_Shops { get; set; }
        public virtual ICollection<Preference> Preferences { get; set; }
        public virtual ICollection<UserQuery> UserQueries { get; set; }
    }
}
