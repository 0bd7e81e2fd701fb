using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using Xunit;

namespace Z.EntityFramework.Extensions.Tests
{
    /// <summary>A shop of the model; Code First maps it to the table Shops.</summary>
    public class Shop
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public decimal Rate { get; set; }
    }

    /// <summary>
    /// A Code First context that never opens its connection: no initializer runs and the provider
    /// manifest comes from the configuration below.
    /// </summary>
    [DbConfigurationType(typeof(ShopConfiguration))]
    public class ShopContext : DbContext
    {
        static ShopContext()
        {
            Database.SetInitializer<ShopContext>(null);
        }

        public ShopContext() : base(new SqlConnection("Data Source=unused;Initial Catalog=Shops"), true)
        {
        }

        public DbSet<Shop> Shops { get; set; }
    }

    public class ShopConfiguration : DbConfiguration
    {
        public ShopConfiguration()
        {
            SetManifestTokenResolver(new FixedManifestToken());
            // No EF6 provider for PostgreSQL or MySQL is to be had: SQL Server's provider services
            // build the model of a context on their connections (DbContextPathTests), whose bulk
            // operations then run on the connection itself.
            SetProviderFactory("Npgsql", Npgsql.NpgsqlFactory.Instance);
            SetProviderServices("Npgsql", System.Data.Entity.SqlServer.SqlProviderServices.Instance);
            SetProviderFactory("MySql.Data.MySqlClient", MySql.Data.MySqlClient.MySqlClientFactory.Instance);
            SetProviderServices("MySql.Data.MySqlClient", System.Data.Entity.SqlServer.SqlProviderServices.Instance);
        }

        private class FixedManifestToken : IManifestTokenResolver
        {
            public string ResolveManifestToken(System.Data.Common.DbConnection connection)
            {
                return "2008";
            }
        }
    }

    public class DataConversionTests
    {
        private static List<Shop> Shops()
        {
            return new List<Shop>
            {
                new Shop { Id = 1, Name = "Wheelset shop", Rate = 1.5m },
                new Shop { Id = 2, Name = null, Rate = 2m }
            };
        }

        [Fact]
        public void ToDataTable_gives_one_row_per_entity_under_the_mapped_columns()
        {
            using (var context = new ShopContext())
            {
                DataTable table = context.ToDataTable(Shops());

                Assert.Equal("Shop", table.TableName);
                Assert.Equal(2, table.Rows.Count);
                Assert.Equal("Wheelset shop", table.Rows[0]["Name"]);
                Assert.Equal(2m, table.Rows[1]["Rate"]);
                Assert.Equal(System.DBNull.Value, table.Rows[1]["Name"]);
            }
        }

        [Fact]
        public void A_reader_of_known_length_is_taken_in_batches_that_hand_out_each_row_once_and_then_stop()
        {
            var table = new DataTable();
            table.Columns.Add("Id", typeof(int));
            for (var i = 1; i <= 5; i++)
                table.Rows.Add(i);
            var source = new DataReaderSource(table.CreateDataReader()) { KnownCount = 5 };

            var ids = new List<int>();
            for (var batches = 0; source.Position < source.Count - 1; batches++)
            {
                Assert.True(batches < 3);
                var batch = (DataReaderSource)source.Take(2);
                while (batch.MoveNext())
                    ids.Add((int)batch.GetValue(0));
            }

            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, ids);
        }

        [Fact]
        public void A_grouped_run_over_an_exhausted_reader_of_unknown_length_ends_when_no_batch_is_left()
        {
            var table = new DataTable();
            table.Columns.Add("Id", typeof(int));
            var source = new DataReaderSource(table.CreateDataReader());
            Assert.False(source.MoveNext());
            var grouped = new BulkOperationContext { Kind = ActionKind.Grouped, ColumnIndex = source, BatchSize = 2, ChildContexts = new List<BulkOperationContext>() };

            Assert.True(new BulkOperationExecutor().TryRunGrouped(new List<BulkOperationContext> { grouped }));
        }

        [Fact]
        public void ToDataTable_writes_a_zero_key_of_an_independent_association_as_null_in_its_own_column()
        {
            using (var connection = new Npgsql.NpgsqlConnection("Host=127.0.0.1"))
            using (var context = new DepotContext(connection))
            {
                var boxes = new List<Box> { new Box { Id = 5, Label = "a" }, new Box { Id = 6, Label = "b" } };
                context.Depots.Attach(new Depot { Id = 0, Boxes = new List<Box> { boxes[0] } });
                context.Depots.Attach(new Depot { Id = 7, Boxes = new List<Box> { boxes[1] } });

                DataTable table = context.ToDataTable(boxes);

                Assert.Equal(5, table.Rows[0]["Id"]);
                Assert.Equal(System.DBNull.Value, table.Rows[0]["DRALAVEL_Association_Depot_Id"]);
                Assert.Equal(7, table.Rows[1]["DRALAVEL_Association_Depot_Id"]);
            }
        }

        [Fact]
        public void ToDataReader_streams_the_same_rows()
        {
            using (var context = new ShopContext())
            {
                var table = new DataTable();
                table.Load(context.ToDataReader(Shops()));

                Assert.Equal(2, table.Rows.Count);
                Assert.Equal(1, table.Rows[0]["Id"]);
                Assert.Equal("Wheelset shop", table.Rows[0]["Name"]);
                Assert.Equal(System.DBNull.Value, table.Rows[1]["Name"]);
            }
        }
    }
}
