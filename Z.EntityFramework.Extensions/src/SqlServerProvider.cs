/*
 * Reads the destination table's columns and indexes into an InformationSchema.Table. It also
 * connects planning to execution: CreateActions plans batches through BulkExecutor2, and
 * ExecuteActions hands them to a SqlBulkWriter, which is also returned as Dialect. The schema
 * comes from two queries on one command and connection. A zero-row select with key info gives the
 * columns, then an INFORMATION_SCHEMA.INDEXES join gives the indexes. Name helpers wrap names in
 * brackets for that SQL.
 */
using System;
using System.Data;
using System.Data.Common;
using Z.BulkOperations;
using Z.BulkOperations.Internal;
using System.Collections.Generic;

/// <summary>
/// A sqlserver schema.
/// </summary>
internal class SqlServerProvider : BulkOperationProviderBase
{
    /// <summary>
    /// Gets the table information.
    /// </summary>
    /// <returns>The table information.</returns>
    internal override Z.BulkOperations.Internal.InformationSchema.Table GetTableSchema()
    {
        var table = new Z.BulkOperations.Internal.InformationSchema.Table()
        {
            Name = Operation.Config.DestinationTableName
        };


        // Extract columns information
        using (var cnn = new ConfiguredConnectionOpener(Operation))
        {
            using (var cmd = cnn.Connection.CreateCommand())
            {
                cmd.Transaction = Operation.Transaction;
                // TOP 0 returns no rows. Combined with CommandBehavior.KeyInfo, the schema table
                // still reports each column's metadata, including IsKey.
                cmd.CommandText = "SELECT TOP 0 * FROM " + QuoteTableName(Operation.Config.DestinationTableName) + ";";

                using (var reader = cmd.ExecuteReader(CommandBehavior.KeyInfo))
                {
                    var schemaTable = CoreExtensions.GetSchemaTable_Core(reader);

                    foreach (DataRow row in schemaTable.Rows)
                    {
                        // The schema row is mapped as follows: Precision takes ColumnOrdinal,
                        // which the writer uses as a field ordinal. Scale takes ColumnSize,
                        // IsIdentity takes IsKey, IsNullable takes IsIdentity, and DefaultValue
                        // takes ProviderType.
                        var column = new ColumnInfo
                        {
                            TypeName = string.Concat("[", row["ColumnName"], "]"),
                            Name = row["ColumnName"].ToString(),
                            Precision = Convert.ToInt32(row["ColumnOrdinal"]),
                            Scale = Convert.ToInt32(row["ColumnSize"]),
                            IsIdentity = Convert.ToBoolean(row["IsKey"]),
                            IsNullable = Convert.ToBoolean(row["IsIdentity"]),
                            DefaultValue = row["ProviderType"]
                        };

                        // A column whose schema IsIdentity is set, stored in IsNullable, becomes
                        // table.Identity. If there are several, the last one wins.
                        if (column.IsNullable)
                            table.Identity = column;

                        // Columns whose schema IsKey is set, stored in IsIdentity, are added to
                        // PrimaryKeyColumns.
                        if (column.IsIdentity)
                            table.PrimaryKeyColumns.Add(column);

                        table.Columns.Add(column);
                    }
                }
                var sql = @"
                    SELECT A.INDEX_NAME, B.COLUMN_NAME, B.ORDINAL_POSITION, PRIMARY_KEY AS IsPrimaryKey, [UNIQUE] AS IsUnique
                    FROM INFORMATION_SCHEMA.INDEXES AS A
                    INNER JOIN INFORMATION_SCHEMA.COLUMNS AS B ON  A.COLUMN_NAME = B.COLUMN_NAME  and A.TABLE_NAME = B.TABLE_NAME 
                    WHERE A.TABLE_NAME = '@(Model.DestinationTableName)'
                    ORDER BY INDEX_NAME, ORDINAL_POSITION
                    ";
                // The table name is put into a quoted SQL literal by plain text replacement, with
                // single quotes doubled, so O'Hara becomes 'O''Hara'.
                sql = sql.Replace("@(Model.DestinationTableName)", Operation.Config.DestinationTableName.Replace("'", "''"));

                cmd.CommandText = sql;

                // The first reader has been disposed by this point, which lets the same command
                // run the index query.
                using (var reader = cmd.ExecuteReader())
                {
                    table.Indexes = new List<IndexInfo>();
                    IndexInfo index = null;

                    // Rows arrive ordered by INDEX_NAME then ORDINAL_POSITION, so an index's
                    // columns are consecutive and a new IndexInfo starts whenever the name
                    // changes. Rows (PK_Users, Id), (PK_Users, Tenant), (IX_Name, Name) give two
                    // indexes, the first holding [Id, Tenant].
                    while (reader.Read())
                    {
                        var indexName = reader.GetString(reader.GetOrdinal("INDEX_NAME"));
                        var columnName = reader.GetString(reader.GetOrdinal("COLUMN_NAME"));
                        var isPrimaryKey = reader.GetBoolean(reader.GetOrdinal("IsPrimaryKey"));
                        var isUnique = reader.GetBoolean(reader.GetOrdinal("IsUnique"));

                        if (index == null || index.Name != indexName)
                        {
                            // IsUnique is filled from the PRIMARY_KEY column and IsPrimaryKey from
                            // UNIQUE. An index whose IsUnique is set becomes table.PrimaryKey.
                            index = new IndexInfo
                                {
                                    Name = indexName,
                                    IsUnique = isPrimaryKey,
                                    IsPrimaryKey = isUnique,
                                    ColumnNames = new List<string>()
                                };
                            table.Indexes.Add(index);

                            if (index.IsUnique)
                            {
                                table.PrimaryKey = index;
                            }
                        }

                        index.ColumnNames.Add(columnName);
                    }
                }
            }

            // ColumnsByName.Add throws on an exact duplicate name. A name already present in
            // ColumnsByNameIgnoreCase is recorded in ColumnNameSet, and the first column keeps its
            // entry.
            foreach (var column in table.Columns)
            {
                table.ColumnsByName.Add(column.Name, column);

                if (table.ColumnsByNameIgnoreCase.ContainsKey(column.Name))
                {
                    table.ColumnNameSet.Add(column.Name);
                }
                else
                {
                    table.ColumnsByNameIgnoreCase.Add(column.Name, column);
                }
            }
        }
        
        return table;
    }

    /// <summary>
    /// Wraps the text in brackets.
    /// </summary>
    /// <param name="text">The text.</param>
    /// <returns>The bracketed text.</returns>
    internal override string QualifyTableName(string text)
    {
        return '[' + text + ']';
    }

    /// <summary>
    /// Returns the given text unchanged.
    /// </summary>
    /// <param name="text">The text.</param>
    /// <returns>The text.</returns>
    internal override string GetDropTableSql(string text)
    {
        return text;
    }

    /// <summary>
    /// A name that already starts with "[" is returned unchanged. "dbo.Users" becomes
    /// "[dbo].[Users]", and "Users" becomes "[Users]".
    /// </summary>
    internal static string QuoteTableName(string tableName)
    {
        if (CoreExtensions.StartsWith_InvariantCulture_Core(tableName, "["))
        {
            return tableName;
        }

        if (tableName.Contains("."))
        {
            var first = tableName.Split('.')[0];
            var last = tableName.Split('.')[1];
            return "[" + first + "].[" + last + "]";
        }
        else
        {
            return "[" + tableName + "]";
        }
    }

    /// <summary>
    /// Releases the resources.
    /// </summary>
    internal override void ReleaseResources()
    {
        return;
    }

    internal override BulkOperationExecutor Dialect
    {
        get
        {
            // Dialect and ExecuteActions share this one writer instance.
            return _writer;
        }
    }

    internal override List<BulkOperationContext> CreateActions()
    {
        return _executor.Execute(Operation);
    }

    internal override void ExecuteActions(List<BulkOperationContext> contexts)
    {
        _writer.Execute(contexts);
    }

    internal override string GetWorkingTableName()
    {
        // A connection is opened only to read DataSource. With DataSource "db" and table "Users",
        // the result is "SqlServerProvider;db.Users"; the class has no namespace, so FullName is
        // just its name.
        using (var cnn = new ConfiguredConnectionOpener(Operation))
        {
            DbConnection connection = cnn.Connection;
            return GetType().FullName + ";" + connection.DataSource + "." + Operation.Config.DestinationTableName;
        }
    }

    /// <summary>
    /// Each provider instance owns one writer and one planner executor, created with it.
    /// </summary>
    private readonly SqlBulkWriter _writer = new SqlBulkWriter();
    private readonly BulkExecutor2 _executor = new BulkExecutor2();
}
