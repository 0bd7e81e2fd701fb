using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using Xunit;
using Z.BulkOperations;
using static Z.EntityFramework.Extensions.Tests.PostgreSqlServerTests;

namespace Z.EntityFramework.Extensions.Tests
{
    public partial class SqliteTests
    {
        /// <summary>
        /// Synchronizes rows 1 and 3 (or the given rows) into the table: the merge runs, the bulk
        /// delete that follows is refused in its turn and given back.
        /// </summary>
        private BulkOperation Synchronize(SqliteTransaction transaction, bool keepIdentity = false, params Shop[] shops)
        {
            var operations = new List<BulkOperation>();
            BulkOperationManager.BulkOperationBuilder = made => operations.Add(made);
            try
            {
                var operation = new BulkOperation<Shop> { Connection = connection, DestinationTableName = "Shops", Transaction = transaction, SynchronizeKeepidentity = keepIdentity };

                Assert.Throws<Exception>(() => operation.BulkSynchronize(shops.Length > 0 ? shops.ToList() : new List<Shop> { new Shop { Id = 1, Name = "ONE", Rate = 10 }, new Shop { Id = 3, Name = "three", Rate = 3 } }));
                Assert.Equal("Invalid License.", Assert.Throws<Exception>(() => operation.Executor.ExecuteActions(operation.Executor.CreateActions())).Message);
                return operations.Last(made => made != operation && made.ActionType == BulkOperationActionType.Delete);
            }
            finally
            {
                BulkOperationManager.BulkOperationBuilder = null;
            }
        }

        [Fact]
        public void Bulk_synchronize_merges_then_deletes_the_rows_missing_from_the_source_through_a_bulk_delete()
        {
            Create("('one', 1), ('two', 2)");
            using (var transaction = connection.BeginTransaction())
            {
                var delete = Synchronize(transaction);
                delete.Executor.ExecuteActions(delete.Executor.CreateActions());
                transaction.Commit();
            }

            Assert.Equal(new[] { "1 ONE 10", "3 three 3" }, Rows());
        }

        [Fact]
        public void Bulk_synchronize_keeping_identity_inserts_the_new_row_with_its_own_id()
        {
            Create("('one', 1), ('two', 2); INSERT INTO Shops VALUES (5, 'five', 5)");
            using (var transaction = connection.BeginTransaction())
            {
                var delete = Synchronize(transaction, true, new Shop { Id = 2, Name = "TWO", Rate = 20 }, new Shop { Id = 3, Name = "three", Rate = 3 });
                delete.Executor.ExecuteActions(delete.Executor.CreateActions());
                transaction.Commit();
            }

            Assert.Equal(new[] { "2 TWO 20", "3 three 3" }, Rows());
        }

        [Fact]
        public void Bulk_synchronize_hands_its_nested_delete_the_transaction_that_the_operation_opened()
        {
            Create("('one', 1), ('two', 2)");

            // A SQLite operation opens a transaction of its own, and the connection takes no second one.
            Assert.NotNull(Synchronize(null).Transaction);
        }
    }
}
