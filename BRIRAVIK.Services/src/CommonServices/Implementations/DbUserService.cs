/*
 * Reads and writes user accounts, their per-shop group memberships, their email addresses and the
 * permission groups, opening a new context from Database.getEntities in each method and disposing
 * it before returning. Read methods project User rows into UserViewModel with Password left null,
 * and report only whether a stored password exists. They then attach an email taken from a
 * Preferences row named "UserEmail", using a second query. Login lookups compare the stored
 * password column with an uppercase hex SHA-1 digest of the supplied text. Write methods take the
 * permission entry flagged IsHomeShop as the user's own shop and group, and store the other
 * entries as User_Shops rows. No state is kept between calls.
 */
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using BRIRAVIK.Data;
using BRIRAVIK.ViewModels;
using BRIRAVIK.Security;
using BRIRAVIK.Services.ViewModels;
using Database = BRIRAVIK.Data.Database;

// ReSharper disable LoopCanBeConvertedToQuery

namespace BRIRAVIK.Services.CommonServices.Implementations
{
    /// <summary>
    /// User service implemented with database using LinqToEntities
    /// </summary>
    public class DbUserService : IUserService
    {
        #region Users
        /// <summary>
        /// Returns every user with shop permissions and email filled in. The user query runs once;
        /// the home-shop flag and the email are then filled in per user, in memory.
        /// </summary>
        public List<UserViewModel> GetUsers()
        {
            using (var context = Database.getEntities())
            {
                // AsNoTracking is used because the results are only read and are never saved back
                // through this context.
                var queryUsers = (from x in context.Users.AsNoTracking()
                                  select new UserViewModel
                                  {
                                      Name = x.Name,
                                      FullName = x.FullName,
                                      Description = x.Description,
                                      Password = null,
                                      PasswordExists = !string.IsNullOrEmpty(x.Password),
                                      AccountDisabled = x.AccountDisabled,
                                      // Home Shop of user
                                      ShopCode = x.AARShopCode,
                                      ShopName = x.Shop.ShopName,
                                      PasswordChangeRequired = x.PasswordChangeRequired,
                                      GroupName = x.GroupName,
                                      UserShopPermissions = x.User_Shops.Select(us => new UserShopViewModel
                                      {
                                          ShopCode = us.AARShopCode,
                                          GroupName = us.GroupName,
                                          IsHomeShop = false,
                                          ShopName = us.Shop.ShopName
                                      }).ToList()
                                  })
                    .ToList();

                // create email prefs query
                var queryEmailPref = context.Preferences.Where(p => p.PrefName == "UserEmail");

                // update user models with home shop and preference data
                foreach (var user in queryUsers)
                {
                    // Marks the permission row whose shop equals the user's own ShopCode. If the
                    // user has no User_Shops row for that shop, no entry is flagged.
                    var homeShop = user.UserShopPermissions.FirstOrDefault(x => x.ShopCode == user.ShopCode);
                    if (homeShop != null)
                    {
                        homeShop.IsHomeShop = true;
                    }

                    // queryEmailPref is still an unexecuted query, so this runs one database query
                    // per user. Unlike GetUser, it matches on user name only and ignores shop
                    // code, so the first preference found for any shop is used.
                    var emailAddress = queryEmailPref.FirstOrDefault(p => p.UserName == user.Name);
                    user.Email = emailAddress?.PrefValue;
                }

                return queryUsers;
            }
        }
        /// <summary>
        /// Returns all user names, read into a list before the context is disposed.
        /// </summary>
        public IEnumerable<string> GetUserNames()
        {
            using (var context = Database.getEntities())
            {
                var queryList = (from u in context.Users
                                 select u.Name).ToList();
                return queryList;
            }
        }
        /// <summary>
        /// Returns all group names, including the one that GetGroups hides.
        /// </summary>
        public IEnumerable<string> GetUserGroupNames()
        {
            using (var context = Database.getEntities())
            {
                return (from g in context.Groups
                            select g.Name).ToList();                
            }
        }
        /// <summary>
        /// Returns the names of users whose own (home) shop is aarShopCode; extra shop permissions
        /// in User_Shops are not considered.
        /// </summary>
        public IEnumerable<string> GetUsersByShop(string aarShopCode)
        {
            using (var context = Database.getEntities())
            {
                var queryList = (from u in context.Users
                                 where u.AARShopCode == aarShopCode
                                 select u.Name).ToList();
                return queryList;
            }
        }
        /// <summary>
        /// Returns the names of users whose own group is groupName; group assignments held in
        /// User_Shops are not considered.
        /// </summary>
        public IEnumerable<string> GetUsersByGroup(string groupName)
        {
            using (var context = Database.getEntities())
            {
                var queryList = (from u in context.Users
                                 where u.GroupName == groupName
                                 select u.Name).ToList();
                return queryList;
            }
        }
        /// <summary>
        /// Returns every User_Shops row in the table, for all users. ShopName is filled from the
        /// row's UserName column.
        /// </summary>
        public IEnumerable<UserShopViewModel> GetUsersShopAccess()
        {
            using (var context = Database.getEntities())
            {
                var queryList = (from n in context.User_Shops
                                 select new UserShopViewModel
                                 {
                                     ShopCode = n.AARShopCode,
                                     GroupName = n.GroupName,
                                     ShopName = n.UserName
                                 }).ToList();
                return queryList;
            }
        }
        /// <summary>
        /// Looks up a single user by name without checking a password. Returns null when no user
        /// has that name.
        /// </summary>
        public UserViewModel GetUser(string userName)
        {
            using (var context = Database.getEntities())
            {
                var usr = (from x in context.Users.AsNoTracking()
                           where x.Name == userName
                           select new UserViewModel
                           {
                               Name = x.Name,
                               FullName = x.FullName,
                               Description = x.Description,
                               Password = null,
                               PasswordExists = !string.IsNullOrEmpty(x.Password),
                               AccountDisabled = x.AccountDisabled,
                               // Home Shop of user
                               ShopCode = x.AARShopCode,
                               ShopName = x.Shop.ShopName,
                               PasswordChangeRequired = x.PasswordChangeRequired,
                               GroupName = x.GroupName,
                               UserShopPermissions = x.User_Shops.Select(us => new UserShopViewModel
                               {
                                   ShopCode = us.AARShopCode,
                                   GroupName = us.GroupName,
                                   IsHomeShop = false,
                                   ShopName = us.Shop.ShopName
                               }).ToList()
                           })
                    .FirstOrDefault();
                if (usr != null)
                {
                    // The email preference must match the user's own shop code as well as the
                    // name. A preference stored under another shop is not found, and Email stays
                    // null.
                    var pref = context.Preferences.FirstOrDefault(p => p.AARShopCode == usr.ShopCode && p.UserName == usr.Name &&
                                                                       p.PrefName == "UserEmail");
                    usr.Email = pref?.PrefValue;
                }

                return usr;
            }
        }
        /// <summary>
        /// Looks up a user by name and password, returning null when either does not match. Because
        /// IsHomeShop is not set in the projection, no permission entry comes back flagged as the
        /// home shop.
        /// </summary>
        public UserViewModel GetUser(string userName, string password)
        {
            using (var context = Database.getEntities())
            {
                // Hash the un-hashed password
                var pwd = HashPassword(password).ToUpperInvariant();
                // A null password compares the column with null. A non-null password compares it
                // with the digest. An empty password hashes to "" and so matches accounts stored
                // with an empty password, which CreateUser writes when no password is given.
                var usr = (from u in context.Users.AsNoTracking()
                           where u.Name == userName && u.Password == (password == null ? null : pwd)
                           select new UserViewModel
                           {
                               Name = u.Name,
                               FullName = u.FullName,
                               Description = u.Description,
                               Password = null,
                               PasswordExists = !string.IsNullOrEmpty(u.Password),
                               AccountDisabled = u.AccountDisabled,
                               // Home Shop of user
                               ShopCode = u.AARShopCode,
                               ShopName = u.Shop.ShopName,
                               PasswordChangeRequired = u.PasswordChangeRequired,
                               GroupName = u.GroupName,
                               UserShopPermissions = u.User_Shops.Select(us => new UserShopViewModel
                               {
                                   ShopCode = us.AARShopCode,
                                   GroupName = us.GroupName,
                                   ShopName = us.Shop.ShopName
                               }).ToList()
                           })
                    .FirstOrDefault();
                if (usr != null)
                {
                    var pref = context.Preferences.FirstOrDefault(p => p.AARShopCode == usr.ShopCode && p.UserName == usr.Name &&
                                                                       p.PrefName == "UserEmail");
                    usr.Email = pref?.PrefValue;
                }

                return usr;
            }
        }
        /// <summary>
        /// Same as the two-argument overload, but the user's own shop must also equal aarShopCode.
        /// A user who only has a User_Shops permission for that shop is not found.
        /// </summary>
        public UserViewModel GetUser(string userName, string password, string aarShopCode)
        {
            using (var context = Database.getEntities())
            {
                // Hash the un-hashed password
                var pwd = HashPassword(password).ToUpperInvariant();
                // For example, a user whose own shop is "A" is not returned for aarShopCode "B",
                // even with the correct password.
                var usr = (from u in context.Users.AsNoTracking()
                           where u.Name == userName && u.Password == (password == null ? null : pwd) &&
                                 u.AARShopCode == aarShopCode
                           select new UserViewModel
                           {
                               Name = u.Name,
                               FullName = u.FullName,
                               Description = u.Description,
                               Password = null,
                               PasswordExists = !string.IsNullOrEmpty(u.Password),
                               AccountDisabled = u.AccountDisabled,
                               // Home Shop of user
                               ShopCode = u.AARShopCode,
                               ShopName = u.Shop.ShopName,
                               PasswordChangeRequired = u.PasswordChangeRequired,
                               GroupName = u.GroupName,
                               UserShopPermissions = u.User_Shops.Select(us => new UserShopViewModel
                               {
                                   ShopCode = us.AARShopCode,
                                   GroupName = us.GroupName,
                                   IsHomeShop = false,
                                   ShopName = us.Shop.ShopName
                               }).ToList()
                           })
                    .FirstOrDefault();
                if (usr != null)
                {
                    var pref = context.Preferences.FirstOrDefault(p => p.AARShopCode == usr.ShopCode && p.UserName == usr.Name &&
                                                                       p.PrefName == "UserEmail");
                    usr.Email = pref?.PrefValue;
                }

                return usr;
            }
        }

        /// <summary>
        /// Matches a password digest that was computed elsewhere. hashedPassword must not be null,
        /// because ToUpperInvariant is called on it. Upper-casing lets lowercase hex input match
        /// the stored uppercase digest.
        /// </summary>
        public UserViewModel GetUserWithHashedPassword(string userName, string hashedPassword)
        {
            using (var context = Database.getEntities())
            {
                // This query has no AsNoTracking, so the user entity is tracked by the context
                // until the context is disposed at the end of the method.
                var user = (from u in context.Users
                            where u.Name == userName && u.Password == hashedPassword.ToUpperInvariant()
                            select new UserViewModel
                            {
                                Name = u.Name,
                                FullName = u.FullName,
                                Description = u.Description,
                                Password = null,
                                PasswordExists = !string.IsNullOrEmpty(u.Password),
                                AccountDisabled = u.AccountDisabled,
                                // Home Shop of user
                                ShopCode = u.AARShopCode,
                                ShopName = u.Shop.ShopName,
                                PasswordChangeRequired = u.PasswordChangeRequired,
                                GroupName = u.GroupName,
                                UserShopPermissions = u.User_Shops.Select(us => new UserShopViewModel
                                {
                                    ShopCode = us.AARShopCode,
                                    GroupName = us.GroupName,
                                    IsHomeShop = false,
                                    ShopName = us.Shop.ShopName
                                }).ToList()
                            })
                    .FirstOrDefault();
                if (user != null)
                {
                    var pref = context.Preferences.FirstOrDefault(p => p.AARShopCode == user.ShopCode && p.UserName == user.Name &&
                                                                       p.PrefName == "UserEmail");
                    user.Email = pref?.PrefValue;
                }

                return user;
            }
        }

        /// <summary>
        /// Produces the digest used by both GetUser overloads that take a password. Null or empty
        /// input returns "" rather than a hash.
        /// </summary>
        private static string HashPassword(string unhashedPassword)
        {
            if (string.IsNullOrEmpty(unhashedPassword))
                return "";
            var encoder = new System.Text.UTF8Encoding();
            var unencodedBytes = encoder.GetBytes(unhashedPassword);
            var sha = new System.Security.Cryptography.SHA1CryptoServiceProvider();
            var hashedPasswordBytes = sha.ComputeHash(unencodedBytes);
            // BitConverter gives pairs such as "0A-FF-…" in uppercase. Removing the dashes leaves
            // 40 hex characters for the 20-byte SHA-1 digest.
            var newResult = System.BitConverter.ToString(hashedPasswordBytes).Replace("-", "");
            return newResult;
        }
        /// <summary>
        /// Writes a view model back to an existing user and saves it in one SaveChanges. Permission
        /// entries are merged, not replaced wholesale, and the email preference is added, updated
        /// or removed to match Email.
        /// </summary>
        public void UpdateUser(UserViewModel user)
        {
            using (var context = Database.getEntities())
            {
                // Find looks the user up by key. If no user has this name, entUser is null and the
                // assignments below throw.
                var entUser = context.Users.Find(user.Name);
                entUser.FullName = user.FullName;
                entUser.Description = user.Description;
                entUser.AccountDisabled = user.AccountDisabled;
                entUser.PasswordChangeRequired = user.PasswordChangeRequired;
                // A null Password keeps the stored hash. Any other value, including "", is hashed
                // through CurrentUser.HashPassword.
                if (user.Password != null)
                {
                    entUser.Password = CurrentUser.HashPassword(user.Password);
                }

                // Save home shop settings
                if (user.UserShopPermissions.Any(x => x.IsHomeShop))
                {
                    // Only the first entry flagged IsHomeShop is used. When none is flagged, the
                    // user's existing home shop and group stay as they are.
                    entUser.AARShopCode = user.UserShopPermissions.First(x => x.IsHomeShop).ShopCode;
                    entUser.GroupName = user.UserShopPermissions.First(x => x.IsHomeShop).GroupName;
                }

                // Update shop permissions
                foreach (var permission in user.UserShopPermissions)
                {
                    // Each incoming entry is matched to an existing row by shop code. Stored rows
                    // whose shop is missing from UserShopPermissions are left untouched.
                    var entPermission = entUser.User_Shops.FirstOrDefault(x => x.AARShopCode == permission.ShopCode);
                    // Three cases follow. If there is no row and a group is given, a row is added.
                    // If a row exists and a different, non-empty group is given, the group is
                    // changed. If a row exists and the group is empty, the row is removed. For
                    // example, an entry (shop "S1", group "") deletes the S1 row, while (shop
                    // "S2", group "G") with no existing row adds one.
                    if (entPermission == null && !string.IsNullOrEmpty(permission.GroupName))
                    {
                        entPermission = new User_Shops
                        {
                            AARShopCode = permission.ShopCode,
                            GroupName = permission.GroupName
                        };
                        entUser.User_Shops.Add(entPermission);
                    }
                    else if (entPermission != null && entPermission.GroupName != permission.GroupName && !string.IsNullOrEmpty(permission.GroupName))
                    {
                        // Only reached when the new group is non-empty and differs from the stored
                        // one. An unchanged group produces no write.
                        entPermission.GroupName = permission.GroupName;
                    }
                    else if (entPermission != null && string.IsNullOrEmpty(permission.GroupName))
                    {
                        // An empty or null GroupName is what signals that access to this shop
                        // should be revoked.
                        entUser.User_Shops.Remove(entPermission);
                    }
                }

                // The preference is looked up after the home shop was updated above, so it is
                // keyed by the new AARShopCode. A preference stored under the previous home shop
                // is neither moved nor deleted.
                if(!string.IsNullOrWhiteSpace(user.Email))
                {
                    // A non-blank email updates the existing preference row, or creates one for
                    // this shop and user.
                    var userPref = context.Preferences.FirstOrDefault(p => p.AARShopCode == entUser.AARShopCode && p.UserName == user.Name &&
                                                              p.PrefName == "UserEmail");
                    if(userPref != null)
                    {
                        userPref.PrefValue = user.Email;
                    }
                    else
                    {
                        userPref = new Preference(entUser.AARShopCode, entUser.Name, "UserEmail", user.Email);
                        context.Preferences.Add(userPref);
                    }
                }
                else
                {
                    // A blank or whitespace email deletes the preference for the current home
                    // shop, if there is one.
                    var userPref = context.Preferences.FirstOrDefault(p => p.AARShopCode == entUser.AARShopCode && p.UserName == user.Name &&
                                                              p.PrefName == "UserEmail");
                    if(userPref != null)
                    {
                        context.Preferences.Remove(userPref);
                    }
                }

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Adds a new user with its shop permissions and optional email. If a user with the same
        /// name already exists, it does nothing and reports nothing.
        /// </summary>
        public void CreateUser(UserViewModel user)
        {
            using (var context = Database.getEntities())
            {
                if (!context.Users.Any(x => x.Name == user.Name))
                {
                    var entUser = new User
                    {
                        Name = user.Name,
                        FullName = user.FullName,
                        Description = user.Description,
                        PasswordChangeRequired = user.PasswordChangeRequired,
                        AccountDisabled = user.AccountDisabled
                    };

                    // A null password is stored as an empty string. GetUser then reports
                    // PasswordExists as false, and a login with an empty or null password matches
                    // this user.
                    if (user.Password != null) entUser.Password = CurrentUser.HashPassword(user.Password);
                    else entUser.Password = string.Empty;

                    // Save home shop settings
                    if (user.UserShopPermissions.Any(x => x.IsHomeShop))
                    {
                        entUser.AARShopCode = user.UserShopPermissions.First(x => x.IsHomeShop).ShopCode;
                        entUser.GroupName = user.UserShopPermissions.First(x => x.IsHomeShop).GroupName;
                    }

                    // Unlike UpdateUser, entries whose GroupName is blank or whitespace are
                    // skipped here rather than treated as removals.
                    foreach (var permission in user.UserShopPermissions)
                    {
                        if (!string.IsNullOrWhiteSpace(permission.GroupName))
                        {
                            entUser.User_Shops.Add(new User_Shops
                            {
                                AARShopCode = permission.ShopCode,
                                GroupName = permission.GroupName
                            });
                        }
                    }

                    context.Users.Add(entUser);
                    // The user and its User_Shops rows are saved first. The email preference
                    // follows in a second SaveChanges, so a failure there leaves the user already
                    // created.
                    context.SaveChanges();

                    // The preference uses the home shop code set above. If no entry was flagged
                    // IsHomeShop, that code is whatever the new entity holds by default.
                    if(!string.IsNullOrWhiteSpace(user.Email))
                    {
                        context.Preferences.Add(new Preference(entUser.AARShopCode, entUser.Name, "UserEmail", user.Email));
                        context.SaveChanges();
                    }
                }
            }
        }

        /// <summary>
        /// Deletes a user by name. An unknown name does nothing.
        /// </summary>
        public void DeleteUser(UserViewModel user)
        {

            using (var context = Database.getEntities())
            {
                var userToDelete = context.Users.FirstOrDefault(x => x.Name == user.Name);
                if (userToDelete != null)
                {
                    // The user's shop permissions, queries and preferences are detached in the
                    // same unit of work as the user's removal, before one SaveChanges.
                    userToDelete.User_Shops.Clear();
                    userToDelete.UserQueries.Clear();
                    userToDelete.Preferences.Clear();
                    context.Users.Remove(userToDelete);

                    context.SaveChanges();
                }
            }
        }
        #endregion
        #region Groups
        /// <summary>
        /// Returns groups with their permissions converted to the Permission type. The group named
        /// "ALRATRA" is included only when CurrentUser.GroupName is that same name.
        /// </summary>
        public List<GroupDetailsViewModel> GetGroups()
        {
            using (var context = Database.getEntities())
            {
                // The first ToList brings the rows into memory. The second Select then calls the
                // GroupDetailsViewModel constructor with a cast, which LINQ to Entities cannot
                // translate to SQL.
                var queryList = context.Groups.Where(g => CurrentUser.GroupName == "ALRATRA" || g.Name != "ALRATRA").ToList()
                                                .Select(x => new GroupDetailsViewModel(x.Name, (Permission)x.Permissions))
                                                .ToList();
                return queryList;
            }
        }
        /// <summary>
        /// Creates or updates a group by name: a missing group is added, and an existing one has
        /// its permissions overwritten.
        /// </summary>
        public void SaveGroup(string name, Permission permission)
        {
            using (var context = Database.getEntities())
            {
                var group = context.Groups.FirstOrDefault(x => x.Name == name);
                if (group == null)
                {
                    group = new Group();
                    group.Name = name;
                    context.Groups.Add(group);
                }
                // The Permission value is stored as a long. GetGroups casts it back, so the round
                // trip keeps the same bits.
                group.Permissions = (long)permission;

                context.SaveChanges();
            }
        }
        /// <summary>
        /// Returns true when the group is gone afterwards, and false when it is still assigned and
        /// was kept.
        /// </summary>
        public bool DeleteGroup(string name)
        {
            using (var context = Database.getEntities())
            {
                var group = context.Groups.FirstOrDefault(x => x.Name == name);
                if (group == null)
                {
                    // A name that does not exist counts as already deleted.
                    return true;
                }
                // The group is refused while any user has it as their own group or any User_Shops
                // row refers to it. For example, one remaining shop permission using the group is
                // enough to return false.
                if ((group.Users != null && group.Users.Any()) ||
                    ((group.User_Shops != null && group.User_Shops.Any())))
                {
                    // Cant delete this group due to being used
                    return false;
                }

                context.Groups.Remove(group);
                context.SaveChanges();
                return true;
            }
        }
        #endregion
    }
}
