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
