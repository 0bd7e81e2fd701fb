using System.Collections.Generic;
using BRIRAVIK.Security;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.ViewModels;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// Users and groups with their permissions.
    /// </summary>
    public interface IUserService
    {
        List<UserViewModel> GetUsers();
        IEnumerable<string> GetUserNames();
        IEnumerable<string> GetUserGroupNames();
        IEnumerable<string> GetUsersByShop(string aarShopCode);
        IEnumerable<string> GetUsersByGroup(string groupName);
        IEnumerable<UserShopViewModel> GetUsersShopAccess();
        UserViewModel GetUser(string userName);
        /// <summary>
        /// Find by name alone, or by name and password, and optionally by shop.
        /// </summary>
        UserViewModel GetUser(string userName, string password);
        UserViewModel GetUser(string userName, string password, string aarShopCode);
        /// <summary>
        /// Takes a password that is already hashed, unlike the GetUser overloads above.
        /// </summary>
        UserViewModel GetUserWithHashedPassword(string userName, string hashedPassword);
        void UpdateUser(UserViewModel user);
        void CreateUser(UserViewModel user);
        void DeleteUser(UserViewModel user);
        List<GroupDetailsViewModel> GetGroups();
        /// <summary>
        /// Groups are saved by name with one Permission value.
        /// </summary>
        void SaveGroup(string name, Permission permission);
        bool DeleteGroup(string name);
    }
}
