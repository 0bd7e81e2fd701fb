/*
 * Defines the 64-bit set of permission flags and an attribute that gives each flag readable text
 * and a display group. Each named permission occupies one bit of a ulong, so a user's rights are
 * held as a single number and combined with bitwise OR. The login code casts a group's stored
 * Permissions number straight to this enum, and HasPermission tests a request against it with
 * bitwise AND. The attribute carries only descriptive metadata and does not change the values or
 * the checks.
 */
using System;

namespace BRIRAVIK.Security
{

    /// <summary>
    /// Metadata attached to Permission members; Description is the human-readable text for a flag
    /// and Group names the category it is shown under.
    /// </summary>
    public class PermissionDescriptionAttribute : Attribute {


        #region Properties

        /// <summary>
        /// The category comes from this string, not from where a member is declared in the enum, so
        /// members sharing the same Group text belong together wherever they sit.
        /// </summary>
        public string Group { get; set; }
        public string Description { get; set; }
        public string Tags { get; set; }
        #endregion

    }

    /// <summary>
    /// Flags lets values be combined and rendered as lists of names. The ulong base is required
    /// because the top bits exceed a signed long: StationSetup is 2^63 = 9223372036854775808 and
    /// All is 2^64 - 1. Every bit from 0 to 63 is given to exactly one member, so there is no free
    /// bit left for another permission within this layout.
    /// </summary>
    [FlagsAttribute]
    public enum Permission : ulong {
        //default (not signed in)
        None = 0,


        /// <summary>
        /// General Category
        /// </summary>
        [PermissionDescription(Description = "Exit application", Group = "General")]
        ExitApplication = 1,
        /// <summary>
        /// Each value is a single power of two (here 2^1), so a group holding ExitApplication and
        /// ManageConnectionSettings stores 1 | 2 = 3.
        /// </summary>
        [PermissionDescription(Description = "Change database settings", Group = "General")]
        ManageConnectionSettings = 2,
        [PermissionDescription(Description = "Calibrate pressure/distance/outputs", Group = "General")]
        CalibrateMachine = 4,
        /// <summary>
        /// ManageAccounts is bit 15 (32768) and ManageBarcodeScanners is bit 21; members of one
        /// category are scattered across the bit range, so a bit's position says nothing about its
        /// category.
        /// </summary>
        [PermissionDescription(Description = "Add/edit customers", Group = "General")]
        ManageAccounts = 32768,
        [PermissionDescription(Description = "Create/edit/remove scanners and barcode labels", Group = "General")]
        ManageBarcodeScanners = 2097152,

        /// <summary>
        /// Components Category
        /// </summary>
        [PermissionDescription(Description = "Add components to an assembly", Group = "Components")]
        CreateComponent = 8,
        [PermissionDescription(Description = "Edit assembly/component and/or inspection data", Group = "Components")]
        UpdateComponent = 16,
        [PermissionDescription(Description = "Delete a component", Group = "Components")]
        DeleteComponent = 32,
        [PermissionDescription(Description = "Access Assembly Builder and make modifications", Group = "Components")]
        EditAssemblyConfigurations = 128,
        [PermissionDescription(Description = "Demount a mounted component", Group = "Components")]
        DemountComponent = 256,
        /// <summary>
        /// AcknowledgeMisfits (2^18) and ManageComponentTypes (2^19) share the Components group
        /// with CreateComponent (2^3); no member stands for a whole category, so a check covering
        /// several must OR the individual flags together.
        /// </summary>
        [PermissionDescription(Description = "Acknowledge misfits", Group = "Components")]
        AcknowledgeMisfits = 262144,
        [PermissionDescription(Description = "Add/modify component types (including dispositions, business rules, elements, configuration,etc)", Group = "Components")]
        ManageComponentTypes = 524288,
        [PermissionDescription(Description = "Acknowledge/release recalls", Group = "Components")]
        AcknowledgeRecalls = 4194304,
        /// <summary>
        /// OverrideErrors is bit 42. Because group permissions are stored as a number and cast to
        /// this enum, changing any member's value would grant or revoke different rights for every
        /// existing group.
        /// </summary>
        [PermissionDescription(Description = "Save an assembly or component even if they have errors", Group = "Components")]
        OverrideErrors = 4398046511104,



        /// <summary>
        /// Charts Category
        /// </summary>
        [PermissionDescription(Description = "Review mounting charts", Group = "Charts")]
        ReviewCharts = 64,
        /// <summary>
        /// UnReviewCharts (2^20) is separate from ReviewCharts (2^6); a single-flag HasPermission
        /// check passes only if that exact bit is set, so holding ReviewCharts does not imply this
        /// one.
        /// </summary>
        [PermissionDescription(Description = "Clear all reviewers.  Users with just ReviewCharts permission can still remove reviews but only the ones they made themselves", Group = "Charts")]
        UnReviewCharts = 1048576,


        /// <summary>
        /// Shipment Category
        /// </summary>
        [PermissionDescription(Description = "Mark shipments as reviewed", Group = "Shipments")]
        ReviewShipments = 512,
        [PermissionDescription(Description = "Create/edit/remove shipments", Group = "Shipments")]
        ManageShipments = 1024,


        /// <summary>
        /// Work Orders Category
        /// </summary>
        [PermissionDescription(Description = "Close work orders", Group = "Work Orders")]
        CloseWorkOrders = 2048,
        [PermissionDescription(Description = "Create/edit/remove work orders", Group = "Work Orders")]
        ManageWorkOrders = 4096,

        /// <summary>
        /// Registration/Association Category
        /// </summary>
        [PermissionDescription(Description = "Submit registration (create/modify/request)", Group = "Registration/Association")]
        SubmitRegistration = 8192,
        [PermissionDescription(Description = "Delete registration", Group = "Registration/Association")]
        DeleteRegistration = 16384,
        [PermissionDescription(Description = "Submit association (create/modify/request)", Group = "Registration/Association")]
        SubmitAssociation = 1099511627776,
        [PermissionDescription(Description = "Delete association", Group = "Registration/Association")]
        NullifyAssociation = 2199023255552,

        /// <summary>
        /// Elements Category
        /// </summary>
        [PermissionDescription(Description = "Create/edit/remove element definitions", Group = "Elements")]
        ManageElementDescriptions = 65536,
        [PermissionDescription(Description = "Edit element lookups and scrap reasons", Group = "Elements")]
        ManageLookups = 131072,

        /// <summary>
        /// Settings Category
        /// </summary>
        [PermissionDescription(Description = "Override preferences set by the group or global", Group = "Settings")]
        ManageUserPreferences = 16777216,
        [PermissionDescription(Description = "Manage group preferences", Group = "Settings")]
        ManageGroupPreferences = 33554432,
        [PermissionDescription(Description = "Manage global preferences", Group = "Settings")]
        ManageGlobalPrefrences = 67108864,
        [PermissionDescription(Description = "Manage machine Documents and Inspections", Group = "Settings")]
        ManageMachineSettings = 134217728,
        [PermissionDescription(Description = "Set global settings for all machines of the same type", Group = "Settings")]
        ManageGlobalSettings = 268435456,
        [PermissionDescription(Description = "Add/manage machine settings", Group = "Settings")]
        ManageMachines = 536870912,
        [PermissionDescription(Description = "Add/manage shops", Group = "Settings")]
        ManageShops = 1073741824,
        [PermissionDescription(Description = "Add/modify users", Group = "Settings")]
        ManageUsers = 2147483648,
        [PermissionDescription(Description = "Add/modify groups", Group = "Settings")]
        ManageGroups = 4294967296,

        /// <summary>
        /// Dashboard Category
        /// </summary>
        [PermissionDescription(Description = "Edit shared messages and counters", Group = "Dashboard")]
        EditSharedMessagesAndCounters = 8589934592,

        /// <summary>
        /// Reports Category
        /// </summary>
        [PermissionDescription(Description = "Import reports", Group = "Reports")]
        ImportReports = 17179869184,
        [PermissionDescription(Description = "Delete reports", Group = "Reports")]
        DeleteReports = 34359738368,

        /// <summary>
        /// Inventory Category
        /// </summary>
        [PermissionDescription(Description = "Modify inventory management module or customer inventory plugins", Group = "Inventory")]
        ManageInventorySettings = 68719476736,
        [PermissionDescription(Description = "Modify inventory transactions", Group = "Inventory")]
        ManageInventoryTransactions = 137438953472,

        /// <summary>
        /// Downtime Category
        /// </summary>
        [PermissionDescription(Description = "Manage downtimes records from all stations", Group = "Downtime")]
        ManageDowntime = 274877906944,
        [PermissionDescription(Description = "Stop an active Downtime", Group = "Downtime")]
        EndDowtimeEvent = 549755813888,
        
        /// <summary>
        /// Chat Category
        /// </summary>
        [PermissionDescription (Description = "Open chat and send messages", Group = "Chat")]
        UseChat = 8796093022208,

        /// <summary>
        /// ApproveInspections is bit 23 and belongs to the Components group through its attribute
        /// even though it is declared after the Chat category.
        /// </summary>
        [PermissionDescription(Description = "Approve inspections", Group = "Components")]
        ApproveInspections = 8388608,


        /// <summary>
        /// Flags 2^44 to 2^63, used by the program, the dashboard and the services
        /// </summary>
        [PermissionDescription(Description = "Edit component data and inspections", Group = "Components")]
        SE_WRITE = 17592186044416,
        /// <summary>
        /// SE_DELETE is bit 45; the members from SE_WRITE through StationSetup take bits 44 to 63
        /// one after another in declaration order.
        /// </summary>
        [PermissionDescription(Description = "Delete components from search results", Group = "Components")]
        SE_DELETE = 35184372088832,
        [PermissionDescription(Description = "Add/edit assembly inspection history", Group = "Components")]
        AddInspectionHistory = 70368744177664,
        [PermissionDescription(Description = "Edit inspections of machines", Group = "Components")]
        _inspection_edit = 140737488355328,
        [PermissionDescription(Description = "Review inspections of machines", Group = "Components")]
        _inspection_review = 281474976710656,
        [PermissionDescription(Description = "Register components", Group = "Registration/Association")]
        COMPONENT_REGISTRATION = 562949953421312,
        [PermissionDescription(Description = "Nullify component registrations", Group = "Registration/Association")]
        COMPONENT_NULLIFY = 1125899906842624,
        [PermissionDescription(Description = "Add/edit work orders from the dashboard", Group = "Work Orders")]
        AssembliesEdit = 2251799813685248,
        [PermissionDescription(Description = "Edit work orders from search results", Group = "Work Orders")]
        EditWorkOrder = 4503599627370496,
        [PermissionDescription(Description = "Add shipments from assembly search", Group = "Shipments")]
        CanManageShipments = 9007199254740992,
        [PermissionDescription(Description = "Consolidate shipments", Group = "Shipments")]
        ConsolidateShipments = 18014398509481984,
        [PermissionDescription(Description = "Add/edit/remove shipping carriers", Group = "Shipments")]
        CanManageConfiguration = 36028797018963968,
        [PermissionDescription(Description = "Edit the inventory of a shipment", Group = "Inventory")]
        AccessInventory = 72057594037927936,
        [PermissionDescription(Description = "Review the inventory of a shipment", Group = "Inventory")]
        MaintainInventory = 144115188075855872,
        [PermissionDescription(Description = "Add/edit/remove dashboards", Group = "Dashboard")]
        EditDashboards = 288230376151711744,
        [PermissionDescription(Description = "Add/edit/remove custom views", Group = "Settings")]
        ManageCustomViews = 576460752303423488,
        [PermissionDescription(Description = "Add/edit/remove run rates of machines", Group = "Settings")]
        ModifyViewCreateElements = 1152921504606846976,
        [PermissionDescription(Description = "Create/edit OEE run rates", Group = "Settings")]
        ModifyViewCreateOEERunRates = 2305843009213693952,
        [PermissionDescription(Description = "Add/edit/remove queues", Group = "Settings")]
        QAT201 = 4611686018427387904,
        [PermissionDescription(Description = "Change station and chart settings", Group = "Settings")]
        StationSetup = 9223372036854775808,


        /// <summary>
        /// All has every one of the 64 bits set. HasPermission treats it specially: asking for All
        /// succeeds only when every bit is held, whereas any other request, even a combination,
        /// succeeds when at least one requested bit is present. Example: a user holding only
        /// ReviewCharts (64) passes a check for ReviewCharts | ManageShipments (64 | 1024 = 1088),
        /// because 64 &amp; 1088 = 64, which is non-zero.
        /// </summary>
        [PermissionDescription(Description = "All permissions", Group = "General")]
        All = 18446744073709551615
    }
}
