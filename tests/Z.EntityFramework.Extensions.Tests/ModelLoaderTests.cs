using System.Collections.Generic;
using System.Linq;
using BRIRAVIK.Data;
using Xunit;

namespace Z.EntityFramework.Extensions.Tests
{
    /// <summary>
    /// The model that ModelLoader builds from 016's embedded EDMX resources, which BulkSaveChanges
    /// and the context's bulk operations read; no server is needed.
    /// </summary>
    public class ModelLoaderTests
    {
        [Fact]
        public void The_data_model_orders_its_sets_by_association_and_writes_a_TPT_type_to_its_base_table_then_its_own()
        {
            System.Data.Entity.Database.SetInitializer<LORRANIA6Entities>(null);
            using (var context = new LORRANIA6Entities("Data Source=127.0.0.1,1;Initial Catalog=LORRANIA6;User ID=u;Password=p;Connect Timeout=2"))
            {
                var order = DbContextDataExtensions.GetCachedModel(context).BulkSaveOrder;
                var inserts = order.InsertEntitySets.Select(s => s.Name).ToList();
                Assert.True(inserts.IndexOf("Components") < inserts.IndexOf("ComponentAssociations"));
                Assert.True(inserts.IndexOf("ComponentAssociations") < inserts.IndexOf("ComponentAssociation_LineItems"));
                Assert.Equal(Enumerable.Reverse(inserts), order.DeleteEntitySets.Select(s => s.Name));

                var hierarchy = BulkOperationHelper.GetTypeHierarchy(context, new List<ComponentAssociation_LineItems> { new ComponentAssociation_ComponentLineItems() });
                Assert.Equal(new[] { "ComponentAssociation_LineItems", "ComponentAssociation_ComponentLineItems" }, hierarchy.Select(t => t.Item1.Name));
                Assert.All(hierarchy, t => Assert.True(t.Item2.IsTPT));
                Assert.Equal("[dbo].[ComponentAssociation_ComponentLineItems]", hierarchy[1].Item2.EntityTypeMapping.MappingFragment.StoreEntitySet.GetDestinationTableName(context));
                Assert.Equal(new[] { "AssociationId", "LineItemId", "ComponentType", "Location" }, context.GetBulkColumnMappings("ComponentAssociation_ComponentLineItems").Select(m => m.DestinationColumn));
            }
        }
    }
}
