using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Data;
using BRIRAVIK.Data;


namespace BRIRAVIK.Security
{
    public static class CurrentUser
    {
        #region Events

        /// <summary>
        /// Triggered when a user logs in correctly
        /// </summary>
        public static event EventHandler LoginOccurred;
        /// <summary>
        /// Triggered when a user attempts to log in and fails
        /// </summary>
        public static event EventHandler<LoginFailedEventArgs> LoginFailed;
        /// <summary>
        /// Triggered when the currently logged in user logs out
        /// </summary>
        public static event EventHandler<LogoutEventArgs> LogoutOccurred;
        /// <summary>
        /// Triggered when a user successfully logs in with the backdoor password
        /// </summary>
        public static event EventHandler BackdoorLoginOccurred;


        #endregion

        #region Properties

        /// <summary>
        /// Username of the logged in user
        /// </summary>
        [DefaultValue("")]
        public static string Username { get; set; }
        /// <summary>
        /// Fullname of the logged in user
        /// </summary>
        public static string FullName { get; set; }
        /// <summary>
        /// Decription of the logged in user
        /// </summary>
        public static string Description { get; set; }      
        /// <summary>
        /// Email of the logged in user
        /// </summary>
        public static string Email { get; set; }
        /// <summary>
        /// Group name of the logged in user
        /// </summary>
        [DefaultValue("")]
        public static string GroupName { get; set; }

        /// <summary>
        /// Password change requirement of logged in user
        /// </summary>
        public static bool PasswordChangeRequired { get; set; }
        
        /// <summary>
        /// Indicates whether the user is enabled or not 
        /// </summary>
        public static bool AccountDisabled { get; set; }

        /// <summary>
        /// Set of permissions assigned to the logged in user, default None
        /// </summary>
        [DefaultValue(Permission.None)]
        public static Permission UserPermissions { get; private set; }
        /// <summary>
        /// Set of shops and permissions assigned to a the logged in user
        /// </summary>
        public static List<UserShop> UserShops { get; private set; }
        /// <summary>
        /// Shift that the user is running
        /// </summary>
        public static Int16 Shift { get; set; }
        /// <summary>
        /// Shop to which the user is currently logged in
        /// </summary>
        public static string AARShopCode;

        /// <summary>
        /// Password of the current logged-in user
        /// </summary>
        private static string _password;

        #endregion

        /// <summary>
        /// checks to ensure there the user has permissions to perform secure action
        /// </summary>
        /// <param name="username">user account to check</param>
        /// <param name="password">password for user account</param>
        /// <param name="permissionLevel">permission the user must have</param>
        /// <returns></returns>
        public static bool LoginToApprove(string username, string password, Permission permissionLevel) {
            string hashedPwd = password == null ? null : HashPassword(password).ToUpperInvariant();
            LORRANIA6Entities context;
            Group group;
            try {
                context = Database.getEntities();                
            } catch (Exception ex) {
                throw new Exception("Database connection failed.", ex);
            }


            User user = context.Users.FirstOrDefault(u => u.Name == username && u.Password == hashedPwd);

            if (user == null) {
                throw new Exception("Invalid Username/Password combination.");
            }

            if (user.AccountDisabled) {
                throw new Exception("User account is disabled. See administrator for assistance.");
            }

            group = context.Groups.FirstOrDefault(g => g.Name == user.GroupName);

            if (HasPermission((Permission)group.Permissions, permissionLevel)) {
                return true;
            } else {
                throw new Exception("Username does not have permissions for this action.");
            }
             
        }
        

        /// <summary>
        /// Authenticates user with user database
        /// </summary>
        /// <param name="username">The username requested for login</param>
        /// <param name="password">The password requested for login</param>
        /// <param name="shift">The current shift the user is running</param>
        /// <returns>True if login is successful, otherwise false</returns>
        public static bool Login(string username, string password, Int16 shift) {
            return Login(username, password, null, shift);
        }

        /// <summary>
        /// Authenticates user with user database 
        /// </summary>
        /// <param name="username">The username requested for login</param>
        /// <param name="aarShopCode">The AAR shop code requested for login</param>
        /// <returns>True if login is successful, otherwise false</returns>
        public static bool Login(string username, string aarShopCode = null) {

            //empty out temporarily stored password
            _password = null;
            
                using (LORRANIA6Entities context = Database.getEntities()) {


                    User user = null;

                    if (username != null) {
                        //open connection
                        try {
                            if (context.Database.Connection.State != ConnectionState.Open) {
                                context.Database.Connection.Open();
                            }
                        } catch {
                            OnLoginFailed("Database connection failed.");
                            return false;
                        }

                        //If user doesn't exist
                        try {
                            user = context.Users.Find(username);

                        } catch {
                            OnLoginFailed("Could not retrieve users from database.");
                            return false;
                        }
                        if (user == null) {
                            OnLoginFailed("Invalid Username/Password combination.");
                            return false;
                        }

                        //If the account is disabled direct user to contact administrator
                        if (user.AccountDisabled) {
                            OnLoginFailed("User account is disabled. See administrator for assistance.");
                            return false;
                        }


                    }

                    Username = user == null ? username : user.Name;
                    FullName = user == null ? null : user.FullName;
                    Shift = 0;
                    Description = user == null ? null : user.Description;
                    PasswordChangeRequired = user != null && (user.PasswordChangeRequired || String.IsNullOrWhiteSpace(user.Password));
                    AccountDisabled = user == null ? false : user.AccountDisabled;
                    GroupName = user == null ? null : user.GroupName;
                    AARShopCode = user?.AARShopCode ?? aarShopCode;
                    UserPermissions = (Permission)(user == null ? 0 : user.Group.Permissions);

                    UserShops = new List<UserShop>();
                    UserShops.Add(new UserShop { AARShopCode = user?.AARShopCode ?? aarShopCode, GroupName = user == null ? null : user.GroupName, Permissions = (Permission)(user == null ? 0 : user.Group.Permissions) });

                    if (user != null && user.User_Shops.Any()) {
                        foreach (var shop in user.User_Shops) {

                            if (UserShops.All(x => x.AARShopCode != shop.AARShopCode)) {
                                UserShops.Add(new UserShop { AARShopCode = shop.AARShopCode, GroupName = shop.GroupName, Permissions = (Permission)shop.Group.Permissions });

                            }
                        }

                    }

                    if (aarShopCode != null) {

                        if (UserShops.Any(x => x.AARShopCode == aarShopCode)) {
                            GroupName = UserShops.First(x => x.AARShopCode == aarShopCode).GroupName;
                            AARShopCode = UserShops.First(x => x.AARShopCode == aarShopCode).AARShopCode;
                            UserPermissions = UserShops.First(x => x.AARShopCode == aarShopCode).Permissions;
                        } else {
                            OnLoginFailed("User does not have permissions for this shop.");
                            return false;
                        }
                    }
                    OnLoginOccurred();
                    return true;
                }
        }

        /// <summary>
        /// Authenticates user with user database 
        /// </summary>
        /// <param name="username">The username requested for login</param>
        /// <param name="password">The password requested for login</param>
        /// <param name="aarShopCode">The AAR shop code requested for login</param>
        /// <param name="shift">The current shift the user is running</param>
        /// <returns>True if login is successful, otherwise false</returns>
        public static bool Login(string username, string password, string aarShopCode, short shift) {
           
               //store password temporarily to be used in changing shops
               _password = password;
               using (LORRANIA6Entities context = Database.getEntities()) {


                   User user = null;

                   //open connection
                   try
                   {
                       if (context.Database.Connection.State != ConnectionState.Open)
                       {
                           context.Database.Connection.Open();
                       }
                   }
                   catch
                   {
                       OnLoginFailed("Database connection failed.");
                       return false;
                   }

                   //If user doesn't exist
                    try {
                    user = context.Users.Find(username);

                        } catch {
                        OnLoginFailed("Could not retrieve users from database.");
                        return false;
                    }
                   if (user == null)
                   {
                       OnLoginFailed("Invalid Username/Password combination.");
                       return false;
                   }
                    
                   //If the account is disabled direct user to contact administrator
                   if (user.AccountDisabled) {
                       OnLoginFailed("User account is disabled. See administrator for assistance.");
                       return false;
                   }

                    string passwordHash = password == null ? null : HashPassword(password).ToUpperInvariant();
                   //If password is null and user's stored password is null or empty, OR hashed password matches the stored password
                   if ((!String.IsNullOrEmpty(passwordHash) || !String.IsNullOrEmpty(user.Password))
                      &&
                       !String.Equals(passwordHash, user.Password?.ToUpperInvariant())
                   ) {
                       OnLoginFailed("Invalid Username/Password combination.");
                       return false;
                   }
                   Username = user.Name;
                   FullName = user.FullName;
                   Shift = shift;
                   Description = user.Description;
                   PasswordChangeRequired = user.PasswordChangeRequired || String.IsNullOrWhiteSpace(user.Password);
                   AccountDisabled = user.AccountDisabled;
                   GroupName = user.GroupName;
                   AARShopCode = user.AARShopCode;
                   UserPermissions = (Permission)user.Group.Permissions;

                   UserShops = new List<UserShop>();
                   UserShops.Add(new UserShop { AARShopCode = user.AARShopCode, GroupName = user.GroupName, Permissions = (Permission)user.Group.Permissions });

                   if (user.User_Shops.Any()) {
                       foreach (var shop in user.User_Shops) {

                           if (UserShops.All(x => x.AARShopCode != shop.AARShopCode)) {
                               UserShops.Add(new UserShop { AARShopCode = shop.AARShopCode, GroupName = shop.GroupName, Permissions = (Permission)shop.Group.Permissions });

                           }
                       }
                   }

                   if (aarShopCode != null) {

                       if (UserShops.Any(x => x.AARShopCode == aarShopCode)) {
                           GroupName = UserShops.First(x => x.AARShopCode == aarShopCode).GroupName;
                           AARShopCode = UserShops.First(x => x.AARShopCode == aarShopCode).AARShopCode;
                           UserPermissions = UserShops.First(x => x.AARShopCode == aarShopCode).Permissions;
                       } else {
                           OnLoginFailed("User does not have permissions for this shop.");
                           return false;
                       }
                   }
                   OnLoginOccurred();
                   return true;
               }
        }

       

        /// <summary>
        /// Hashes a string using SHA-1
        /// </summary>
        public static string HashPassword(string unhashedPassword) {
            if (unhashedPassword=="") return "";
            
            byte[] unhashedPasswordBytes = Encoding.UTF8.GetBytes(unhashedPassword);
            SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
            
            //.Replace("-", "") is added to remove the hyphens that appear between the bytes of the hash.

            return BitConverter.ToString(sha1.ComputeHash(unhashedPasswordBytes)).Replace("-", "");
                
        }

        /// <summary>
        /// Logs the current user off and clears user and shift information
        /// </summary>
        /// <returns>Always returns True</returns>
        public static bool Logout() {
            

            //Resets users
            Username = "";
            GroupName = "";
            Shift = 0;
            UserPermissions = Permission.None;

            OnLogoutOccurred(new LogoutEventArgs());

           
           
            return true;
        }

        /// <summary>
        /// Logs the current user back in with the given shop
        /// </summary>
        /// <param name="aarShopCode">The AAR shop code requested for login</param>
        /// <returns>Always returns True</returns>
        public static bool ChangeShop(string aarShopCode) {
            
            OnLogoutOccurred(new LogoutEventArgs(true));
            //logs user back in with new shop
            Login(Username,_password, aarShopCode, Shift);
            return true;
        }

        /// <summary>
        /// Checks if the current user has the given permission
        /// </summary>
        /// <param name="permission">Permission to check for</param>
        /// <returns>The value indicating whether the current user has the given permission</returns>
        public static bool HasPermission(Permission permission) {
            return HasPermission(UserPermissions, permission);
        }
        /// <summary>
        /// Checks if the given Permission instance has the given permission
        /// </summary>
        /// <param name="userPermissions">A group of permissions to check against</param>
        /// <param name="permission">The permission to check for</param>
        /// <returns>The value indicating whether the userPermissions object has the given permission</returns>
        public static bool HasPermission(Permission userPermissions, Permission permission) {
            //If permission is all then a user will need permissions to all groups
            if (permission == Permission.All)
                return (userPermissions & permission) == permission;
            //Otherwise just one group ORed together will provide permission
            else
                return (userPermissions & permission) != 0;
        }

        /// <summary>
        /// Raises the LoginOccurred event
        /// </summary>
        private static void OnLoginOccurred() {
            if (LoginOccurred != null) {
                LoginOccurred(null, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Raises the LoginFailed event with the specified message.
        /// </summary>
        /// <param name="message">The message to send to the LoginFailed event</param>
        private static void OnLoginFailed(string message) {
            if (LoginFailed != null) {
                LoginFailed(null, new LoginFailedEventArgs(message));
            }
        }
        /// <summary>
        /// Raises the LogoutOccurred event with the given event arguments.
        /// </summary>
        private static void OnLogoutOccurred(LogoutEventArgs e) {
            if (LogoutOccurred != null) {
                LogoutOccurred(null, e);
            }
        }
        /// <summary>
        /// Raises the BackdoorLoginOccurred event with the given event arguments.
        /// </summary>
        /// <param name="e"></param>
        private static void OnBackdoorLoginOccurred(EventArgs e) {
            if (BackdoorLoginOccurred != null) {
                BackdoorLoginOccurred(null, e);
            }
        }
      
    }

    public struct UserShop {
        public string AARShopCode;
        public string GroupName;
        public Permission Permissions;
    }

}
