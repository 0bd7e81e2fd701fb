using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Mapping;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Reflection;
using BRIRAVIK.Data;
using Xunit;

namespace BRIRAVIK.Data.Tests
{
    /// <summary>
    /// The model loads from the embedded resources and queries translate to SQL Server text;
    /// no server is needed, because no query is run.
    /// </summary>
    public class DataModelTests
    {
        // Port 1 of the loopback has no server, so anything that opens the connection fails fast.
        private const string NoServer = "Data Source=127.0.0.1,1;Initial Catalog=LORRANIA6;User ID=u;Password=p;Connect Timeout=2";

        static DataModelTests()
        {
            // The model comes from the database; nothing may create or check it.
            System.Data.Entity.Database.SetInitializer<LORRANIA6Entities>(null);
        }

        [Fact]
        public void Every_DbSet_maps_to_its_table()
        {
            using (var context = new LORRANIA6Entities(NoServer))
            {
                var sets = typeof(LORRANIA6Entities).GetProperties().Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>)).ToList();
                foreach (var set in sets)
                {
                    var sql = set.GetValue(context).ToString();
                    Assert.StartsWith("SELECT", sql.TrimStart());
                    Assert.Contains("FROM [dbo].", sql);
                }
                // Views of every set, association sets with join tables included, are generated
                // from the mapping, which checks it whole.
                var mapping = (StorageMappingItemCollection)((IObjectContextAdapter)context).ObjectContext.MetadataWorkspace.GetItemCollection(DataSpace.CSSpace);
                var errors = new List<EdmSchemaError>();
                Assert.NotEmpty(mapping.GenerateViews(errors));
                Assert.Empty(errors);
                Assert.Contains("FROM [dbo].[MountData]", context.MountDatas.ToString());
                Assert.Contains("FROM [dbo].[v_ComponentQueues]", context.v_ComponentQueues.ToString());
            }
        }

        [Fact]
        public void Service_queries_translate_over_navigations_and_inheritance()
        {
            using (var context = new LORRANIA6Entities(NoServer))
            {
                var id = Guid.NewGuid();
                // DbComponentService.RegisterMultiple: component -> assembly -> configuration settings.
                var registration = context.Components.Where(a => a.ID == id && a.Assembly.AssemblyConfiguration.Settings
                    .Any(s => (s.Name == "Registration Enabled" || s.Name == "RequireRegistration") && s.Value.ToLower() == "true")).ToString();
                Assert.Contains("[dbo].[Assemblies]", registration);
                Assert.Contains("[dbo].[AssemblyConfiguration_Settings]", registration);

                // DbElementDescriptionService.CopyElementsToShop: the element hierarchy with its children.
                var elements = context.ElementDescriptions.Include("ElementLookups.Image").Include("ElementDefaults")
                    .Include("ElementRequirement.Machines").Include("ElementValidation").Where(e => e.AARShopCode == "ABCD").ToString();
                foreach (var table in new[] { "ComponentElementDescriptions", "InspectionElementDescriptions", "ElementLookups", "Images", "ElementRequirement_Machines", "ElementValidations" })
                    Assert.Contains($"[dbo].[{table}]", elements);

                // DbAssemblyService.SaveAssociation: line items of one kind, through the base set.
                var lineItems = context.ComponentAssociations.Where(a => a.Id == id)
                    .SelectMany(a => a.LineItems.OfType<ComponentAssociation_ComponentLineItems>()).Select(li => li.Component.CID).ToString();
                Assert.Contains("[dbo].[ComponentAssociation_ComponentLineItems]", lineItems);

                // Many to many: the configurations of a machine.
                var machines = context.AssemblyConfigurations.SelectMany(c => c.Machines).Select(m => m.Shop.ShopName).ToString();
                Assert.Contains("[dbo].[AssemblyConfiguration_Machines]", machines);
            }
        }

        [Fact]
        public void Keys_the_services_read_back_after_saving_are_made_by_the_store()
        {
            using (var context = new LORRANIA6Entities(NoServer))
            {
                var workspace = ((IObjectContextAdapter)context).ObjectContext.MetadataWorkspace;
                foreach (var table in new[] { "AssemblyConfigurations", "Components", "Accounts", "ComponentInspections", "Images", "Documents", "ComponentAssociations" })
                    Assert.Equal(StoreGeneratedPattern.Identity, workspace.GetItem<EntityType>("LORRANIA6Model.Store." + table, DataSpace.SSpace).KeyProperties.Single().StoreGeneratedPattern);
            }
        }

        [Fact]
        public void GetDatabaseVersion_is_mapped_and_only_the_connection_fails()
        {
            using (var context = new LORRANIA6Entities(NoServer))
            {
                var version = new ObjectParameter("Version", typeof(decimal));
                // A function import that the model lacks would fail with InvalidOperationException
                // before any connection is opened.
                Assert.Throws<EntityException>(() => context.GetDatabaseVersion(version));
            }
        }

        [Fact]
        public void A_components_audit_lists_its_changed_children_and_not_unchanged_notes()
        {
            // SaveChanges sits behind the licence check, so its snapshot and the component's detail
            // collection are taken over the change tracker without saving.
            using (var context = new LORRANIA6Entities(NoServer))
            {
                var id = Guid.NewGuid();
                context.ComponentNotes.Attach(new ComponentNote { ComponentId = id, Id = 1, Note = new string('n', 600) });
                var element = new ComponentElement { ComponentID = id, ElementID = "E-100", Value = "36.5" };
                context.ComponentElements.Attach(element);
                element.Value = "36.6";
                context.ComponentNotes.Add(new ComponentNote { ComponentId = id, Id = 2, Note = "Tread checked" });

                var snapshot = typeof(LORRANIA6Entities).GetMethod("GetEntryOriginalValues", BindingFlags.NonPublic | BindingFlags.Instance);
                var entries = context.ChangeTracker.Entries().ToDictionary(e => e, e => (Dictionary<string, string>)snapshot.Invoke(context, new object[] { e }));
                var details = (List<AuditTransactionDetail>)typeof(LORRANIA6Entities).GetMethod("GetComponentDetails", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { id, entries });

                Assert.Equal(new[] { "E-100: 36.5 -> 36.6", "Note:  -> Tread checked" }, details.Select(d => $"{d.FieldName}: {d.OldValue} -> {d.NewValue}").OrderBy(d => d));
            }
        }

        [Fact]
        public void A_mount_record_deleted_with_its_component_is_audited_after_the_save_detaches_it()
        {
            using (var context = new LORRANIA6Entities(NoServer))
            {
                var id = Guid.NewGuid();
                var mount = new MountData { Id = Guid.NewGuid(), ComponentID = id, Operator = "Jo" };
                context.MountDatas.Attach(mount);
                context.MountDatas.Remove(mount);

                var snapshot = typeof(LORRANIA6Entities).GetMethod("GetEntryOriginalValues", BindingFlags.NonPublic | BindingFlags.Instance);
                var entries = context.ChangeTracker.Entries().ToDictionary(e => e, e => (Dictionary<string, string>)snapshot.Invoke(context, new object[] { e }));
                // The save accepts the delete, which leaves the entry Detached before the audit.
                context.Entry(mount).State = EntityState.Detached;
                var details = (List<AuditTransactionDetail>)typeof(LORRANIA6Entities).GetMethod("GetComponentDetails", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { id, entries });

                Assert.Contains(details, d => d.FieldName == "Operator" && d.OldValue == "Jo" && d.NewValue == null);
            }
        }

        [Fact]
        public void Database_refuses_without_a_licence()
        {
            var ex = Assert.Throws<TypeInitializationException>(() => BRIRAVIK.Data.Database.getEntities(NoServer));
            Assert.Equal(typeof(BRIRAVIK.Data.Database).FullName, ex.TypeName);
            // The licence it adds is named in the refusal.
            Assert.Contains("YOUR_LICENSE_NAME", ex.InnerException.Message);
        }
    }
}
