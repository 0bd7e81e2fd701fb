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
    /// licence then refuses it, and the actions it prepared write the rows.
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

        private static string[] Rows(NpgsqlConnection connection, string table)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT \"Id\", \"Name\", \"Rate\" FROM " + table + " ORDER BY \"Id\"";
                var rows = new List<string>();
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        rows.Add(reader.GetInt32(0) + " " + reader.GetString(1) + " " + reader.GetDecimal(2));
                return rows.ToArray();
            }
        }

        /// <summary>Runs the operation's actions, which the refused licence kept from running.</summary>
        internal static void RunRefused(BulkOperation operation, Action run)
        {
            Assert.Equal("Invalid License.", Assert.Throws<Exception>(run).Message);
            operation.Executor.ExecuteActions(operation.Executor.CreateActions());
        }

        [Fact]
        public void Bulk_insert_reads_the_schema_and_is_refused_without_a_licence_then_binary_copy_writes_the_rows()
        {
            using (var connection = Open("zc_orders", "(\"Id\" serial PRIMARY KEY, \"Name\" text NOT NULL, \"Created\" timestamp NOT NULL, \"Stamped\" timestamptz)"))
            {
                var orders = new List<Order> { new Order { Name = "a", Created = new DateTime(2020, 1, 2) }, new Order { Name = "b", Created = new DateTime(2021, 3, 4) } };
                var operation = new BulkOperation<Order> { Connection = connection, DestinationTableName = "zc_orders" };

                var refused = Assert.Throws<Exception>(() => operation.BulkInsert(orders));
                Assert.Equal("Invalid License.", refused.Message);

                var table = operation.Config.Table;
                Assert.Equal(new[] { "Id", "Name", "Created", "Stamped" }, table.Columns.Select(c => c.Name));
                Assert.Equal("Id", table.Identity.Name);
                // timestamptz is copied as such (26): the copy then writes the instant, not the local time.
                Assert.Equal(new object[] { 9, 19, 21, 26 }, table.Columns.Select(c => c.DefaultValue));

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

        [Fact]
        public void Bulk_merge_of_a_few_rows_updates_the_matched_row_and_inserts_the_other_and_returns_its_identity()
        {
            using (var connection = Open("zc_merged_shops", "(\"Id\" serial PRIMARY KEY, \"Name\" text NOT NULL, \"Rate\" numeric NOT NULL); INSERT INTO zc_merged_shops (\"Name\", \"Rate\") VALUES ('one', 1), ('two', 2)"))
            {
                var operation = new BulkOperation<Shop> { Connection = connection, DestinationTableName = "zc_merged_shops" };
                operation.ColumnMappings.Add(x => x.Id, true, ColumnMappingDirectionType.InputOutput);
                operation.ColumnMappings.Add(x => x.Name);
                operation.ColumnMappings.Add(x => x.Rate);
                var shops = new List<Shop> { new Shop { Id = 2, Name = "TWO", Rate = 20 }, new Shop { Name = "new", Rate = 3 } };

                RunRefused(operation, () => operation.BulkMerge(shops));

                Assert.Equal(new[] { "1 one 1", "2 TWO 20", "3 new 3" }, Rows(connection, "zc_merged_shops"));
                Assert.Equal(3, shops[1].Id);
            }
        }

        [Fact]
        public void Bulk_update_with_a_repeated_key_writes_the_last_row_of_that_key()
        {
            // No declared key: the mapping gives it, and the server then hashes the staged rows.
            using (var connection = Open("zc_repeated_shops", "(\"Id\" int NOT NULL, \"Name\" text NOT NULL, \"Rate\" numeric NOT NULL); INSERT INTO zc_repeated_shops VALUES (1, 'one', 1)"))
            {
                var operation = new BulkOperation<Shop> { Connection = connection, DestinationTableName = "zc_repeated_shops", AllowDuplicateKeys = true };
                operation.ColumnMappings.Add(x => x.Id, true);
                operation.ColumnMappings.Add(x => x.Name);
                operation.ColumnMappings.Add(x => x.Rate);

                RunRefused(operation, () => operation.BulkUpdate(new List<Shop> { new Shop { Id = 1, Name = "first", Rate = 10 }, new Shop { Id = 1, Name = "last", Rate = 20 } }));

                Assert.Equal(new[] { "1 last 20" }, Rows(connection, "zc_repeated_shops"));
            }
        }

        public class Note
        {
            public int Id { get; set; }
            public string Body { get; set; }
        }

        [Fact]
        public void Bulk_update_of_a_few_rows_casts_the_parameter_of_a_json_column()
        {
            using (var connection = Open("zc_notes", "(\"Id\" int PRIMARY KEY, \"Body\" json NOT NULL); INSERT INTO zc_notes VALUES (1, '{}')"))
            {
                var operation = new BulkOperation<Note> { Connection = connection, DestinationTableName = "zc_notes" };

                RunRefused(operation, () => operation.BulkUpdate(new List<Note> { new Note { Id = 1, Body = "{\"a\":1}" } }));

                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT \"Body\"::text FROM zc_notes";
                    Assert.Equal("{\"a\":1}", command.ExecuteScalar());
                }
            }
        }

        [Fact]
        public void Bulk_synchronize_copies_the_rows_to_a_work_table_and_deletes_the_missing_rows_before_it_inserts()
        {
            using (var connection = Open("zc_synchronized_shops", "(\"Id\" serial PRIMARY KEY, \"Name\" text NOT NULL, \"Rate\" numeric NOT NULL); INSERT INTO zc_synchronized_shops (\"Name\", \"Rate\") VALUES ('one', 1), ('two', 2), ('three', 3)"))
            {
                var operation = new BulkOperation<Shop> { Connection = connection, DestinationTableName = "zc_synchronized_shops", UseAudit = true };

                // The new row's key is given by the identity (4): the delete must not see it.
                RunRefused(operation, () => operation.BulkSynchronize(new List<Shop> { new Shop { Id = 2, Name = "TWO", Rate = 20 }, new Shop { Name = "new", Rate = 3 } }));

                Assert.Equal(new[] { "2 TWO 20", "4 new 3" }, Rows(connection, "zc_synchronized_shops"));
                Assert.Equal(new[] { "one", "three" }, operation.AuditBag.Where(a => a.Action == AuditActionType.Delete).Select(a => a.Values.Single(v => v.ColumnName == "Name").OldValue).OrderBy(n => n));
            }
        }
    }
}
