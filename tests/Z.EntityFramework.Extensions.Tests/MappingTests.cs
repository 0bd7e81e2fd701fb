using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Z.BulkOperations;

namespace Z.EntityFramework.Extensions.Tests
{
    /// <summary>
    /// How an operation sorts its columns before the licence check refuses it, on a PostgreSQL
    /// table (ZBULK_PG, as in PostgreSqlServerTests).
    /// </summary>
    public class MappingTests
    {
        [Fact]
        public void An_update_matches_rows_on_the_table_key_and_sets_the_other_mapped_columns()
        {
            // Each test has its own table: the operation caches a table's schema for the process.
            using (var connection = PostgreSqlServerTests.Open("za_keyed_shops", "(\"Id\" int PRIMARY KEY, \"Name\" text NULL, \"Rate\" numeric NOT NULL)"))
            {
                var operation = new BulkOperation<Shop> { Connection = connection, DestinationTableName = "za_keyed_shops" };

                var refused = Assert.Throws<Exception>(() => operation.BulkUpdate(new List<Shop> { new Shop { Id = 1, Name = "a", Rate = 1m } }));

                Assert.Equal("Invalid License.", refused.Message);
                Assert.Equal(new[] { "Id" }, operation.Config.PrimaryKeys.Select(c => c.ColumnName));
                Assert.Equal(new[] { "Name", "Rate" }, operation.Config.UpdateColumns.Select(c => c.ColumnName));
                Assert.Equal(new[] { "Id", "Name", "Rate", "DRALAVEL_Index" }, operation.Config.StagingColumns.Select(c => c.ColumnName));
            }
        }

        [Fact]
        public void An_update_keyed_by_an_expression_matches_on_that_column_and_maps_it_once()
        {
            using (var connection = PostgreSqlServerTests.Open("za_named_shops", "(\"Id\" serial PRIMARY KEY, \"Name\" text NULL, \"Rate\" numeric NOT NULL); INSERT INTO za_named_shops (\"Name\", \"Rate\") VALUES ('one', 1), ('two', 2)"))
            {
                var operation = new BulkOperation<Shop> { Connection = connection, DestinationTableName = "za_named_shops", ColumnPrimaryKeyExpression = x => x.Name };

                PostgreSqlServerTests.RunRefused(operation, () => operation.BulkUpdate(new List<Shop> { new Shop { Id = 9, Name = "two", Rate = 20m } }));

                Assert.Equal(new[] { "Name", "Id", "Rate", "DRALAVEL_Index" }, operation.Config.StagingColumns.Select(c => c.ColumnName));
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT \"Rate\" FROM za_named_shops WHERE \"Name\" = 'two'";
                    Assert.Equal(20m, command.ExecuteScalar());
                }
            }
        }

        [Fact]
        public void A_merge_matches_and_compares_on_the_columns_that_its_conditions_name_among_the_automatic_mappings()
        {
            using (var connection = PostgreSqlServerTests.Open("za_matched_shops", "(\"Id\" int PRIMARY KEY, \"Name\" text NULL, \"Rate\" numeric NOT NULL)"))
            {
                var operation = new BulkOperation<Shop> { Connection = connection, DestinationTableName = "za_matched_shops", MergeMatchedAndConditionExpression = x => x.Name, MergeMatchedAndOneNotConditionExpression = x => x.Rate };

                Assert.Equal("Invalid License.", Assert.Throws<Exception>(() => operation.BulkMerge(new List<Shop> { new Shop { Id = 1, Name = "a", Rate = 1m } })).Message);

                Assert.Equal(new[] { "Name" }, operation.Config.MergeMatchColumns.Select(c => c.ColumnName));
                Assert.Equal(new[] { "Rate" }, operation.Config.MergeChangedColumns.Select(c => c.ColumnName));
            }
        }

        [Fact]
        public void An_update_of_a_table_without_key_is_refused_before_the_licence_check()
        {
            using (var connection = PostgreSqlServerTests.Open("za_keyless_shops", "(\"Id\" int NOT NULL, \"Name\" text NULL, \"Rate\" numeric NOT NULL)"))
            {
                var operation = new BulkOperation<Shop> { Connection = connection, DestinationTableName = "za_keyless_shops" };

                var refused = Assert.Throws<Exception>(() => operation.BulkUpdate(new List<Shop> { new Shop { Id = 1, Rate = 1m } }));

                Assert.Equal("An error occured, no primary could be found or resolved.", refused.Message);
            }
        }
    }
}
