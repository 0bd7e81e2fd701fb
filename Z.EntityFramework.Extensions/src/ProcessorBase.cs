/*
 * Reads table column metadata by running one "SELECT * ... LIMIT 0" per table in a single batch
 * and reading each result set's schema table. It then caches the resulting Table objects under a
 * key built from the provider type, data source, database and quoted table name. Names are first
 * quoted by GetDropTableSql, and that same form is used in the query, the dictionary and the cache
 * key. Batch size is capped from a column count, and row fetching and writing are handed to the
 * EntityReader2 and EntityWriter fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Z.BulkOperations;
using Z.BulkOperations.Internal;
using Z.BulkOperations.Internal.InformationSchema;

internal class ProcessorBase : BulkOperationProviderBase
{
    #region Methods

    /// <summary>
    /// Runs the command and returns the open reader, which the caller must dispose. Start and
    /// completion are logged when a logger is set or log dump is on.
    /// </summary>
    public DbDataReader ExecuteReaderLogged(DbCommand dbCommand, CommandBehavior commandBehavior, Z.BulkOperations.BulkOperation bulkOperation, int skipRows = 0)
    {
        Action<string> logger = bulkOperation.Logger;
        if (logger != null || bulkOperation.UseLogDump)
        {
            bulkOperation.LogCommandStart(dbCommand);
        }

        DbDataReader dbDataReader = dbCommand.ExecuteReader(commandBehavior);
        if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
        {
            bulkOperation.LogCommandCompleted(dbCommand, "SqlDataReader");
        }

        return dbDataReader;
    }

    internal override string QualifyTableName(string text)
    {
        // Wraps the name without checking for existing quotes, so Orders becomes "Orders".
        return '\"' + text + '\"';
    }

    internal override string GetDropTableSql(string text)
    {
        // A name that already starts with a double quote is returned as is, so quoting twice still
        // gives "Orders" and not ""Orders"".
        if (text.StartsWith_InvariantCulture_Core("\""))
        {
            return text;
        }

        return '\"' + text + '\"';
    }

    internal Table LoadTableSchemas(bool skipCachedTables, params string[] tableNames)
    {
        Dictionary<string, Table> tables = null;
        tableNames = tableNames.Select(GetDropTableSql).ToArray();

        if (skipCachedTables)
            tableNames = tableNames.Where(q => !InformationSchemaManager.TableCache.ContainsKey(BuildCacheKey(q))).ToArray();
        if (tableNames.Length == 0)
            return null;

        tables = new Dictionary<string, Table>();
        using (var cn = OpenConnection())
        {
            using (var cmd = cn.Connection.CreateCommand())
            {
                cmd.Transaction = Operation.Transaction;
                cmd.CommandText = BuildSchemaQuery(tableNames);
                // KeyInfo asks the provider to fill key details such as IsKey in the schema table.
                using (var dr = ExecuteReaderLogged(cmd, CommandBehavior.KeyInfo, Operation))
                {
                    // i pairs each result set with the name at the same position, which relies on
                    // the statements being built in tableNames order.
                    int i = 0;
                    do
                    {
                        var tableSchema = dr.GetSchemaTable_Core();
                        var table = new Table();
                        // Dictionary.Add throws if the same table name is passed twice.
                        tables.Add(tableNames[i], table);
                        table.Name = tableNames[i];
                        foreach (DataRow row in tableSchema.Rows)
                        {
                            var column = new ColumnInfo();
                            table.Columns.Add(column);

                            column.Name = row["ColumnName"].ToString();
                            column.TypeName = "\"" + column.Name + "\"";
                            // Boolean fields are compared as strings: IsKey is stored in
                            // IsIdentity, IsAutoIncrement in IsNullable, and ColumnSize in Scale.
                            // The column flagged in IsNullable becomes table.Identity, and
                            // IsIdentity columns become primary key columns.
                            column.IsIdentity = row["IsKey"].ToString() == "True";
                            column.IsNullable = row["IsAutoIncrement"].ToString() == "True";
                            column.Scale = Convert.ToInt32(row["ColumnSize"]);
                            // Microsoft.Data.Sqlite's schema table has no ProviderType: the DbType comes from DataType.
                            column.DefaultValue = tableSchema.Columns.Contains("ProviderType") ? (DbType)row["ProviderType"] : DbTypeMapper.ConvertToDbType((Type)row["DataType"]);
                            int type = Convert.ToInt32(column.DefaultValue);

                            if (column.IsNullable)
                            {
                                table.Identity = column;
                            }

                            if (column.IsIdentity)
                            {
                                table.PrimaryKeyColumns.Add(column);
                            }
                        }

                        // a single Int64 key column is treated as auto increment
                        if (table.Identity == null && table.PrimaryKeyColumns.Count == 1 && (DbType)table.PrimaryKeyColumns[0].DefaultValue == DbType.Int64)
                        {
                            // For example, a table with no auto-increment flag whose only key
                            // reads as Int64 gets that key as its Identity, also marked through
                            // IsNullable.
                            table.PrimaryKeyColumns[0].IsNullable = true;
                            table.Identity = table.PrimaryKeyColumns[0];
                        }

                        i += 1;
                    }
                    while (dr.NextResult());
                }
            }
        }

        // Fewer tables than names means a result set was missing; the message lists each name
        // absent from the dictionary.
        if (tables.Count != tableNames.Length)
        {
            var names = string.Join(", ", tableNames.Where(q => !tables.ContainsKey(q)));
            throw new Exception($"One or more table could not be found in the database: {names}");
        }

        foreach (var kp in tables)
        {
            var table = kp.Value;
            foreach (var column in table.Columns)
            {
                // ColumnsByName.Add throws on an exact duplicate. A name ColumnsByNameIgnoreCase
                // already holds goes into ColumnNameSet instead, so the first column keeps that
                // entry.
                table.ColumnsByName.Add(column.Name, column);
                if (table.ColumnsByNameIgnoreCase.ContainsKey(column.Name))
                    table.ColumnNameSet.Add(column.Name);
                else
                    table.ColumnsByNameIgnoreCase.Add(column.Name, column);
            }

            string cacheKey = BuildCacheKey(table.Name);
            // AddOrUpdate replaces any existing entry, so reloading a table refreshes its cached
            // schema.
            InformationSchemaManager.TableCache.AddOrUpdate(cacheKey, table, (k, v) => table);
        }

        // The first enumerated table is returned; the other loaded tables are reached through
        // TableCache.
        return tables.First().Value;
    }

    internal string BuildSchemaQuery(params string[] tableNames)
    {
        // For "Orders" this gives SELECT  * FROM  "Orders" LIMIT 0;, which returns no rows but
        // full column metadata. The statements are joined by newlines into one batch.
        string template = "SELECT  * FROM  @(Model.Destination) LIMIT 0;";
        var sqlStatements = new List<string>();
        foreach (string tableName in tableNames)
        {
            sqlStatements.Add(template.Replace("@(Model.Destination)", tableName));
        }

        return string.Join(Environment.NewLine, sqlStatements);
    }

    internal override Table GetTableSchema()
    {
        return LoadTableSchemas(false, Operation.Config.DestinationTableName);
    }

    internal override void ReleaseResources()
    {
        // Caps rows per batch so rows times counted columns stays at or below 998. For example, 10
        // staging columns give 998 / 10 = 99 rows; a Delete counts only primary key columns.
        int max = 998;
        int count = Operation.ActionType == BulkOperationActionType.Delete ? Operation.Config.PrimaryKeys.Count : Operation.Config.StagingColumns.Count;
        int batchSizeLimit = max / count;
        Operation.BatchSize = Math.Min(Operation.BatchSize, batchSizeLimit);
    }

    internal override BulkOperationExecutor Dialect
    {
        get
        {
            return Inserter;
        }
    }

    internal override List<BulkOperationContext> CreateActions()
    {
        // The contexts built here are passed to ExecuteActions, which hands them to the writer.
        return Fetcher.Execute(Operation);
    }

    internal override void ExecuteActions(List<BulkOperationContext> datas)
    {
        Inserter.Execute(datas);
    }

    internal override string GetWorkingTableName()
    {
        // The working table name is the full cache key string, including provider type and
        // connection details.
        return BuildCacheKey(Operation.Config.DestinationTableName);
    }

    /// <summary>
    /// The connection of the System.Data.SQLite driver; SQLiteMicrosoftProvider opens the
    /// Microsoft.Data.Sqlite one.
    /// </summary>
    internal virtual ConnectionHolder OpenConnection()
    {
        return new ScopedConnectionOpener(Operation);
    }

    internal string BuildCacheKey(string tableName)
    {
        // A connection is opened just to read DataSource and Database, and is disposed when the
        // key has been built.
        using (var cn = OpenConnection())
        {
            var dbconn = cn.Connection;
            return GetType().FullName + ";" + dbconn.DataSource + "." + dbconn.Database + "." + GetDropTableSql(tableName);
        }
    }
    #endregion

    /// <summary>
    /// Created once per ProcessorBase object; Dialect and ExecuteActions share this same writer.
    /// </summary>
    internal EntityWriter Inserter = new EntityWriter();
    internal EntityReader2 Fetcher = new EntityReader2();
}
