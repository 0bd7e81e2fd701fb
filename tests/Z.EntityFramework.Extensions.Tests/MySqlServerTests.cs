using System;
using System.Collections.Generic;
using System.Linq;
using MySql.Data.MySqlClient;
using Xunit;
using Z.BulkOperations;
using static Z.EntityFramework.Extensions.Tests.PostgreSqlServerTests;

// BulkOperationManager.BulkOperationBuilder, which the synchronize test sets, is called by every
// new operation of the process: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Z.EntityFramework.Extensions.Tests
{
    /// <summary>
    /// Against a MariaDB or MySQL server on this machine through MySql.Data (ZBULK_MYSQL connection
    /// string, default 127.0.0.1:3306 zbulk/zbulk, database zbulk): an operation reads the table's
    /// schema, the licence then refuses it, and the actions it prepared write the rows.
    /// </summary>
    public class MySqlServerTests
    {
        internal static MySqlConnection Open(string table, string rows, string columns = "(Id int AUTO_INCREMENT PRIMARY KEY, Name varchar(50) NOT NULL, Rate decimal(10,2) NOT NULL)")
        {
            var connection = new MySqlConnection(Environment.GetEnvironmentVariable("ZBULK_MYSQL") ?? "Server=127.0.0.1;Port=3306;User Id=zbulk;Password=zbulk;Database=zbulk;SslMode=None");
            connection.Open();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "DROP TABLE IF EXISTS " + table + "; CREATE TABLE " + table + " " + columns
                    + (rows == null ? "" : "; INSERT INTO " + table + " (Name, Rate) VALUES " + rows);
                command.ExecuteNonQuery();
            }

            return connection;
        }

        private static string[] Rows(MySqlConnection connection, string table)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT * FROM " + table + " ORDER BY 1";
                var rows = new List<string>();
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        rows.Add(reader.GetInt32(0) + " " + reader.GetString(1) + " " + reader.GetDecimal(2).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
                return rows.ToArray();
            }
        }

        private static BulkOperation<Shop> WithIdOutput(MySqlConnection connection, string table)
        {
            var operation = new BulkOperation<Shop> { Connection = connection, DestinationTableName = table };
            operation.ColumnMappings.Add(x => x.Id, true, ColumnMappingDirectionType.InputOutput);
            operation.ColumnMappings.Add(x => x.Name);
            operation.ColumnMappings.Add(x => x.Rate);
            return operation;
        }

        private static List<Shop> Shops()
        {
            return new List<Shop> { new Shop { Id = 2, Name = "TWO", Rate = 20 }, new Shop { Name = "new", Rate = 3 } };
        }

        [Fact]
        public void Bulk_insert_reads_the_schema_and_writes_the_rows_in_batches_returning_each_identity()
        {
            using (var connection = Open("zm_inserted_shops", null, "(`Key` int AUTO_INCREMENT PRIMARY KEY, Name varchar(50) NOT NULL, Rate decimal(10,2) NOT NULL)"))
            {
                // The identity's name is a reserved word: the SQL that reads it back quotes it.
                var operation = new BulkOperation<Shop> { Connection = connection, DestinationTableName = "zm_inserted_shops", BatchSize = 2 };
                operation.ColumnMappings.Add("Id", "Key", true, ColumnMappingDirectionType.InputOutput);
                operation.ColumnMappings.Add("Name");
                operation.ColumnMappings.Add("Rate");
                var shops = Enumerable.Range(1, 3).Select(n => new Shop { Name = "n" + n, Rate = n }).ToList();

                RunRefused(operation, () => operation.BulkInsert(shops));

                var table = operation.Config.Table;
                Assert.Equal("Key", table.Identity.Name);
                Assert.Equal(new object[] { 3, 253, 246 }, table.Columns.Select(c => c.DefaultValue));
                string[] rows = Rows(connection, "zm_inserted_shops");
                Assert.Equal(new[] { "n1 1", "n2 2", "n3 3" }, rows.Select(r => r.Substring(r.IndexOf(' ') + 1)));
                Assert.Equal(rows.Select(r => r.Split(' ')[0]), shops.Select(s => s.Id.ToString()));
            }
        }

        [Fact]
        public void Bulk_update_sets_the_matched_row_and_audits_its_old_and_new_values()
        {
            using (var connection = Open("zm_updated_shops", "('one', 1), ('two', 2)"))
            {
                var operation = new BulkOperation<Shop> { Connection = connection, DestinationTableName = "zm_updated_shops", UseAudit = true };

                RunRefused(operation, () => operation.BulkUpdate(Shops()));

                Assert.Equal(new[] { "1 one 1", "2 TWO 20" }, Rows(connection, "zm_updated_shops"));
                var audit = operation.AuditBag.Single();
                Assert.Equal(AuditActionType.Update, audit.Action);
                Assert.Equal("two->TWO", audit.Values.Where(v => v.ColumnName == "Name").Select(v => v.OldValue + "->" + v.NewValue).Single());
            }
        }

        [Fact]
        public void Bulk_delete_removes_the_rows_matched_by_key()
        {
            using (var connection = Open("zm_deleted_shops", "('one', 1), ('two', 2), ('three', 3)"))
            {
                var operation = new BulkOperation<Shop> { Connection = connection, DestinationTableName = "zm_deleted_shops" };

                RunRefused(operation, () => operation.BulkDelete(new List<Shop> { new Shop { Id = 1 }, new Shop { Id = 3 } }));

                Assert.Equal(new[] { "2 two 2" }, Rows(connection, "zm_deleted_shops"));
            }
        }

        [Fact]
        public void Bulk_merge_in_a_transaction_updates_and_inserts_and_audits_and_returns_both()
        {
            using (var connection = Open("zm_merged_shops", "('one', 1), ('two', 2)"))
            using (var transaction = connection.BeginTransaction())
            {
                var operation = WithIdOutput(connection, "zm_merged_shops");
                operation.Transaction = transaction;
                operation.UseAudit = true;
                var shops = Shops();

                RunRefused(operation, () => operation.BulkMerge(shops));
                transaction.Commit();

                Assert.Equal(new[] { "1 one 1", "2 TWO 20", "3 new 3" }, Rows(connection, "zm_merged_shops"));
                Assert.Equal(3, shops[1].Id);
                Assert.Equal(new[] { "Insert 3", "Update 2" }, operation.AuditBag.Select(a => a.Action + " " + a.Values.Single(v => v.ColumnName == "Id").NewValue).OrderBy(a => a));
            }
        }

        [Fact]
        public void Bulk_synchronize_merges_then_deletes_the_rows_missing_from_the_source_through_a_bulk_delete()
        {
            var operations = new List<BulkOperation>();
            BulkOperationManager.BulkOperationBuilder = made => { lock (operations) operations.Add(made); };
            try
            {
                using (var connection = Open("zm_synchronized_shops", "('one', 1), ('two', 2), ('three', 3)"))
                {
                    var operation = new BulkOperation<Shop> { Connection = connection, DestinationTableName = "zm_synchronized_shops" };

                    // The merge runs; the bulk delete that follows is refused in its turn.
                    Assert.Throws<Exception>(() => operation.BulkSynchronize(Shops()));
                    Assert.Equal("Invalid License.", Assert.Throws<Exception>(() => operation.Executor.ExecuteActions(operation.Executor.CreateActions())).Message);
                    BulkOperation delete;
                    lock (operations) delete = operations.Last(made => made != operation && made.Connection == connection && made.ActionType == BulkOperationActionType.Delete);
                    delete.Executor.ExecuteActions(delete.Executor.CreateActions());

                    // The new row's key is given by the identity (4): the delete must not see it.
                    Assert.Equal(new[] { "2 TWO 20", "4 new 3" }, Rows(connection, "zm_synchronized_shops"));
                }
            }
            finally
            {
                BulkOperationManager.BulkOperationBuilder = null;
            }
        }
    }
}
