using System;
using System.Collections.Generic;
using BRIRAVIK.Data;
using BRIRAVIK.Security;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.ViewModels
{
    /// <summary>
    /// A user with the shops they may work in and their group in each.
    /// </summary>
    public class UserViewModel
    {
        public string Name { get; set; }

        public string FullName { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// A new password to store; the stored one is never read back (PasswordExists tells whether
        /// there is one).
        /// </summary>
        public string Password { get; set; }

        public bool PasswordExists { get; set; }

        public bool AccountDisabled { get; set; }

        public bool PasswordChangeRequired { get; set; }

        /// <summary>
        /// The home shop.
        /// </summary>
        public string ShopCode { get; set; }

        public string ShopName { get; set; }

        public string GroupName { get; set; }

        public string Email { get; set; }

        public List<UserShopViewModel> UserShopPermissions { get; set; } = new List<UserShopViewModel>();
    }
}

namespace BRIRAVIK.Services.ViewModels
{
    /// <summary>
    /// A user's access to one shop: the group they are in there.
    /// </summary>
    public class UserShopViewModel
    {
        public string ShopCode { get; set; }

        public string ShopName { get; set; }

        public string GroupName { get; set; }

        public bool IsHomeShop { get; set; }
    }

    /// <summary>
    /// A group and the permissions its users have.
    /// </summary>
    public class GroupDetailsViewModel
    {
        public GroupDetailsViewModel(string name, Permission permission)
        {
            Name = name;
            Permission = permission;
        }

        public string Name { get; set; }

        public Permission Permission { get; set; }
    }

    /// <summary>
    /// A permission as the expression editor offers it.
    /// </summary>
    public class PermissionViewModel
    {
        public string Name { get; set; }

        public Permission Permission { get; set; }
    }

    /// <summary>
    /// A shop as the expression editor offers it.
    /// </summary>
    public class ShopViewModel
    {
        public string ShopCode { get; set; }

        public string ShopName { get; set; }
    }

    /// <summary>
    /// A shop's number of licences of one type, for a machine or (MachineId 0) the whole shop.
    /// Serializable: licence requests are sent as a file.
    /// </summary>
    [Serializable]
    public class LicenseViewModel
    {
        public LicenseType LicenseType { get; set; }

        public string ShopCode { get; set; }

        public short MachineId { get; set; }

        public int LicenseQuantity { get; set; }
    }

    /// <summary>
    /// A XAML view that a shop designs for an application (e.g. a machine inspection screen).
    /// </summary>
    public class CustomViewViewModel
    {
        public string Name { get; set; }

        public string ApplicationName { get; set; }

        public string XamlData { get; set; }

        /// <summary>
        /// The inspection definition the view shows, for inspection views.
        /// </summary>
        public string InspectionDefinitionName { get; set; }
    }

    /// <summary>
    /// The progress of a long job as its dialog shows it; Close closes the dialog.
    /// </summary>
    public class ProgressViewModel : ViewModelBase, ICloseable
    {
        private string _message;
        private double _value;

        public ProgressViewModel(string message, double minimum, double maximum, double step)
        {
            _message = message;
            Minimum = minimum;
            Maximum = maximum;
            Step = step;
            _value = minimum;
        }

        public event EventHandler<bool?> OnCloseDialog;

        public string Message { get => _message; set => SetProperty(ref _message, value); }

        public double Value { get => _value; set => SetProperty(ref _value, value); }

        public double Minimum { get; }

        public double Maximum { get; }

        public double Step { get; }

        public void Close()
        {
            OnCloseDialog?.Invoke(this, true);
        }
    }

    /// <summary>
    /// A work order of the shop: what to make for which account, and how far it is.
    /// </summary>
    public class WorkOrder
    {
        /// <summary>
        /// Null until the work order is saved.
        /// </summary>
        public Guid? Id { get; set; }

        public string AarShopCode { get; set; }

        public WorkOrderStatus Status { get; set; }

        public Guid AccountId { get; set; }

        public string AccountName { get; set; }

        public string Description { get; set; }

        public string PartNumber { get; set; }

        public int? DesiredTotal { get; set; }

        /// <summary>
        /// The number of assemblies on the work order.
        /// </summary>
        public int CurrentQuantity { get; set; }

        /// <summary>
        /// The highest sequence number given on the work order (0 when it has none).
        /// </summary>
        public int LastSequence { get; set; }

        public DateTimeOffset? StartDate { get; set; }

        public DateTimeOffset? DueDate { get; set; }

        public DateTimeOffset? EndDate { get; set; }
    }

    public enum WorkOrderType
    {
        Maintenance
    }
}
