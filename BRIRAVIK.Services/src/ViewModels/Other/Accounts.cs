using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace BRIRAVIK.Services.ViewModels
{
    /// <summary>
    /// An account of the shop (a customer) with its contact details and locations.
    /// </summary>
    public class AccountViewModel
    {
        /// <summary>
        /// Guid.Empty until the account is saved.
        /// </summary>
        public Guid Id { get; set; }

        public string AarShopCode { get; set; }

        public AccountType AccountType { get; set; }

        public string AccountNumber { get; set; }

        public bool Enabled { get; set; }

        public string Name { get; set; }

        public string Address { get; set; }

        public string City { get; set; }

        public string State { get; set; }

        public string ZIP { get; set; }

        public string Phone { get; set; }

        public string Email { get; set; }

        public string PointOfContact { get; set; }

        /// <summary>
        /// True when shipments or work orders name the account, which then can't be deleted.
        /// </summary>
        public bool InUse { get; set; }

        public ObservableCollection<AccountLocationViewModel> Locations { get; set; }
    }

    /// <summary>
    /// A place of an account that shipments go to or come from.
    /// </summary>
    public class AccountLocationViewModel
    {
        /// <summary>
        /// Guid.Empty until the location is saved.
        /// </summary>
        public Guid Id { get; set; }

        public Guid AccountId { get; set; }

        public string Name { get; set; }

        public string Address { get; set; }

        public string City { get; set; }

        public string State { get; set; }

        public string ZIP { get; set; }

        public string Phone { get; set; }

        public string Email { get; set; }

        public string PointOfContact { get; set; }

        public bool Enabled { get; set; }

        public bool InUse { get; set; }
    }

    /// <summary>
    /// Stored as a short in Account.AccountType.
    /// </summary>
    public enum AccountType : short
    {
        Customer = 0
    }

    /// <summary>
    /// The account a component belongs to, as components and searches name it.
    /// </summary>
    public class Customer
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string AccountNumber { get; set; }

        public AccountType AccountType { get; set; }

        /// <summary>
        /// The name, as exports and lists write the customer.
        /// </summary>
        public override string ToString() => Name;
    }

    /// <summary>
    /// A place components are kept in (a yard, a rack...), for the component types and machines it
    /// serves, with the statuses a component can have there.
    /// </summary>
    public class LocationViewModel
    {
        /// <summary>
        /// Null until the location is saved.
        /// </summary>
        public int? LocationId { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string Configuration { get; set; }

        public bool Inactive { get; set; }

        /// <summary>
        /// The component types it serves, comma-separated.
        /// </summary>
        public string ComponentTypeName { get; set; }

        public List<string> AvailableStatuses { get; set; } = new List<string>();

        public List<Machine> Machines { get; set; } = new List<Machine>();
    }
}
