/*
 * Describes one shop by its AARShopCode, name, report name, address, SPLC and performer code, and
 * holds collections of the records tied to it, covering machines and scanners, users with their
 * preferences and settings, element rules, inventory, calibrations, inspections, mount and demount
 * data, work orders, accounts, shipping, shifts, configurations, business rules, component types
 * and recalls. The constructor gives every collection an empty set, so code can add to or
 * enumerate any of them on a new Shop without a null check. Assigning a different collection to a
 * property replaces that set for this object.
 */
namespace BRIRAVIK.Data
{
    using System.Collections.Generic;
    
    public partial class Shop
    {
        /// <summary>
        /// Each collection is a HashSet, which ignores an Add of an object it already holds, so
        /// adding the same record twice leaves one copy.
        /// </summary>
        public Shop()
        {
            this.BarcodeScanners = new HashSet<BarcodeScanner>();
            this.ElementDefaults = new HashSet<ElementDefault>();
            this.ElementLookups = new HashSet<ElementLookup>();
            this.ElementValidations = new HashSet<ElementValidation>();
            this.Machines = new HashSet<Machine>();
            this.Preferences = new HashSet<Preference>();
            this.Settings = new HashSet<Setting>();
            this.Users = new HashSet<User>();
            this.ComponentInventories = new HashSet<ComponentInventory>();
            this.Calibrations = new HashSet<Calibration>();
            this.ElementRequirements = new HashSet<ElementRequirement>();
            this.ElementRequirement_Machines = new HashSet<ElementRequirement_Machines>();
            this.ElementDescriptions = new HashSet<ElementDescription>();
            this.ShippingCarriers = new HashSet<ShippingCarrier>();
            this.AssemblyInspections = new HashSet<AssemblyInspection>();
            this.ComponentInspectionElements = new HashSet<ComponentInspectionElement>();
            this.ComponentInspections = new HashSet<ComponentInspection>();
            this.DemountDatas = new HashSet<DemountData>();
            this.MountDatas = new HashSet<MountData>();
            this.WorkOrders = new HashSet<WorkOrder>();
            this.Accounts = new HashSet<Account>();
            this.Shipments = new HashSet<Shipment>();
            this.MachineInspections = new HashSet<MachineInspection>();
            this.Shifts = new HashSet<Shift>();
            this.AssemblyConfigurations = new HashSet<AssemblyConfiguration>();
            this.ComponentBusinessRules = new HashSet<ComponentBusinessRule>();
            this.ComponentTypes = new HashSet<ComponentType>();
            this.Recalls = new HashSet<Recall>();
        }
    
        /// <summary>
        /// Records such as User, Shift and Shipment carry a shop code field alongside their Shop
        /// reference, so the two should name the same shop.
        /// </summary>
        public string AARShopCode { get; set; }
        public string ShopName { get; set; }
        public string ReportName { get; set; }
        /// <summary>
        /// The address is one free-form string, not split into parts.
        /// </summary>
        public string ShopAddress { get; set; }
        /// <summary>
        /// SPLC and PerformerCode are plain strings with no format checks in this class.
        /// </summary>
        public string SPLC { get; set; }
        public string PerformerCode { get; set; }
    
        public virtual ICollection<BarcodeScanner> BarcodeScanners { get; set; }
        public virtual ICollection<ElementDefault> ElementDefaults { get; set; }
        public virtual ICollection<ElementLookup> ElementLookups { get; set; }
        public virtual ICollection<ElementValidation> ElementValidations { get; set; }
        public virtual ICollection<Machine> Machines { get; set; }
        public virtual ICollection<Preference> Preferences { get; set; }
        public virtual ICollection<Setting> Settings { get; set; }
        public virtual ICollection<User> Users { get; set; }
        public virtual ICollection<ComponentInventory> ComponentInventories { get; set; }
        public virtual ICollection<Calibration> Calibrations { get; set; }
        public virtual ICollection<ElementRequirement> ElementRequirements { get; set; }
        public virtual ICollection<ElementRequirement_Machines> ElementRequirement_Machines { get; set; }
        public virtual ICollection<ElementDescription> ElementDescriptions { get; set; }
        public virtual ICollection<ShippingCarrier> ShippingCarriers { get; set; }
        public virtual ICollection<AssemblyInspection> AssemblyInspections { get; set; }
        public virtual ICollection<ComponentInspectionElement> ComponentInspectionElements { get; set; }
        public virtual ICollection<ComponentInspection> ComponentInspections { get; set; }
        /// <summary>
        /// MountData also holds its own DemountDatas, so a demount record can be reached both from
        /// the shop and from its mount.
        /// </summary>
        public virtual ICollection<DemountData> DemountDatas { get; set; }
        public virtual ICollection<MountData> MountDatas { get; set; }
        public virtual ICollection<WorkOrder> WorkOrders { get; set; }
        public virtual ICollection<Account> Accounts { get; set; }
        public virtual ICollection<Shipment> Shipments { get; set; }
        public virtual ICollection<MachineInspection> MachineInspections { get; set; }
        public virtual ICollection<Shift> Shifts { get; set; }
        public virtual ICollection<AssemblyConfiguration> AssemblyConfigurations { get; set; }
        public virtual ICollection<ComponentBusinessRule> ComponentBusinessRules { get; set; }
        public virtual ICollection<ComponentType> ComponentTypes { get; set; }
        public virtual ICollection<Recall> Recalls { get; set; }
    }
}
