using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Xunit;
using Z.BulkOperations;

namespace Z.EntityFramework.Extensions.Tests
{
    /// <summary>
    /// The SQL each provider's builder writes for table Orders (Id: identity key, Name) and
    /// InsertIfNotExists, with the operation's columns laid out as its preparation leaves them; the licence check, which comes
    /// after the preparation, is not passed.
    /// </summary>
    public class ProviderSqlTests
    {
        internal static BulkOperation Orders(BulkOperationActionType action, string table, System.Func<string, string> quote, object keyType, object nameType, object indexType)
        {
            var operation = new BulkOperation { ActionType = action, InsertIfNotExists = true };
            var config = operation.Config;
            config.DestinationTableName = table;

            var id = Column("Id", quote, keyType, true);
            var name = Column("Name", quote, nameType, false);
            var index = new ColumnMapping2 { ColumnName = "DRALAVEL_Index", StagingName = "DRALAVEL_Index", DestinationName = quote("DRALAVEL_Index"), IsRowIndex = true, Source = new DefaultAccessor(), Column = new ColumnInfo { Name = "DRALAVEL_Index", Schema = "int", DefaultValue = indexType } };

            config.Table = new Z.BulkOperations.Internal.InformationSchema.Table { Name = table, Identity = id.Column };
            config.AllMappings.AddRange(new[] { id, name });
            config.InputMappings.Add(name);
            config.PrimaryKeys.Add(id);
            config.InsertColumns.Add(name);
            config.AllInsertColumns.AddRange(new[] { id, name });
            config.UpdateColumns.Add(name);
            config.StagingColumns.AddRange(new[] { name, id, index });
            config.KeyStagingColumns.AddRange(new[] { id, index });
            return operation;
        }

        private static ColumnMapping2 Column(string name, System.Func<string, string> quote, object type, bool key)
        {
            return new ColumnMapping2
            {
                ColumnName = name,
                DestinationName = quote(name),
                StagingName = quote(name),
                IsPrimaryKey = key,
                IsIdentity = key,
                Column = new ColumnInfo { Name = name, TypeName = quote(name), DefaultValue = type, Scale = key ? 4 : 100, IsNullable = key }
            };
        }

        private static string Flat(string sql)
        {
            return System.Text.RegularExpressions.Regex.Replace(sql, @"\s+", " ").Trim();
        }

        [Fact]
        public void SqlServer_insert_merges_the_staging_rows_of_the_batch_by_index_range()
        {
            var operation = Orders(BulkOperationActionType.Insert, "[dbo].[Orders]", n => "[" + n + "]", SqlDbType.Int, SqlDbType.NVarChar, SqlDbType.Int);
            var context = new BulkOperationContext { Operation = operation, Kind = ActionKind.BulkRows, BaseTableName = "#ZZZ_Orders", EndOrdinal = 0, StartOrdinal = 9 };
            var command = new SqlCommand();

            new BulkSqlBuilder4().BuildMergeInsert(context, command);

            Assert.Equal("MERGE INTO [dbo].[Orders] AS DestinationTable USING ( SELECT * FROM #ZZZ_Orders WHERE DRALAVEL_Index >= @IndexStart AND DRALAVEL_Index <= @IndexEnd ) AS StagingTable ON DestinationTable.[Id] = StagingTable.[Id] WHEN NOT MATCHED THEN INSERT ( [Name] ) VALUES ( [Name] ) ;", Flat(command.CommandText));
            Assert.Equal(new[] { "@IndexStart", "@IndexEnd" }, new[] { command.Parameters[0].ParameterName, command.Parameters[1].ParameterName });
        }

        [Fact]
        public void SqlServer_update_with_encrypted_columns_copies_the_staging_table_under_the_staging_names()
        {
            var operation = Orders(BulkOperationActionType.Update, "[dbo].[Orders]", n => "[" + n + "]", SqlDbType.Int, SqlDbType.NVarChar, SqlDbType.Int);
            operation.HasColumnEncrypted = true;
            // An aliased key, as the update of saved entities stages its keys.
            operation.Config.PrimaryKeys[0].StagingName = "ZZZPredicate_1";
            var command = new SqlCommand();

            new BulkSqlBuilder4().BuildTemporaryTable(new BulkOperationContext { Operation = operation, BaseTableName = "#ZZZ_Orders" }, command);

            Assert.Equal("SELECT TOP 0 [Name] AS [Name], CONVERT(INT, 1) AS ZZZPredicate_1, 1 AS DRALAVEL_Index INTO #ZZZ_Orders FROM [dbo].[Orders];", command.CommandText);
        }

        [Fact]
        public void MySql_insert_if_not_exists_selects_one_parameter_row_per_source_row_whose_key_is_new_in_index_order()
        {
            var operation = Orders(BulkOperationActionType.Insert, "`Orders`", n => "`" + n + "`", 3, 253, 3);
            var context = new BulkOperationContext { Operation = operation, Kind = ActionKind.Bulk, EndOrdinal = 0, StartOrdinal = 1 };
            var command = new MySql.Data.MySqlClient.MySqlCommand();

            new BulkSqlBuilder().AppendInsertCommand(context, command);

            Assert.Equal("INSERT INTO `Orders` (`Name`) SELECT `Name` FROM ( SELECT @0_0 AS `Name`, @0_1 AS `Id`, @0_2 AS DRALAVEL_Index UNION ALL SELECT @1_0 AS `Name`, @1_1 AS `Id`, @1_2 AS DRALAVEL_Index ) AS StagingTable WHERE NOT EXISTS (SELECT 1 FROM `Orders` AS DestinationTable WHERE DestinationTable.`Id` = StagingTable.`Id`) ORDER BY DRALAVEL_Index;", Flat(command.CommandText));
            Assert.Equal(6, command.Parameters.Count);
            Assert.Equal(MySql.Data.MySqlClient.MySqlDbType.VarChar, command.Parameters["@0_0"].MySqlDbType);
        }

        [Fact]
        public void PostgreSql_insert_without_insert_columns_inserts_one_default_row_per_row_of_each_batch()
        {
            var operation = Orders(BulkOperationActionType.Insert, "\"orders\"", n => "\"" + n + "\"", 9, 19, 9);
            operation.Config.InsertColumns.Clear();
            var builder = new BulkCommandBuilder();
            var command = new Npgsql.NpgsqlCommand();

            builder.BuildInsertCommand(new BulkOperationContext { Operation = operation, Kind = ActionKind.BulkRows, BaseTableName = "QuaroRix_1", EndOrdinal = 0, StartOrdinal = 2 }, command);
            Assert.Equal("INSERT INTO \"orders\" AS DestinationTable VALUES (DEFAULT), (DEFAULT), (DEFAULT) ;", Flat(command.CommandText));

            // The last batch holds a single row.
            builder.BuildInsertCommand(new BulkOperationContext { Operation = operation, Kind = ActionKind.BulkRows, BaseTableName = "QuaroRix_1", EndOrdinal = 3, StartOrdinal = 3 }, command = new Npgsql.NpgsqlCommand());
            Assert.Equal("INSERT INTO \"orders\" AS DestinationTable VALUES (DEFAULT) ;", Flat(command.CommandText));
        }

        [Fact]
        public void PostgreSql_update_joins_the_staging_rows_on_the_key()
        {
            var operation = Orders(BulkOperationActionType.Update, "\"public\".\"orders\"", n => "\"" + n + "\"", 9, 19, 9);
            var context = new BulkOperationContext { Operation = operation, Kind = ActionKind.BulkRows, BaseTableName = "QuaroRix_1", EndOrdinal = 0, StartOrdinal = 9 };
            var command = new Npgsql.NpgsqlCommand();

            new BulkCommandBuilder().BuildUpdateCommand(context, command);

            Assert.Equal("UPDATE \"public\".\"orders\" AS DestinationTable SET \"Name\" = StagingTable.\"Name\" FROM ( SELECT * FROM QuaroRix_1 WHERE DRALAVEL_Index >= @IndexStart AND DRALAVEL_Index <= @IndexEnd ) AS StagingTable WHERE DestinationTable.\"Id\" = StagingTable.\"Id\" ;", Flat(command.CommandText));
        }
    }
}
