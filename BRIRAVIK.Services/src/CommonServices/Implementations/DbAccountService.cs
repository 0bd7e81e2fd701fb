/*
 * Reads and writes accounts and their locations, opening a fresh context from
 * Database.getEntities() in each public method and doing all work inside that using block. The
 * read methods build a filtered IQueryable and pass it to CreateAccountViewModel, which orders it
 * by name, runs it while the context is still open and maps each row to an AccountViewModel with
 * its location list. SaveAccount inserts or updates an account and its locations, and the delete
 * methods remove rows; all writes save under CurrentUser.Username. Account type is stored as Int16
 * and cast to and from AccountType.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using BRIRAVIK.Data;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Services.Services.Interfaces;
using System.Linq.Expressions;
using BRIRAVIK.Security;

namespace BRIRAVIK.Services.CommonServices.Implementations
{
	public class DbAccountService : IAccountService
	{
		public IEnumerable<AccountViewModel> GetAccounts(string aarShopCode, AccountType? accountType, bool includeDisabled = false)
		{
			using (var db = Database.getEntities())
			{
				// When includeDisabled is true the Enabled test passes for every row, and a null
				// accountType matches every type; includeDisabled is also passed on so disabled
				// locations are kept.
				var accounts = db.Accounts.Where(c => c.AARShopCode == aarShopCode && (c.Enabled || includeDisabled) && (accountType == null || c.AccountType == (Int16)accountType.Value));
				// The result is a materialized list, so callers can enumerate it after the context
				// is disposed.
				return CreateAccountViewModel(accounts, includeDisabled);				
			}
		}

		public AccountViewModel GetAccount(Guid id)
		{
			using (var db = Database.getEntities())
			{
				var accounts = from c in db.Accounts
							   where c.ID == id
							   select c;

				// Returns null when no account has this id.
				return CreateAccountViewModel(accounts).FirstOrDefault();
			}
		}
		public string GetAccountName(Guid id)
		{
			using (var db = Database.getEntities())
			{
				var accounts = from c in db.Accounts
							   where c.ID == id
							   select c;

				return CreateAccountViewModel(accounts).FirstOrDefault().Name;
			}
		}
		/// <summary>
		/// Must run while the context behind accounts is open, because the first ToList executes
		/// the query. The first stage projects into an anonymous type; the second does the
		/// AccountType cast and wraps the locations in an ObservableCollection on objects already
		/// in memory.
		/// </summary>
		private List<AccountViewModel> CreateAccountViewModel(IQueryable<Account> accounts, bool includeDisabled = false)
		{
			accounts = accounts.OrderBy(c => c.Name);
			var list = (from c in accounts
						select new
						{
							Id = c.ID,
							AarShopCode=c.AARShopCode,
							AccountNumber=c.AccountNumber,
							AccountType = c.AccountType,
							Enabled = c.Enabled,
							Name = c.Name,
							Address = c.Address,
							City = c.City,
							State = c.State,
							ZIP = c.ZIP,
							Phone = c.Phone,
							Email = c.EmailAddress,
							PointOfContact = c.Contact,
							InUse = (from l in c.AccountLocations where l.Shipments.Any() select l).Any() || c.Shipments.Any() || c.WorkOrders.Any(),
							Locations = (from l in c.AccountLocations where l.Enabled || includeDisabled orderby l.Name select new AccountLocationViewModel()
							{
								Id = l.ID,
								AccountId = l.AccountId,
								Name = l.Name,
								Address = l.Address,
								City = l.City,
								State = l.State,
								ZIP = l.ZIP,
								PointOfContact = l.Contact,
								Email = l.EmailAddress,
								Phone = l.Phone,
								Enabled = l.Enabled,
								InUse = l.Shipments.Any()
							}).ToList()
						}).ToList();

			return
				(from c in list
				 select new AccountViewModel()
				{
					Id = c.Id,
					AarShopCode = c.AarShopCode,
					Enabled = c.Enabled,
					AccountType = (AccountType)c.AccountType,
					AccountNumber = c.AccountNumber,
					Name = c.Name,
					Address = c.Address,
					City = c.City,
					State = c.State,
					ZIP = c.ZIP,
					Phone = c.Phone,
					Email = c.Email,
					PointOfContact = c.PointOfContact,
					InUse = c.InUse,
					Locations = new System.Collections.ObjectModel.ObservableCollection<AccountLocationViewModel>(c.Locations)
				}).ToList();
		}

		public AccountViewModel GetAccountByNumber(AccountType type, string number)
		{
			using (var db = Database.getEntities())
			{
				var accounts = from c in db.Accounts
							   where c.AccountType == ((Int16)type) && c.AccountNumber == number
							   select c;

				return CreateAccountViewModel(accounts).FirstOrDefault();
			}
		}
		public void SaveAccount(AccountViewModel account)
		{
			using (var db = Database.getEntities())
			{
				// The Guid.Empty check means an empty id never matches, so a view model with
				// Guid.Empty always creates a new account.
				var dbAccount = (from c in db.Accounts where c.ID == account.Id && account.Id != Guid.Empty select c).FirstOrDefault();
				if (dbAccount ==null)
				{
					// AARShopCode and AccountType are set only when the account is created;
					// updating an existing account leaves them unchanged.
					dbAccount = new Account()
					{
						AARShopCode = account.AarShopCode,
						AccountType = (Int16)account.AccountType
					};
					dbAccount.AccountLocations = new List<AccountLocation>();
					db.Accounts.Add(dbAccount);
				}
				dbAccount.AccountNumber = account.AccountNumber;
				dbAccount.Enabled = account.Enabled;
				dbAccount.Name = account.Name;
				dbAccount.Address = account.Address;
				dbAccount.City = account.City;
				dbAccount.State = account.State;
				dbAccount.ZIP = account.ZIP;
				dbAccount.Phone = account.Phone;
				dbAccount.EmailAddress = account.Email;
				dbAccount.Contact = account.PointOfContact;

                if (account.Locations != null)
				{
					//	Add all new locations/train
					foreach (var location in account.Locations.ToList())
					{
						// A location whose id is not among this account's locations, including
						// Guid.Empty, becomes a new row. Locations absent from the view model are
						// left in place; DeleteLocation removes them.
						var l = (from x in dbAccount.AccountLocations where x.ID == location.Id select x).FirstOrDefault();
						if(l == null)
						{
							l = new AccountLocation();
							dbAccount.AccountLocations.Add(l);
						}
						l.Name = location.Name;
						l.Address = location.Address;
						l.City = location.City;
						l.State = location.State;
						l.ZIP = location.ZIP;
						l.Phone = location.Phone;
						l.EmailAddress = location.Email;
						l.Enabled = location.Enabled;
						l.Contact = location.PointOfContact;
					}

					// Saved first, so a new account and its new locations carry the IDs the
					// database gave them.
					db.SaveChanges(CurrentUser.Username);
					// Writes the stored id back into the caller's view model.
					account.Id = dbAccount.ID;

					//	get ids of new locations
					foreach(var location in account.Locations.Where(l=>l.Id == Guid.Empty).ToList())
					{
						// New locations are matched by name: if two new locations are both named
						// "Yard", both receive the first match's ID, and a name with no match
						// stays Guid.Empty.
						location.Id = (dbAccount.AccountLocations.Where(x => x.Name == location.Name).FirstOrDefault()?.ID) ?? Guid.Empty;
					}
                }

				// When Locations is null, this is the only save.
				db.SaveChanges(CurrentUser.Username);
			}
		}
		public IEnumerable<Customer> GetCustomers(string aarShopCode, bool includeDisabled = false)
		{
			using (var db = Database.getEntities())
			{
				// Only Customer-type accounts match, and only the four projected fields are
				// loaded.
				var accounts = from c in db.Accounts
							   where c.AARShopCode == aarShopCode && (includeDisabled || c.Enabled) && c.AccountType == (int)AccountType.Customer
							   select new Customer
							   {
								   Id = c.ID,
								   Name = c.Name,
								   AccountNumber = c.AccountNumber,
								   AccountType=(AccountType)c.AccountType
							   };
				var list = accounts.ToList();
				return list;
			}
		}
		public Customer GetCustomer(Guid customerId)
		{
			using (var db=Database.getEntities())
			{
				var accounts = from c in db.Accounts
							   where c.ID == customerId
							   select new Customer
							   {
								   Id = c.ID,
								   Name = c.Name,
								   AccountNumber = c.AccountNumber,
								   AccountType = (AccountType)c.AccountType
							   };
				// Has no type filter, so an account of any type is returned as a Customer; null if
				// the id is unknown.
				var list = accounts.FirstOrDefault();
				return list;
			}
		}
		public void DeleteAccount(Guid id)
		{
			using (var db = Database.getEntities())
			{
				var account = (from c in db.Accounts where c.ID == id select c).FirstOrDefault();
				if (account == null)
					return;

				//	delete locations
				foreach (var l in account.AccountLocations.ToList())
				{
					account.AccountLocations.Remove(l);
					db.AccountLocations.Remove(l);
				}
				db.Accounts.Remove(account);
				
				db.SaveChanges(CurrentUser.Username);
			}
		}

		public void DeleteLocation(Guid customerId, Guid locationId)
		{
			using (var db=Database.getEntities())
			{
				// Matching on both ids means a location id belonging to a different account is
				// ignored.
				var location = (from l in db.AccountLocations where l.AccountId == customerId && l.ID == locationId select l).FirstOrDefault();
				if(location == null)
				return;

				db.AccountLocations.Remove(location);
				db.SaveChanges(CurrentUser.Username);
			}
		}

		public bool AccountInUse(Guid id)
		{
			using (var db = Database.getEntities())
			{
				var dbAccount = (from c in db.Accounts where c.ID == id select c).FirstOrDefault();
				// An unknown id counts as not in use.
				if (dbAccount == null)
					return false;
				return dbAccount.AccountLocations.Any(l => l.Shipments.Any()) || dbAccount.Shipments.Any() || dbAccount.WorkOrders.Any();
			}
		}
	}
}
