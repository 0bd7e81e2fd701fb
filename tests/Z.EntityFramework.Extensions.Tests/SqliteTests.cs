using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Xunit;
using Z.BulkOperations;
using static Z.EntityFramework.Extensions.Tests.PostgreSqlServerTests;

namespace Z.EntityFramework.Extensions.Tests
{
    /// <summary>
    /// The SQLite path through Microsoft.Data.Sqlite on a temporary file: an operation reads the
    /// table's schema, the licence then refuses it, and the actions it prepared write the rows.
    /// </summary>
    public partial class SqliteTests : IDisposable
    {
        private readonly string file = Path.Combine(Path.GetTempPath(), "zbulk-" + Guid.NewGuid().ToString("N") + ".db");
        private readonly SqliteConnection connection;

        public SqliteTests()
        {
            connection = new SqliteConnection("Data Source=" + file);
            connection.Open();
        }

        public void Dispose()
        {
            connection.Dispose();
            File.Delete(file);
        }

        private void Create(string rows)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "CREATE TABLE Shops (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL, Rate NUMERIC NOT NULL)"
                    + (rows == null ? "" : "; INSERT INTO Shops (Name, Rate) VALUES " + rows);
                command.ExecuteNonQuery();
            }
        }

        private string[] Rows()
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT Id, Name, Rate FROM Shops ORDER BY Id";
                var rows = new List<string>();
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        rows.Add(reader.GetInt64(0) + " " + reader.GetString(1) + " " + reader.GetDecimal(2));
                return rows.ToArray();
            }
        }

        private BulkOperation<Shop> WithIdOutput()
        {
            var operation = new BulkOperation<Shop> { Connection = connection, DestinationTableName = "Shops" };
            operation.ColumnMappings.Add(x => x.Id, true, ColumnMappingDirectionType.InputOutput);
            operation.ColumnMappings.Add(x => x.Name);
            operation.ColumnMappings.Add(x => x.Rate);
            return operation;
        }

        [Fact]
        public void Bulk_insert_writes_the_rows_in_batches_and_returns_each_identity()
        {
            Create(null);
            var operation = WithIdOutput();
            operation.BatchSize = 2;
            var shops = new List<Shop> { new Shop { Name = "a", Rate = 1 }, new Shop { Name = "b", Rate = 2.5m }, new Shop { Name = "c", Rate = 3 } };

            RunRefused(operation, () => operation.BulkInsert(shops));

            Assert.Equal(new[] { "1 a 1", "2 b 2.5", "3 c 3" }, Rows());
            // SQLite gives the identity as Int64; the int key takes it.
            Assert.Equal(new[] { 1, 2, 3 }, shops.Select(s => s.Id));
        }

        [Fact]
        public void Bulk_insert_of_a_data_table_writes_the_identity_back_into_its_rows()
        {
            Create(null);
            var table = new DataTable();
            table.Columns.Add("Id", typeof(int));
            table.Columns.Add("Name");
            table.Columns.Add("Rate", typeof(decimal));
            table.Rows.Add(0, "a", 1m);
            table.Rows.Add(0, "b", 2m);
            var operation = new BulkOperation { Connection = connection, DestinationTableName = "Shops" };
            operation.ColumnMappings.Add("Id", ColumnMappingDirectionType.Output);
            operation.ColumnMappings.Add("Name");
            operation.ColumnMappings.Add("Rate");

            RunRefused(operation, () => operation.BulkInsert(table));

            Assert.Equal(new[] { "1 a 1", "2 b 2" }, Rows());
            Assert.Equal(new object[] { 1, 2 }, table.Rows.Cast<DataRow>().Select(r => r["Id"]));
        }

        [Fact]
        public void Bulk_update_sets_the_rows_matched_by_key()
        {
            Create("('one', 1), ('two', 2)");
            var operation = new BulkOperation<Shop> { Connection = connection, DestinationTableName = "Shops" };

            RunRefused(operation, () => operation.BulkUpdate(new List<Shop> { new Shop { Id = 2, Name = "TWO", Rate = 20 } }));

            Assert.Equal(new[] { "1 one 1", "2 TWO 20" }, Rows());
        }

        [Fact]
        public void Bulk_delete_removes_the_rows_matched_by_key()
        {
            Create("('one', 1), ('two', 2), ('three', 3)");
            var operation = new BulkOperation<Shop> { Connection = connection, DestinationTableName = "Shops" };

            RunRefused(operation, () => operation.BulkDelete(new List<Shop> { new Shop { Id = 1 }, new Shop { Id = 3 } }));

            Assert.Equal(new[] { "2 two 2" }, Rows());
        }

        [Fact]
        public void Bulk_merge_updates_the_matched_row_and_inserts_the_other_returning_its_identity_and_auditing_each()
        {
            Create("('one', 1), ('two', 2)");
            var operation = WithIdOutput();
            operation.UseAudit = true;
            // The inserted row comes first: the updated row's read-back must not take its identity.
            var shops = new List<Shop> { new Shop { Name = "new", Rate = 3 }, new Shop { Id = 2, Name = "TWO", Rate = 20 } };

            RunRefused(operation, () => operation.BulkMerge(shops));

            Assert.Equal(new[] { "1 one 1", "2 TWO 20", "3 new 3" }, Rows());
            Assert.Equal(new[] { 3, 2 }, shops.Select(s => s.Id));
            Assert.Equal(new[] { "Insert new", "Update TWO" }, operation.AuditBag.Select(a => a.Action + " " + a.Values.Single(v => v.ColumnName == "Name").NewValue).OrderBy(a => a));
        }

        [Fact]
        public void Delete_from_query_on_a_bulk_operation_is_refused_without_a_licence()
        {
            Create("('one', 1)");
            var operation = new BulkOperation<Shop> { Connection = connection, DestinationTableName = "Shops" };

            Assert.Equal("Invalid License.", Assert.Throws<Exception>(() => operation.DeleteFromQuery(q => q.Where(s => s.Id == 1))).Message);
            Assert.Equal(new[] { "1 one 1" }, Rows());
        }
    }
}
