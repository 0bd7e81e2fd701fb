using System;
using System.Collections.Generic;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services.Services.Interfaces
{
    /// <summary>
    /// Accounts (customers and their locations).
    /// </summary>
    public interface IAccountService
    {
        IEnumerable<AccountViewModel> GetAccounts(string aarShopCode, AccountType? accountType, bool includeDisabled = false);
        AccountViewModel GetAccount(Guid id);
        string GetAccountName(Guid id);
        /// <summary>
        /// Looks up by type and number, without a shop code.
        /// </summary>
        AccountViewModel GetAccountByNumber(AccountType type, string number);
        void SaveAccount(AccountViewModel account);
        /// <summary>
        /// includeDisabled defaults to false here, as in GetAccounts.
        /// </summary>
        IEnumerable<Customer> GetCustomers(string aarShopCode, bool includeDisabled = false);
        Customer GetCustomer(Guid customerId);
        void DeleteAccount(Guid id);
        /// <summary>
        /// A location is addressed by its customer's id together with its own id.
        /// </summary>
        void DeleteLocation(Guid customerId, Guid locationId);
        bool AccountInUse(Guid id);
    }
}
