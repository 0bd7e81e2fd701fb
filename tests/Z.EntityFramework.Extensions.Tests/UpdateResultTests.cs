using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Z.BulkOperations;

namespace Z.EntityFramework.Extensions.Tests
{
    /// <summary>
    /// What an update reads back, on a PostgreSQL table (ZBULK_PG, as in PostgreSqlServerTests):
    /// each returned row goes to the entity of its own row index, and the rows the statement did
    /// not return are the concurrency check's failed entries.
    /// </summary>
    public class UpdateResultTests
    {
        private static BulkOperation<Shop> Update(Npgsql.NpgsqlConnection connection, string table, ColumnMapping<Shop> rate, List<Shop> shops)
        {
            var operation = new BulkOperation<Shop> { Connection = connection, DestinationTableName = table };
            operation.ColumnMappings.Add(x => x.Id, true);
            operation.ColumnMappings.Add(x => x.Name);
            operation.ColumnMappings.Add(rate);
            Assert.Equal("Invalid License.", Assert.Throws<Exception>(() => operation.BulkUpdate(shops)).Message);
            return operation;
        }

        [Fact]
        public void An_update_writes_each_returned_value_back_to_its_own_entity_when_a_row_is_missing()
        {
            using (var connection = PostgreSqlServerTests.Open("za_output_shops", "(\"Id\" int PRIMARY KEY, \"Name\" text NULL, \"Rate\" numeric NOT NULL); INSERT INTO za_output_shops VALUES (1, 'one', 1), (2, 'two', 2)"))
            {
                var shops = new List<Shop> { new Shop { Id = 5, Name = "five" }, new Shop { Id = 2, Name = "TWO" } };
                var operation = Update(connection, "za_output_shops", new ColumnMapping<Shop>(x => x.Rate, ColumnMappingDirectionType.Output), shops);

                operation.Executor.ExecuteActions(operation.Executor.CreateActions());

                Assert.Equal(new[] { 0m, 2m }, shops.Select(s => s.Rate));
            }
        }

        [Fact]
        public void An_update_that_misses_a_row_raises_the_concurrency_exception_with_that_entity()
        {
            using (var connection = PostgreSqlServerTests.Open("za_concurrent_shops", "(\"Id\" int PRIMARY KEY, \"Name\" text NULL, \"Rate\" numeric NOT NULL); INSERT INTO za_concurrent_shops VALUES (1, 'one', 1), (2, 'two', 2)"))
            {
                var missing = new Shop { Id = 5, Name = "five", Rate = 5 };
                var operation = Update(connection, "za_concurrent_shops", new ColumnMapping<Shop>(x => x.Rate, ColumnMappingDirectionType.Output) { IsConcurrencyColumn = true }, new List<Shop> { new Shop { Id = 2, Name = "TWO", Rate = 2 }, missing });

                var failed = Assert.Throws<DbBulkOperationConcurrencyException>(() => operation.Executor.ExecuteActions(operation.Executor.CreateActions()));

                Assert.Same(missing, failed.Entries.Single());
            }
        }
    }
}
