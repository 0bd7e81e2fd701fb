using System.Collections.Generic;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services.Search
{
    /// <summary>
    /// Searches for the items of one customer account.
    /// </summary>
    public class CustomerSearchContext : SearchContext
    {
        private Customer _searchCustomer;

        public CustomerSearchContext(List<Customer> availableCustomers)
        {
            AvailableCustomers = availableCustomers;
        }

        public List<Customer> AvailableCustomers { get; set; }

        public Customer SearchCustomer
        {
            get { return _searchCustomer; }
            set
            {
                // Setting the same customer again raises no change.
                if (Equals(_searchCustomer, value)) return;
                _searchCustomer = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Shows only the customer's name. With none chosen, the text ends after the colon.
        /// </summary>
        public override string AsString => $"{Name}: {SearchCustomer?.Name}";
    }
}
