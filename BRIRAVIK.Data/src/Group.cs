/*
 * A named user group with a 64-bit permissions value, linked to its users and to user-shop
 * assignments.
 */
using System.Collections.Generic;

namespace BRIRAVIK.Data
{
    public class Group
    {
        public Group()
        {
            this.User_Shops = new HashSet<User_Shops>();
            Users = new HashSet<User>();
        }

        public string Name { get; set; }
        public long Permissions { get; set; }

        public virtual ICollection<User_Shops> User_Shops { get; set; }

        public virtual ICollection<User> Users { get; set; }
    }
}
