using System;
using System.Collections.Generic;
using System.Linq;
using Npgsql;
using Xunit;
using Z.BulkOperations;

namespace Z.EntityFramework.Extensions.Tests
{
    /// <summary>
    /// Against a PostgreSQL server on this machine (ZBULK_PG connection string, default
    /// 127.0.0.1:5432 postgres/postgres, database zbulk): an operation reads the table's schema, the
    /// licence then refuses it, and the binary COPY writes the rows it prepared.
    /// </summary>
    public class PostgreSqlServerTests
    {
        public class Order
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public DateTime Created { get; set; }
        }

        internal static NpgsqlConnection Open(string table, string columns)
        {
            var connection = new NpgsqlConnection(Environment.GetEnvironmentVariable("ZBULK_PG") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres;Database=zbulk");
            connection.Open();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "DROP TABLE IF EXISTS " + table + "; CREATE TABLE " + table + " " + columns;
                command.ExecuteNonQuery();
            }

            return connection;
        }

        [Fact]
        public void Bulk_insert_reads_the_schema_and_is_refused_without_a_licence_then_binary_copy_writes_the_rows()
        {
            using (var connection = Open("zc_orders", "(\"Id\" serial PRIMARY KEY, \"Name\" text NOT NULL, \"Created\" timestamp NOT NULL)"))
            {
                var orders = new List<Order> { new Order { Name = "a", Created = new DateTime(2020, 1, 2) }, new Order { Name = "b", Created = new DateTime(2021, 3, 4) } };
                var operation = new BulkOperation<Order> { Connection = connection, DestinationTableName = "zc_orders" };

                var refused = Assert.Throws<Exception>(() => operation.BulkInsert(orders));
                Assert.Equal("Invalid License.", refused.Message);

                var table = operation.Config.Table;
                Assert.Equal(new[] { "Id", "Name", "Created" }, table.Columns.Select(c => c.Name));
                Assert.Equal("Id", table.Identity.Name);
                Assert.Equal(new object[] { 9, 19, 21 }, table.Columns.Select(c => c.DefaultValue));

                var context = new BulkOperationContext { Operation = operation, ColumnIndex = operation.Config.DataSource };
                new PostgresBulkWriter().WriteBinaryCopy(context, connection, null);

                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT \"Name\", \"Created\" FROM zc_orders ORDER BY \"Id\"";
                    using (var reader = command.ExecuteReader())
                    {
                        var rows = new List<string>();
                        while (reader.Read())
                            rows.Add(reader.GetString(0) + " " + reader.GetDateTime(1).ToString("yyyy-MM-dd"));
                        Assert.Equal(new[] { "a 2020-01-02", "b 2021-03-04" }, rows);
                    }
                }
            }
        }
    }
}
