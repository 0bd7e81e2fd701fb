/*
 * Wraps an Entity Framework database-first context for the LORRANIA6 model and, when auditing is
 * on, turns each save into a change history. SaveChanges(userName) detects changes, detaches added
 * ComponentElements whose Value is null, snapshots every tracked entry's original values as
 * strings, and splits the entries into audited parent entities and their children. It then
 * bulk-saves. A second context builds one AuditTransaction per parent from the parent's own
 * property changes plus type-specific helpers that match children by foreign key, and bulk-saves
 * those. The user name passes from the saving context to the audit context through the _userName
 * field.
 */
namespace BRIRAVIK.Data
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Data.Entity;
    using System.Data.Entity.Core.EntityClient;
    using System.Data.Entity.Core.Objects;
    using System.Data.Entity.Infrastructure;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Reflection;
    using Z.EntityFramework.Extensions;
    using Z.BulkOperations;

    /// <summary>
    /// Adds to DbContext the model's entity sets and an auditing SaveChanges; _userName is the only
    /// instance state it adds, and it is set on each audited save.
    /// </summary>
    public class LORRANIA6Entities : DbContext
    {
        /// <summary>
        /// Set by SaveChanges(userName) and copied onto the audit context, because CreateAudits is
        /// static and reads the name from the context it is given.
        /// </summary>
        private string _userName = null;

        /// <summary>
        /// Takes a plain SQL Server connection string and wraps it in EF model metadata through
        /// buildConnString.
        /// </summary>
        public LORRANIA6Entities(string connStr)
            : base(buildConnString(connStr))
        {
            // EF's CommandTimeout is in seconds, so commands on this context may run up to a
            // minute; the parameterless constructor keeps the default.
            this.Database.CommandTimeout = 60;
        }
        /// <summary>
        /// Same as the string overload, using the text the builder renders.
        /// </summary>
        public LORRANIA6Entities(SqlConnectionStringBuilder sqlBuilder)
            : base(buildConnString(sqlBuilder.ToString()))
        {
            this.Database.CommandTimeout = 60;
        }

        /// <summary>
        /// Builds the Entity connection string from a SQL connection string.
        /// </summary>
        /// <param name="sqlConnStr">SQL connection string used to build Entity connection string</param>
        static string buildConnString(string sqlConnStr)
        {
            var efBuilder = new EntityConnectionStringBuilder();
            efBuilder.Provider = "System.Data.SqlClient";
            efBuilder.Metadata = "res://*/LORRANIA6DataModel.csdl|res://*/LORRANIA6DataModel.ssdl|res://*/LORRANIA6DataModel.msl";
            efBuilder.ProviderConnectionString = sqlConnStr;
            return efBuilder.ToString();
        }

        /// <summary>
        /// Reads the connection named LORRANIA6Entities from the application configuration.
        /// </summary>
        public LORRANIA6Entities()
            : base("name=LORRANIA6Entities")
        {
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Throwing here marks the context as database-first: the model has to come from the
            // EDMX metadata in the connection string, and EF raises this exception if it is ever
            // asked to build the model by Code First conventions instead.
            throw new UnintentionalCodeFirstException();
        }

        public virtual DbSet<Assembly> Assemblies { get; set; }
        public virtual DbSet<AssemblySubcomponent> AssemblySubcomponents { get; set; }
        public virtual DbSet<BarcodeDefinition> BarcodeDefinitions { get; set; }
        public virtual DbSet<BarcodeScanner> BarcodeScanners { get; set; }
        public virtual DbSet<ComponentBusinessRule> ComponentBusinessRules { get; set; }
        public virtual DbSet<ComponentElement> ComponentElements { get; set; }
        public virtual DbSet<Component> Components { get; set; }
        public virtual DbSet<ComponentType> ComponentTypes { get; set; }
        public virtual DbSet<ElementDefault> ElementDefaults { get; set; }
        public virtual DbSet<ElementLookup> ElementLookups { get; set; }
        public virtual DbSet<ElementValidation> ElementValidations { get; set; }
        public virtual DbSet<Group> Groups { get; set; }
        public virtual DbSet<Machine> Machines { get; set; }
        public virtual DbSet<Preference> Preferences { get; set; }
        public virtual DbSet<Report> Reports { get; set; }
        public virtual DbSet<Setting> Settings { get; set; }
        public virtual DbSet<Shop> Shops { get; set; }
        public virtual DbSet<User_Shops> User_Shops { get; set; }
        public virtual DbSet<User> Users { get; set; }
        public virtual DbSet<ComponentInventory> ComponentInventories { get; set; }
        public virtual DbSet<Image> Images { get; set; }
        public virtual DbSet<Calibration> Calibrations { get; set; }
        public virtual DbSet<Culture> Cultures { get; set; }
        public virtual DbSet<ElementRequirement> ElementRequirements { get; set; }
        public virtual DbSet<ElementRequirement_Machines> ElementRequirement_Machines { get; set; }
        public virtual DbSet<ElementDescription> ElementDescriptions { get; set; }
        public virtual DbSet<ResourceString> ResourceStrings { get; set; }
        public virtual DbSet<ResourceStringValue> ResourceStringValues { get; set; }
        public virtual DbSet<UserQuery> UserQueries { get; set; }
        public virtual DbSet<Query> Queries { get; set; }
        public virtual DbSet<CustomView> CustomViews { get; set; }
        public virtual DbSet<AssemblyConfiguration_ComponentDefaults> AssemblyConfiguration_ComponentDefaults { get; set; }
        public virtual DbSet<AssemblyConfiguration_Components> AssemblyConfiguration_Components { get; set; }
        public virtual DbSet<AssemblyConfiguration_ComponentSettings> AssemblyConfiguration_ComponentSettings { get; set; }
        public virtual DbSet<AssemblyConfiguration> AssemblyConfigurations { get; set; }
        public virtual DbSet<AssemblyConfiguration_LayoutSettings> AssemblyConfiguration_LayoutSettings { get; set; }
        public virtual DbSet<Machine_ComponentConfigurationSettings> Machine_ComponentConfigurationSettings { get; set; }
        public virtual DbSet<CalibrationInstruction> CalibrationInstructions { get; set; }
        public virtual DbSet<File> Files { get; set; }
        public virtual DbSet<Registration> Registrations { get; set; }
        public virtual DbSet<AssemblyConfiguration_Settings> AssemblyConfiguration_Settings { get; set; }
        public virtual DbSet<ShipmentDetail> ShipmentDetails { get; set; }
        public virtual DbSet<ShippingCarrier> ShippingCarriers { get; set; }
        public virtual DbSet<AssemblySnapshot_Components> AssemblySnapshot_Components { get; set; }
        public virtual DbSet<AssemblySnapshot> AssemblySnapshots { get; set; }
        public virtual DbSet<ShipmentType> ShipmentTypes { get; set; }
        public virtual DbSet<ShipmentTypeBusinessRule> ShipmentTypeBusinessRules { get; set; }
        public virtual DbSet<ComponentScrap> ComponentScraps { get; set; }
        public virtual DbSet<ComponentScrapReason> ComponentScrapReasons { get; set; }
        public virtual DbSet<ComponentDisposition> ComponentDispositions { get; set; }
        public virtual DbSet<ComponentWipId> ComponentWipIds { get; set; }
        public virtual DbSet<ComponentNote> ComponentNotes { get; set; }
        public virtual DbSet<AccountLocation> AccountLocations { get; set; }
        public virtual DbSet<AssemblyInspectionDefinition_ComponentInspections> AssemblyInspectionDefinition_ComponentInspections { get; set; }
        public virtual DbSet<AssemblyInspectionDefinition> AssemblyInspectionDefinitions { get; set; }
        public virtual DbSet<AssemblyInspection> AssemblyInspections { get; set; }
        public virtual DbSet<AssemblyInspectionSubInspection> AssemblyInspectionSubInspections { get; set; }
        public virtual DbSet<Attachment> Attachments { get; set; }
        public virtual DbSet<AuditTransactionDetail> AuditTransactionDetails { get; set; }
        public virtual DbSet<AuditTransaction> AuditTransactions { get; set; }
        public virtual DbSet<ComponentInspectionDefinition_Elements> ComponentInspectionDefinition_Elements { get; set; }
        public virtual DbSet<ComponentInspectionDefinition> ComponentInspectionDefinitions { get; set; }
        public virtual DbSet<ComponentInspectionElement> ComponentInspectionElements { get; set; }
        public virtual DbSet<ComponentInspection> ComponentInspections { get; set; }
        public virtual DbSet<DemountData> DemountDatas { get; set; }
        public virtual DbSet<Downtime> Downtimes { get; set; }
        public virtual DbSet<DowntimeReason> DowntimeReasons { get; set; }
        public virtual DbSet<MountData> MountDatas { get; set; }
        public virtual DbSet<WorkOrderDetail> WorkOrderDetails { get; set; }
        public virtual DbSet<WorkOrder> WorkOrders { get; set; }
        public virtual DbSet<ComponentRecall> ComponentRecalls { get; set; }
        public virtual DbSet<Recall> Recalls { get; set; }
        public virtual DbSet<MountDataReviewer> MountDataReviewers { get; set; }
        public virtual DbSet<Account> Accounts { get; set; }
        public virtual DbSet<Shipment> Shipments { get; set; }
        public virtual DbSet<MachineInspectionDefinition_Elements> MachineInspectionDefinition_Elements { get; set; }
        public virtual DbSet<MachineInspectionDefinition> MachineInspectionDefinitions { get; set; }
        public virtual DbSet<MachineInspection> MachineInspections { get; set; }
        public virtual DbSet<MachineInspectionElement> MachineInspectionElements { get; set; }
        public virtual DbSet<RunRateException> RunRateExceptions { get; set; }
        public virtual DbSet<RunRate> RunRates { get; set; }
        public virtual DbSet<ComponentLocation> ComponentLocations { get; set; }
        public virtual DbSet<Document> Documents { get; set; }
        public virtual DbSet<Quota> Quotas { get; set; }
        public virtual DbSet<Shift> Shifts { get; set; }
        public virtual DbSet<UnitTime> UnitTimes { get; set; }
        public virtual DbSet<Location> Locations { get; set; }
        /// <summary>
        /// The set is exposed as LocationStatus1, so queries against it must use that property
        /// name.
        /// </summary>
        public virtual DbSet<LocationStatus> LocationStatus1 { get; set; }
        public virtual DbSet<Licence> Licences { get; set; }
        public virtual DbSet<SharedWidget> SharedWidgets { get; set; }
        public virtual DbSet<MountChartData> MountChartDatas { get; set; }
        public virtual DbSet<ComponentQueue> ComponentQueues { get; set; }
        public virtual DbSet<Queue> Queues { get; set; }
        public virtual DbSet<MachineInspectionReviewer> MachineInspectionReviewers { get; set; }
        public virtual DbSet<v_ComponentQueues> v_ComponentQueues { get; set; }
        public virtual DbSet<ComponentRegistration> ComponentRegistrations { get; set; }
        public virtual DbSet<ComponentAssociation_LineItems> ComponentAssociation_LineItems { get; set; }
        public virtual DbSet<ComponentAssociation> ComponentAssociations { get; set; }
        public virtual DbSet<ComponentAssociationLocation> ComponentAssociationLocations { get; set; }
        public virtual DbSet<GlobalSettings> GlobalSettings { get; set; }
        public virtual DbSet<Shift_Exceptions> Shift_Exceptions { get; set; }
        public virtual DbSet<ComponentMaterial> ComponentMaterials { get; set; }
        public virtual DbSet<ComponentTypeMaterial> ComponentTypeMaterials { get; set; }
        public virtual DbSet<Material> Materials { get; set; }
        public virtual DbSet<ShipmentTypeBusinessRules_Accounts> ShipmentTypeBusinessRules_Accounts { get; set; }

        /// <summary>
        /// Calls the store function mapped as GetDatabaseVersion through the underlying
        /// ObjectContext; the version comes back in the output parameter passed in, and the
        /// returned int is what ExecuteFunction reports, not the version.
        /// </summary>
        public virtual int GetDatabaseVersion(ObjectParameter version)
        {
            return ((IObjectContextAdapter)this).ObjectContext.ExecuteFunction("GetDatabaseVersion", version);
        }

        /// <summary>
        /// Sends every plain SaveChanges call through the audited path with an empty user name, so
        /// audits made this way carry UserName "".
        /// </summary>
        public override int SaveChanges()
        {
            return SaveChanges(string.Empty);
        }

        /// <summary>
        /// Saves through the Z.EntityFramework.Extensions bulk API instead of base.SaveChanges and
        /// returns 0 on both paths, so the result is no row count. On the audited path the order
        /// matters: the snapshot must be taken before the save, because afterwards added and
        /// modified entries report their saved values as original and deleted entries end up
        /// detached.
        /// </summary>
        public int SaveChanges(string userName)
        {
            // True when any command-line argument equals /debug ignoring case, e.g. "/DEBUG";
            // every bulk save below then passes Database.LogSql as its SQL log hook.
            var DEBUG = Environment.GetCommandLineArgs().Any(arg => arg.ToLower() == "/debug");

            // With auditing off nothing is filtered, so added ComponentElements with a null Value
            // are saved as they are.
            if (BRIRAVIK.Data.Database.AuditingDisabled)
            {
                // No auditing. Just save the changes to the database.
                if (DEBUG)
                {
                    this.BulkSaveChanges(true, options => options.Log = BRIRAVIK.Data.Database.LogSql);
                }
                else
                {
                    this.BulkSaveChanges(true);
                }

                return 0;
            }
            else
            {
                // Start auditing the changes

                _userName = userName;

                // Change detection runs first so that entry states are current before the
                // null-element removal, the snapshot and the parent filter read them. Each
                // snapshot maps property name to original value as a string, and added entries get
                // an empty map. The parent filter keeps AssemblyConfiguration, Component,
                // Assembly, User, Group, Shipment, Machine and WorkOrder entries. It maps Added to
                // Created, Deleted to Deleted and every other state, Unchanged included, to
                // Modified. All other entries form the lazily evaluated child sequence.
                this.ChangeTracker.DetectChanges();

                // Remove ComponentElements that have a null value (no update)
                RemoveNullComponentElements();

                // Take a snapshot of all of the changes and original values (if available)
                var entries = this.ChangeTracker.Entries().ToDictionary(k => k, v => GetEntryOriginalValues(v));

                // Filter for the primary objects we want to audit
                var parentEntries = entries.Where(e =>
                    e.Key.Entity is AssemblyConfiguration ||
                    e.Key.Entity is Component ||
                    e.Key.Entity is Assembly ||
                    e.Key.Entity is User ||
                    e.Key.Entity is Group ||
                    e.Key.Entity is Shipment ||
                    e.Key.Entity is Machine ||
                    e.Key.Entity is WorkOrder
                ).ToDictionary(k => k, v => v.Key.State == System.Data.Entity.EntityState.Added ? AuditTransactionType.Created : v.Key.State == System.Data.Entity.EntityState.Deleted ? AuditTransactionType.Deleted : AuditTransactionType.Modified);

                // Filter for the child modifications that will be included in the audit
                var childEntries = entries.Where(e => !parentEntries.ContainsKey(e));

                // The entries and their snapshot maps outlive the save: each DbEntityEntry still
                // refers to the same entity, now in its post-save state, and the audit helpers
                // compare that against the snapshot.
                if (DEBUG)
                {
                    this.BulkSaveChanges(true, options => options.Log = BRIRAVIK.Data.Database.LogSql);
                }
                else
                {
                    this.BulkSaveChanges(true);
                }

                // save audits
                using (var auditContext = BRIRAVIK.Data.Database.getEntities())
                {
                    auditContext._userName = _userName;

                    // The audit context is only handed newly added AuditTransaction objects, so
                    // automatic change detection and entity validation are switched off for it.
                    auditContext.Configuration.AutoDetectChangesEnabled = false;
                    auditContext.Configuration.ValidateOnSaveEnabled = false;

                    // Runs only after the main save has completed, so an exception here or in the
                    // audit save leaves the main changes saved without their audit records.
                    CreateAudits(auditContext, parentEntries, childEntries);

                    if (DEBUG)
                    {
                        auditContext.BulkSaveChanges(options => options.Log = BRIRAVIK.Data.Database.LogSql);
                    }
                    else
                    {
                        auditContext.BulkSaveChanges();
                    }
                }

                return 0;
            }
        }

        /// <summary>
        /// Builds one AuditTransaction per parent entry and adds it to context; nothing is saved
        /// here. A parent that is not deleted gets its own changed properties plus details from a
        /// type-specific child helper. A deleted Assembly gets the subcomponents it held. An
        /// Assembly that is not deleted produces no transaction at all.
        /// </summary>
        private static void CreateAudits(LORRANIA6Entities context, Dictionary<KeyValuePair<DbEntityEntry, Dictionary<string, string>>, AuditTransactionType> parentEntries, IEnumerable<KeyValuePair<DbEntityEntry, Dictionary<string, string>>> childEntries)
        {
            foreach (var entry in parentEntries)
            {
                // entry.Key is the snapshot pair and entry.Value the transaction type; the pair's
                // Key is the live DbEntityEntry and its Value the original-value map.
                var entityEntry = entry.Key.Key;
                var obj = entry.Key.Key.Entity;
                var originalValues = entry.Key.Value;

                // Assemblies are only audited here when they are deleted
                if (obj is Assembly && entry.Value != AuditTransactionType.Deleted)
                    continue;

                // Find the root object type (not any entity framework classes)
                Type t = obj.GetType();
                // Walks up from the runtime type until it reaches a type in this context's
                // namespace, so an EF dynamic proxy subclass is recorded under its entity's name;
                // if none matches, the loop stops at System.Object.
                while (t.BaseType != null && t.Namespace != context.GetType().Namespace) { t = t.BaseType; }

                // ObjectID falls back to Guid.Empty for parents that GetEntryObjectId does not
                // map, such as User, Group and Machine.
                var auditTransaction = new AuditTransaction
                {
                    TransactionType = entry.Value,
                    UserName = context._userName,
                    ObjectTypeName = t.Name,
                    ObjectID = GetEntryObjectId(obj).GetValueOrDefault()
                };

                // A deleted parent gets no property details of its own; only the Assembly case
                // below adds anything to it.
                if (entry.Value != AuditTransactionType.Deleted)
                {
                    // For a created parent every non-empty property is listed with OldValue null,
                    // since its snapshot map is empty.
                    foreach (var d in GetAuditTransactionDetails(entityEntry, originalValues))
                        auditTransaction.AuditTransactionDetails.Add(d);

                    // Find child audit items
                    switch (obj)
                    {
                        case AssemblyConfiguration ac:
                            GetAssemblyConfigurationDetails(ac.ID, childEntries).ForEach(d => auditTransaction.AuditTransactionDetails.Add(d));
                            break;
                        case Component co:
                            GetComponentDetails(co.ID, childEntries).ForEach(d => auditTransaction.AuditTransactionDetails.Add(d));
                            break;
                        // User, Group, Shipment and WorkOrder audits carry only the parent's own
                        // property details.
                        case User u:
                            break;
                        case Group g:
                            break;
                        case Shipment s:
                            break;
                        case WorkOrder o:
                            break;
                        case Machine m:
                            // Appends shop code and machine number to the type name, e.g.
                            // "Machine-ABC-12" for shop ABC and machine 12; with ObjectID left at
                            // Guid.Empty for machines, this suffix is what tells one machine's
                            // audits from another's.
                            auditTransaction.ObjectTypeName = auditTransaction.ObjectTypeName + "-" + m.AARShopCode + "-" + m.MachineNumber;
                            GetMachineDetails(m, childEntries).ForEach(d => auditTransaction.AuditTransactionDetails.Add(d));
                            break;
                    }
                }
                else
                {
                    // Find child deletions only for some types
                    // Deleting assemblies rather than components (thus not a component type deletion, but instead an assembly type deletion)
                    if (obj is Assembly assembly)
                    {
                        // Each subcomponent of the deleted assembly yields a field named type name
                        // plus position, e.g. type X at position 3 gives "X3". OldValue is its
                        // snapshot ComponentID and NewValue is null. A subcomponent with no
                        // ComponentID in its snapshot, such as one added in the same save, is
                        // dropped by the filter because both sides are empty.
                        childEntries
                            .Where(c => c.Key.Entity is AssemblySubcomponent && (c.Key.Entity as AssemblySubcomponent).AssemblyID == assembly.ComponentID)
                            .Select(c => new AuditTransactionDetail
                            {
                                FieldName = $"{(c.Key.Entity as AssemblySubcomponent).ComponentTypeName}{(c.Key.Entity as AssemblySubcomponent).Position}",
                                NewValue = null,
                                OldValue = c.Value.ContainsKey("ComponentID") ? c.Value["ComponentID"] : null
                            })
                            .Where(d => d.OldValue != d.NewValue && (!string.IsNullOrEmpty(d.OldValue) || !string.IsNullOrEmpty(d.NewValue)))
                            .ToList()
                            .ForEach(d => auditTransaction.AuditTransactionDetails.Add(d));
                    }
                }

                // Queued as Added on the audit context; the bulk save that follows in SaveChanges
                // writes it.
                context.AuditTransactions.Add(auditTransaction);
            }
        }

        /// <summary>
        /// Lists changes to Setting entries whose MachineNumber and AARShopCode both match the
        /// machine, one detail per setting, named by SettingName. Both sides are cut to their first
        /// 500 characters before comparing, so a 600-character value is stored as 500, and values
        /// differing only after character 500 produce no detail.
        /// </summary>
        private static List<AuditTransactionDetail> GetMachineDetails(Machine machine, IEnumerable<KeyValuePair<DbEntityEntry, Dictionary<string, string>>> childEntries)
        {
            var result = new List<AuditTransactionDetail>();
            childEntries
                .Where(c => c.Key.Entity is Setting && (c.Key.Entity as Setting).MachineNumber == machine.MachineNumber && (c.Key.Entity as Setting).AARShopCode == machine.AARShopCode)
                .Select(c => new AuditTransactionDetail
                {
                    FieldName = $"{(c.Key.Entity as Setting).SettingName}",
                    NewValue = c.Key.State == System.Data.Entity.EntityState.Deleted || c.Key.State == System.Data.Entity.EntityState.Detached ? null : (c.Key.Entity as Setting).SettingValue?.Substring(0, Math.Min((c.Key.Entity as Setting).SettingValue.Length, 500)),
                    OldValue = c.Value.ContainsKey("SettingValue") ? c.Value["SettingValue"]?.Substring(0, Math.Min(c.Value["SettingValue"].Length, 500)) : null
                })
                .Where(d => d.OldValue != d.NewValue && (!string.IsNullOrEmpty(d.OldValue) || !string.IsNullOrEmpty(d.NewValue)))
                .ToList()
                .ForEach(d => result.Add(d));

            return result;
        }

        /// <summary>
        /// Collects child changes that belong to one component id, each child type matched on its
        /// own foreign key. Single-value children (elements, assembly links, WIP id, note) give at
        /// most one detail per entry, kept only when old and new differ and at least one is
        /// non-empty. Whole-record children go through GetAuditTransactionDetails and give one
        /// detail per changed property.
        /// </summary>
        private static List<AuditTransactionDetail> GetComponentDetails(Guid parentId, IEnumerable<KeyValuePair<DbEntityEntry, Dictionary<string, string>>> childEntries)
        {
            var result = new List<AuditTransactionDetail>();
            childEntries
                .Where(c => c.Key.Entity is ComponentElement && (c.Key.Entity as ComponentElement).ComponentID == parentId)
                .Select(c => new AuditTransactionDetail
                {
                    FieldName = $"{(c.Key.Entity as ComponentElement).ElementID}",
                    NewValue = c.Key.State == System.Data.Entity.EntityState.Deleted || c.Key.State == System.Data.Entity.EntityState.Detached ? null : (c.Key.Entity as ComponentElement).Value,
                    OldValue = c.Value.ContainsKey("Value") ? c.Value["Value"] : null
                })
                .Where(d => d.OldValue != d.NewValue && (!string.IsNullOrEmpty(d.OldValue) || !string.IsNullOrEmpty(d.NewValue)))
                .ToList()
                .ForEach(d => result.Add(d));
            // A subcomponent row whose ComponentID is this component records the assembly it now
            // belongs to, and the next query takes rows whose AssemblyID is this component and
            // records the subcomponent ids. Guids are rendered with ToString on both sides,
            // matching how the snapshot stored them.
            childEntries
                .Where(c => c.Key.Entity is AssemblySubcomponent && (c.Key.Entity as AssemblySubcomponent).ComponentID == parentId)
                .Select(c => new AuditTransactionDetail
                {
                    FieldName = string.Format("Assembly"),
                    NewValue = c.Key.State == System.Data.Entity.EntityState.Deleted || c.Key.State == System.Data.Entity.EntityState.Detached ? null : (c.Key.Entity as AssemblySubcomponent).AssemblyID.ToString(),
                    OldValue = c.Value.ContainsKey("AssemblyID") ? c.Value["AssemblyID"] : null
                })
                .Where(d => d.OldValue != d.NewValue && (!string.IsNullOrEmpty(d.OldValue) || !string.IsNullOrEmpty(d.NewValue)))
                .ToList()
                .ForEach(d => result.Add(d));
            childEntries
                .Where(c => c.Key.Entity is AssemblySubcomponent && (c.Key.Entity as AssemblySubcomponent).AssemblyID == parentId)
                .Select(c => new AuditTransactionDetail
                {
                    FieldName = string.Format("Subcomponent"),
                    NewValue = c.Key.State == System.Data.Entity.EntityState.Deleted || c.Key.State == System.Data.Entity.EntityState.Detached ? null : (c.Key.Entity as AssemblySubcomponent).ComponentID.ToString(),
                    OldValue = c.Value.ContainsKey("ComponentID") ? c.Value["ComponentID"] : null
                })
                .Where(d => d.OldValue != d.NewValue && (!string.IsNullOrEmpty(d.OldValue) || !string.IsNullOrEmpty(d.NewValue)))
                .ToList()
                .ForEach(d => result.Add(d));
            childEntries
                .Where(c => c.Key.Entity is Assembly && (c.Key.Entity as Assembly).ComponentID == parentId)
                .Select(c => new AuditTransactionDetail
                {
                    FieldName = string.Format("AssemblyConfiguration"),
                    NewValue = c.Key.State == System.Data.Entity.EntityState.Deleted || c.Key.State == System.Data.Entity.EntityState.Detached ? null : (c.Key.Entity as Assembly).AssemblyConfigurationId.ToString(),
                    OldValue = c.Value.ContainsKey("AssemblyConfigurationId") ? c.Value["AssemblyConfigurationId"] : null
                })
                .Where(d => d.OldValue != d.NewValue && (!string.IsNullOrEmpty(d.OldValue) || !string.IsNullOrEmpty(d.NewValue)))
                .ToList()
                .ForEach(d => result.Add(d));
            // Whole-entity child records contribute one detail per changed property. Deleted ones
            // are Detached once saved and record their snapshot values as removed.
            childEntries
                .Where(c => c.Key.Entity is MountData && (c.Key.Entity as MountData).ComponentID == parentId)
                .SelectMany(c => GetAuditTransactionDetails(c.Key, c.Value))
                .ToList()
                .ForEach(d => result.Add(d));
            // DemountData is gathered twice, once by ComponentID and once by AssemblyID, so a
            // record matching both adds its details under each.
            childEntries
                .Where(c => c.Key.Entity is DemountData && (c.Key.Entity as DemountData).ComponentID == parentId)
                .SelectMany(c => GetAuditTransactionDetails(c.Key, c.Value))
                .ToList()
                .ForEach(d => result.Add(d));
            childEntries
                .Where(c => c.Key.Entity is DemountData && (c.Key.Entity as DemountData).AssemblyID == parentId)
                .SelectMany(c => GetAuditTransactionDetails(c.Key, c.Value))
                .ToList()
                .ForEach(d => result.Add(d));
            // Registration rows match on AssemblyID, ComponentRegistration rows on ComponentID.
            childEntries
                .Where(c => c.Key.Entity is Registration && (c.Key.Entity as Registration).AssemblyID == parentId)
                .SelectMany(c => GetAuditTransactionDetails(c.Key, c.Value))
                .ToList()
                .ForEach(d => result.Add(d));
            childEntries
                .Where(c => c.Key.Entity is ComponentRegistration && (c.Key.Entity as ComponentRegistration).ComponentID == parentId)
                .SelectMany(c => GetAuditTransactionDetails(c.Key, c.Value))
                .ToList()
                .ForEach(d => result.Add(d));
            childEntries
                .Where(c => c.Key.Entity is ComponentWipId && (c.Key.Entity as ComponentWipId).ComponentId == parentId)
                .Select(c => new AuditTransactionDetail
                {
                    FieldName = string.Format("WIP ID"),
                    NewValue = c.Key.State == System.Data.Entity.EntityState.Deleted || c.Key.State == System.Data.Entity.EntityState.Detached ? null : (c.Key.Entity as ComponentWipId).WipId,
                    OldValue = c.Value.ContainsKey("WipId") ? c.Value["WipId"] : null
                })
                .Where(d => d.OldValue != d.NewValue && (!string.IsNullOrEmpty(d.OldValue) || !string.IsNullOrEmpty(d.NewValue)))
                .ToList()
                .ForEach(d => result.Add(d));
            // Notes are cut to 500 characters on both sides through Truncate, which passes a null
            // note through as null.
            childEntries
                .Where(c => c.Key.Entity is ComponentNote && (c.Key.Entity as ComponentNote).ComponentId == parentId)
                .Select(c => new AuditTransactionDetail
                {
                    FieldName = "Note",
                    NewValue = c.Key.State == System.Data.Entity.EntityState.Deleted || c.Key.State == System.Data.Entity.EntityState.Detached ? null : Truncate((c.Key.Entity as ComponentNote)?.Note, 500),
                    OldValue = c.Value.ContainsKey("Note") ? Truncate(c.Value["Note"], 500) : null
                })
                .Where(d => d.OldValue != d.NewValue && (!string.IsNullOrEmpty(d.OldValue) || !string.IsNullOrEmpty(d.NewValue)))
                .ToList()
                .ForEach(d => result.Add(d));

            // ComponentLocation rows are read as a location move rather than field by field,
            // giving at most one detail named LocationId.
            var relationships = childEntries
                .Where(c => c.Key.Entity is ComponentLocation && (c.Key.Entity as ComponentLocation).ComponentId == parentId)
                .ToList();
            if (relationships.Any())
            {
                // The NewValue row is one whose snapshot has no LocationId, as with an entry added
                // in this save, and that has a LocationId. The OldValue row is one whose snapshot
                // TimeOut was null or empty (null originals were stored as "") and whose current
                // TimeOut is set. Example: a new row for location B plus a TimeOut set on the open
                // row for location A gives OldValue A and NewValue B. Only the first match of each
                // kind is used.
                var locationToDelete = relationships.FirstOrDefault(e => !e.Value.ContainsKey("LocationId") && (e.Key.Entity as ComponentLocation)?.LocationId != null).Key?.Entity as ComponentLocation;
                var locationToCreate = relationships.FirstOrDefault(e => e.Value.ContainsKey("TimeOut") && string.IsNullOrEmpty(e.Value["TimeOut"]) && (e.Key.Entity as ComponentLocation)?.TimeOut != null).Key?.Entity as ComponentLocation;
                // If only one side is found, the detail is still written with the other side null.
                if (locationToDelete != null || locationToCreate != null)
                {
                    result.Add(new AuditTransactionDetail
                    {
                        FieldName = "LocationId",
                        NewValue = locationToDelete != null ? locationToDelete.LocationId.ToString() : null,
                        OldValue = locationToCreate != null ? locationToCreate.LocationId.ToString() : null
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Returns null or "" unchanged, otherwise at most the first length characters, e.g.
        /// Truncate("abcdef", 4) is "abcd"; a negative length throws from Substring for non-empty
        /// input.
        /// </summary>
        public static string Truncate(string input, int length)
        {
            if (string.IsNullOrEmpty(input)) return input;
            return input.Length <= length ? input : input.Substring(0, length);
        }

        /// <summary>
        /// Gathers changes to child rows that carry this configuration's id in
        /// AssemblyConfigurationId. Each child type builds its field name from the component type
        /// name and index plus a kind-specific part. For example, defaults render as "{type}
        /// {index} Default {elementId}" and machine settings include the machine number, so details
        /// from different tables stay apart under one transaction.
        /// </summary>
        private static List<AuditTransactionDetail> GetAssemblyConfigurationDetails(Guid parentId, IEnumerable<KeyValuePair<DbEntityEntry, Dictionary<string, string>>> childEntries)
        {
            var result = new List<AuditTransactionDetail>();
            childEntries
                .Where(c => c.Key.Entity is AssemblyConfiguration_ComponentDefaults && (c.Key.Entity as AssemblyConfiguration_ComponentDefaults).AssemblyConfigurationId == parentId)
                .Select(c => new AuditTransactionDetail
                {
                    FieldName = string.Format("{0} {1} Default {2}", (c.Key.Entity as AssemblyConfiguration_ComponentDefaults).ComponentTypeName, (c.Key.Entity as AssemblyConfiguration_ComponentDefaults).Index, (c.Key.Entity as AssemblyConfiguration_ComponentDefaults).ElementId),
                    NewValue = c.Key.State == System.Data.Entity.EntityState.Deleted || c.Key.State == System.Data.Entity.EntityState.Detached ? null : (c.Key.Entity as AssemblyConfiguration_ComponentDefaults).Value,
                    OldValue = c.Value.ContainsKey("Value") ? c.Value["Value"] : null
                })
                .Where(d => d.OldValue != d.NewValue && (!string.IsNullOrEmpty(d.OldValue) || !string.IsNullOrEmpty(d.NewValue)))
                .ToList()
                .ForEach(d => result.Add(d));
            childEntries
                .Where(c => c.Key.Entity is AssemblyConfiguration_ComponentSettings && (c.Key.Entity as AssemblyConfiguration_ComponentSettings).AssemblyConfigurationId == parentId)
                .Select(c => new AuditTransactionDetail
                {
                    FieldName = string.Format("{0} {1} {2}", (c.Key.Entity as AssemblyConfiguration_ComponentSettings).ComponentTypeName, (c.Key.Entity as AssemblyConfiguration_ComponentSettings).Index, (c.Key.Entity as AssemblyConfiguration_ComponentSettings).Name),
                    NewValue = c.Key.State == System.Data.Entity.EntityState.Deleted || c.Key.State == System.Data.Entity.EntityState.Detached ? null : (c.Key.Entity as AssemblyConfiguration_ComponentSettings).Value,
                    OldValue = c.Value.ContainsKey("Value") ? c.Value["Value"] : null
                })
                .Where(d => d.OldValue != d.NewValue && (!string.IsNullOrEmpty(d.OldValue) || !string.IsNullOrEmpty(d.NewValue)))
                .ToList()
                .ForEach(d => result.Add(d));
            childEntries
                .Where(c => c.Key.Entity is AssemblyConfiguration_LayoutSettings && (c.Key.Entity as AssemblyConfiguration_LayoutSettings).AssemblyConfigurationId == parentId)
                .Select(c => new AuditTransactionDetail
                {
                    FieldName = string.Format("{0} {1} {2}", (c.Key.Entity as AssemblyConfiguration_LayoutSettings).ComponentTypeName, (c.Key.Entity as AssemblyConfiguration_LayoutSettings).Index, (c.Key.Entity as AssemblyConfiguration_LayoutSettings).Name),
                    NewValue = c.Key.State == System.Data.Entity.EntityState.Deleted || c.Key.State == System.Data.Entity.EntityState.Detached ? null : (c.Key.Entity as AssemblyConfiguration_LayoutSettings).Value,
                    OldValue = c.Value.ContainsKey("Value") ? c.Value["Value"] : null
                })
                .Where(d => d.OldValue != d.NewValue && (!string.IsNullOrEmpty(d.OldValue) || !string.IsNullOrEmpty(d.NewValue)))
                .ToList()
                .ForEach(d => result.Add(d));
            childEntries
                .Where(c => c.Key.Entity is Machine_ComponentConfigurationSettings && (c.Key.Entity as Machine_ComponentConfigurationSettings).AssemblyConfigurationId == parentId)
                .Select(c => new AuditTransactionDetail
                {
                    FieldName = string.Format("{0} {1} Machine {2} {3}", (c.Key.Entity as Machine_ComponentConfigurationSettings).ComponentTypeName, (c.Key.Entity as Machine_ComponentConfigurationSettings).Index, (c.Key.Entity as Machine_ComponentConfigurationSettings).MachineNumber, (c.Key.Entity as Machine_ComponentConfigurationSettings).Name),
                    NewValue = c.Key.State == System.Data.Entity.EntityState.Deleted || c.Key.State == System.Data.Entity.EntityState.Detached ? null : (c.Key.Entity as Machine_ComponentConfigurationSettings).Value,
                    OldValue = c.Value.ContainsKey("Value") ? c.Value["Value"] : null
                })
                .Where(d => d.OldValue != d.NewValue && (!string.IsNullOrEmpty(d.OldValue) || !string.IsNullOrEmpty(d.NewValue)))
                .ToList()
                .ForEach(d => result.Add(d));
            // For configuration components the audited value is Name rather than Value.
            childEntries
                .Where(c => c.Key.Entity is AssemblyConfiguration_Components && (c.Key.Entity as AssemblyConfiguration_Components).AssemblyConfigurationId == parentId)
                .Select(c => new AuditTransactionDetail
                {
                    FieldName = string.Format("{0} {1}", (c.Key.Entity as AssemblyConfiguration_Components).ComponentTypeName, (c.Key.Entity as AssemblyConfiguration_Components).Index),
                    NewValue = c.Key.State == System.Data.Entity.EntityState.Deleted || c.Key.State == System.Data.Entity.EntityState.Detached ? null : (c.Key.Entity as AssemblyConfiguration_Components).Name,
                    OldValue = c.Value.ContainsKey("Name") ? c.Value["Name"] : null
                })
                .Where(d => d.OldValue != d.NewValue && (!string.IsNullOrEmpty(d.OldValue) || !string.IsNullOrEmpty(d.NewValue)))
                .ToList()
                .ForEach(d => result.Add(d));
            // The field name is the setting name followed by a space, as the format string
            // produces it.
            childEntries
                .Where(c => c.Key.Entity is AssemblyConfiguration_Settings && (c.Key.Entity as AssemblyConfiguration_Settings).AssemblyConfigurationId == parentId)
                .Select(c => new AuditTransactionDetail
                {
                    FieldName = string.Format("{0} ", (c.Key.Entity as AssemblyConfiguration_Settings).Name),
                    NewValue = c.Key.State == System.Data.Entity.EntityState.Deleted || c.Key.State == System.Data.Entity.EntityState.Detached ? null : (c.Key.Entity as AssemblyConfiguration_Settings).Value,
                    OldValue = c.Value.ContainsKey("Value") ? c.Value["Value"] : null
                })
                .Where(d => d.OldValue != d.NewValue && (!string.IsNullOrEmpty(d.OldValue) || !string.IsNullOrEmpty(d.NewValue)))
                .ToList()
                .ForEach(d => result.Add(d));
            return result;
        }

        /// <summary>
        /// Compares each property of one entry with its snapshot and returns a detail for every
        /// property whose value changed, skipping MountData's ChartData. New values are read from
        /// the entry's current values and rendered with ToString, so they line up with the string
        /// snapshot.
        /// </summary>
        private static List<AuditTransactionDetail> GetAuditTransactionDetails(DbEntityEntry entry, Dictionary<string, string> originalValues)
        {
            var result = new List<AuditTransactionDetail>();

            // A deleted entry has no current values, so its property list comes from the original
            // values; one detached by the save, from the snapshot of them.
            var propertyNames = entry.State == System.Data.Entity.EntityState.Deleted ? entry.OriginalValues.PropertyNames : entry.State == System.Data.Entity.EntityState.Detached ? originalValues.Keys : entry.CurrentValues.PropertyNames;

            // Null and "" count as equal here, so a null original (stored as "") against a null
            // current value produces no detail.
            foreach (string propertyName in propertyNames)
            {
                if (entry.Entity is MountData && propertyName == "ChartData")
                    continue;

                // Deleted and detached entries have no current value to record, so NewValue is
                // null and each non-empty original becomes a removal.
                var newValue = entry.State != System.Data.Entity.EntityState.Deleted && entry.State != System.Data.Entity.EntityState.Detached && entry.CurrentValues.PropertyNames.Contains(propertyName) ? entry.CurrentValues[propertyName]?.ToString() : null;
                var oldValue = originalValues.ContainsKey(propertyName) ? originalValues[propertyName] : null;
                
                // Example: original "5" and current "5" give nothing; original "" and current "7"
                // give OldValue "" and NewValue "7"; original "3" on a detached entry gives
                // OldValue "3" and NewValue null.
                if (newValue != oldValue && (!string.IsNullOrEmpty(oldValue) || !string.IsNullOrEmpty(newValue)))
                {
                    result.Add(new AuditTransactionDetail
                    {
                        FieldName = propertyName,
                        NewValue = newValue,
                        OldValue = oldValue
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Runs on the audited path only, after DetectChanges, and detaches every added
        /// ComponentElement whose Value is null.
        /// </summary>
        private void RemoveNullComponentElements()
        {
            var ceToRemove = this.ChangeTracker.Entries().Where(x => x.Entity is ComponentElement && x.State == System.Data.Entity.EntityState.Added && (x.Entity as ComponentElement).Value == null);
            foreach (var elementToRemove in ceToRemove)
            {
                // Detaching takes the entry out of the change tracker, so the later snapshot, the
                // save and the audits all skip it.
                elementToRemove.State = System.Data.Entity.EntityState.Detached;
            }
        }

        /// <summary>
        /// Captures an entry's original values as strings before the save replaces them. Added
        /// entries return an empty map, which the audit helpers read as having no old value. Keys
        /// ignore case, so a lookup of "WipId" also finds a property named "WIPID".
        /// </summary>
        private Dictionary<string, string> GetEntryOriginalValues(DbEntityEntry entry)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);//case insensitive comparison
            if (entry.State == System.Data.Entity.EntityState.Added)
                return result;

            // The property names are copied to a list before the loop reads each property through
            // entry.Property.
            var originalValueProperties = entry.OriginalValues.PropertyNames.ToList();
            foreach (var property in originalValueProperties)
            {
                string value = null;
                var v = entry.Property(property);
                // A null original is stored as "" rather than null; if reading or converting the
                // original throws, the property is still listed, with a null value.
                try { value = (v.OriginalValue ?? string.Empty).ToString(); } catch { value = null; }
                result.Add(property, value);
            }

            return result;
        }

        /// <summary>
        /// Maps audited types with a Guid key to that key; Assembly is identified by its
        /// ComponentID and ComponentNote by its ComponentId. Any other type, including User, Group
        /// and Machine, gives null, which CreateAudits turns into Guid.Empty.
        /// </summary>
        private static Guid? GetEntryObjectId(object entity)
        {
            switch (entity)
            {
                case AssemblyConfiguration ac:
                    return ac.ID;
                case Assembly a:
                    return a.ComponentID;
                case Component c:
                    return c.ID;
                case ComponentNote n:
                    return n.ComponentId;
                case Shipment s:
                    return s.Id;
                case WorkOrder wO:
                    return wO.Id;
                default:
                    return null;
            }
        }
    }
}
