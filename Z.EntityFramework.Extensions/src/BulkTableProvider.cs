/*
 * Supplies the table-metadata and batching side of bulk operations against PostgreSQL (the
 * metadata checks Npgsql provider type names): it wraps table names in double quotes, reads column
 * metadata by running a zero-row SELECT per table, and stores each resulting Table in the shared
 * InformationSchemaManager.TableCache. The cache key is built from the connection's data source,
 * database and quoted name. LoadTable normalizes the names, can skip cached ones, and calls
 * LoadTableSchemas, which turns each column's .NET type into a numeric type code and may run a
 * second Information_Schema query. Readers are opened through ExecuteReaderWithRetry, which
 * retries transient SqlExceptions via RetryOnTransientError. Building and running the batches is
 * handed to the batchReader and batchWriter fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using Z.BulkOperations;
using Z.BulkOperations.Internal;
using Z.BulkOperations.Internal.InformationSchema;

internal class BulkTableProvider : BulkOperationProviderBase
{
    /// <summary>
    /// Returned by Dialect and used by ExecuteActions, so one writer instance serves every batch
    /// run by this provider.
    /// </summary>
    internal PostgresBulkWriter batchWriter = new PostgresBulkWriter();
    /// <summary>
    /// Turns the current Operation into the contexts that CreateActions returns.
    /// </summary>
    internal BatchReader batchReader = new BatchReader();

    /// <summary>
    /// Opens a reader and logs the command when a Logger is set or UseLogDump is on. Only
    /// SqlException is caught: a transient one goes to RetryOnTransientError, which re-enters this
    /// method with retry raised by one, and any other is logged and rethrown unchanged.
    /// </summary>
    public DbDataReader ExecuteReaderWithRetry(DbCommand cmd, CommandBehavior behavior, BulkOperation bulk, int retry = 0)
    {
        try
        {
            if (bulk.Logger != null || bulk.UseLogDump)
            {
                bulk.LogCommandStart(cmd);
            }

            DbDataReader reader = cmd.ExecuteReader(behavior);

            if (bulk.Logger != null || bulk.UseLogDump)
            {
                // The completion log always reports the SqlDataReader type name, whatever reader
                // type the command actually returned.
                bulk.LogCommandCompleted(cmd, typeof(SqlDataReader).Name);
            }

            return reader;
        }
        catch (SqlException sqlException)
        {
            if (TransientErrorDetector.IsTransient(sqlException))
            {
                return RetryOnTransientError<DbDataReader>(bulk, retry, sqlException, r => ExecuteReaderWithRetry(cmd, behavior, bulk, r));
            }
            else
            {
                if (bulk.Logger != null || bulk.UseLogDump)
                {
                    bulk.LogException(sqlException);
                }

                throw;
            }
        }
    }

    /// <summary>
    /// The loop body always returns, so it acts as a single check: while retry is below RetryCount
    /// it logs, optionally sleeps, and calls action with retry+1. Repeated failures come back here
    /// through that call. For example, with RetryCount 3 the calls pass retry 1, 2 and 3, and the
    /// fourth transient failure, arriving with retry 3, reaches the throw below.
    /// </summary>
    public static T RetryOnTransientError<T>(BulkOperation bulk, int retry, SqlException exception, Func<int, T> action)
    {
        while (retry < bulk.RetryCount)
        {
            // A zero RetryInterval means retry at once with no sleep.
            bool retryIntervalEnabled = bulk.RetryInterval != default(TimeSpan);
            if (bulk.Logger != null || bulk.UseLogDump)
            {
                bulk.LogRetry(exception, bulk.RetryInterval);
            }

            if (retryIntervalEnabled)
            {
                Thread.Sleep(bulk.RetryInterval);
            }

            retry++;
            return action(retry);
        }

        // The original SqlException is kept as the inner exception so the last transient error
        // stays visible.
        var ex = new Exception($"The number of retry (RetryCount property) allowed for transient error is exceeded: {bulk.RetryCount}. See the inner exception for details.", exception);
        if (bulk.Logger != null || bulk.UseLogDump)
        {
            bulk.LogException(ex);
        }

        throw ex;
    }

    /// <summary>
    /// Adds double quotes around the text as it is, without escaping quotes inside it.
    /// </summary>
    internal override string QualifyTableName(string text)
    {
        return '"' + text + '"';
    }

    /// <summary>
    /// Produces the quoted form used for both SQL and cache keys. A name already starting with a
    /// double quote is returned untouched, which makes repeated calls stable. For example, Orders
    /// becomes "Orders" and dbo.Orders becomes "dbo"."Orders", with the part before the first dot
    /// used as the schema.
    /// </summary>
    internal override string GetDropTableSql(string scopeIdentityForBulkOperation)
    {
        if (CoreExtensions.StartsWith_InvariantCulture_Core(scopeIdentityForBulkOperation, "\""))
        {
            return scopeIdentityForBulkOperation;
        }

        if (scopeIdentityForBulkOperation.Contains("."))
        {
            string schema = scopeIdentityForBulkOperation.Split('.')[0];
            string table = scopeIdentityForBulkOperation.Split('.')[1];
            return '"' + schema + '"' + '.' + '"' + table + '"';
        }

        return '"' + scopeIdentityForBulkOperation + '"';
    }

    /// <summary>
    /// Returns the Table of the first dictionary entry, or null when no names remain after
    /// filtering. Names must be distinct once quoted, because ToDictionary throws on duplicate
    /// keys.
    /// </summary>
    internal Table LoadTable(bool isCore, params string[] tableNames)
    {
        // Names are quoted first so that Table.Name, the dictionary keys and the cache keys all
        // use the same form.
        tableNames = tableNames.Select(GetDropTableSql).ToArray();

        if (isCore)
        {
            // With isCore set, tables already in the cache are not reloaded. If every name is
            // cached, the method returns null rather than a cached Table.
            tableNames = tableNames.Where(IsTableNotCached).ToArray();
        }

        if (tableNames.Length == 0)
        {
            return null;
        }

        var tables = new Dictionary<string, Table>();

        using (var opener = new NamedConnectionOpener(Operation))
        {
            // The opener is disposed once the schemas are read. BuildCacheKey below opens its own
            // connection for each table.
            tables = LoadTableSchemas(opener, tableNames).ToDictionary(p => p.Name);
        }

        foreach (var kv in tables)
        {
            var tableReverse = kv.Value;

            foreach (var column in tableReverse.Columns)
            {
                tableReverse.ColumnsByName.Add(column.Name, column);
                // A name already present in ColumnsByNameIgnoreCase is recorded in ColumnNameSet
                // instead, so the first column seen under that key stays the lookup target.
                if (tableReverse.ColumnsByNameIgnoreCase.ContainsKey(column.Name))
                {
                    tableReverse.ColumnNameSet.Add(column.Name);
                }
                else
                {
                    tableReverse.ColumnsByNameIgnoreCase.Add(column.Name, column);
                }
            }

            var key = BuildCacheKey(tableReverse.Name);
            // AddOrUpdate replaces any existing entry, so a fresh load always overwrites the
            // cached metadata.
            InformationSchemaManager.TableCache.AddOrUpdate(key, tableReverse, (existingKey, existingTable) => tableReverse);
        }

        return tables.First().Value;
    }

    /// <summary>
    /// Sends every table's LIMIT 0 query in one command and walks the result sets in order. Each
    /// result set is matched to tableNames[list.Count], so the Table names follow the order of the
    /// input array.
    /// </summary>
    internal List<Table> LoadTableSchemas(NamedConnectionOpener opener, params string[] tableNames)
    {
        var list = new List<Table>();

        string sql = "";

        string select = "SELECT * FROM {0} LIMIT 0;" + Environment.NewLine;

        string command = sql + string.Join(Environment.NewLine, tableNames.Select
          (p => (select.Replace("{0}", p))));

        DbCommand cmd = opener.Connection.CreateCommand();
        try
        {
            cmd.Transaction = Operation.Transaction;
            cmd.CommandText = command;
            var dateTimeOffsetColumnNames = new List<string>();
            var schemaName = "";
            var tableName = "";
            bool mySQLDateTime = true;
            // KeyInfo asks the provider to fill key and base-table columns such as IsKey,
            // BaseSchemaName and BaseTableName in the schema table read below.
            using (DbDataReader reader = ExecuteReaderWithRetry(cmd, CommandBehavior.KeyInfo, Operation, 0))
            {
                do
                {
                    DataTable table = CoreExtensions.GetSchemaTable_Core(reader);

                    var tableReverse = new Table { Name = tableNames[list.Count] };
                    list.Add(tableReverse);

                    foreach (DataRow row in table.Rows)
                    {
                        // The schema-table fields are copied as the code names them: ColumnOrdinal
                        // into Precision, ColumnSize into Scale, IsKey into IsIdentity and
                        // IsAutoIncrement into IsNullable, with DataTypeName kept in Comment when
                        // present.
                        var column = new ColumnInfo
                        {
                            TypeName = "\"" + row["ColumnName"] + "\"",
                            Name = row["ColumnName"].ToString(),
                            Precision = Convert.ToInt32(row["ColumnOrdinal"]),
                            Scale = Convert.ToInt32(row["ColumnSize"]),
                            IsIdentity = Convert.ToBoolean(row["IsKey"]),
                            IsNullable = Convert.ToBoolean(row["IsAutoIncrement"]),
                            Comment = table.Columns.Contains("DataTypeName") ? row["DataTypeName"].ToString() : "",
                        };
                        // Both values are overwritten on every row, so after the loop they hold
                        // the last column of the last result set.
                        schemaName = row["BaseSchemaName"].ToString();
                        tableName = row["BaseTableName"].ToString();

                        // The .NET type name is lowercased with the invariant culture before
                        // matching. Any type without a case below aborts the whole load with an
                        // exception.
                        string dataType = CoreExtensions.ToLower_InvariantCulture_Core(row["DataType"].ToString());
                        switch (dataType)
                        {
                            case "system.byte[]":
                                column.DefaultValue = 4;
                                break;
                            case "system.char":
                                column.DefaultValue = 6;
                                break;
                            case "system.datetime":
                                // Only a column whose provider type is NpgsqlDate gets code 7
                                // directly. Doing so also clears mySQLDateTime, which turns off
                                // the Information_Schema follow-up for the whole call.
                                if (row["ProviderSpecificDataType"].ToString() == "NpgsqlTypes.NpgsqlDate")
                                {
                                    mySQLDateTime = false;
                                    column.DefaultValue = 7;
                                }
                                else if (table.Columns.Contains("DataTypeName") && (row["DataTypeName"].ToString() == "timestamptz" || row["DataTypeName"].ToString() == "timestamp with time zone"))
                                {
                                    column.DefaultValue = 26;
                                }
                                else
                                {
                                    // Plain timestamps get code 21 for now and are queued so the
                                    // follow-up query can reassign date columns.
                                    dateTimeOffsetColumnNames.Add(column.Name);
                                    column.DefaultValue = 21;
                                }
                                break;
                            case "system.decimal":
                                column.DefaultValue = 13;
                                break;
                            case "system.double":
                                column.DefaultValue = 8;
                                break;
                            case "system.int32":
                                column.DefaultValue = 9;
                                break;
                            case "system.int64":
                                column.DefaultValue = 1;
                                break;
                            case "system.single":
                                column.DefaultValue = 17;
                                break;
                            case "system.string":
                            case "character varying":
                                column.DefaultValue = 19;
                                break;
                            case "system.timespan":
                                // The same pattern as DateTime: NpgsqlTimeSpan maps straight to 30
                                // and clears the flag, while other TimeSpan columns get 20 and are
                                // queued for the follow-up.
                                if (row["ProviderSpecificDataType"].ToString() == "NpgsqlTypes.NpgsqlTimeSpan")
                                {
                                    mySQLDateTime = false;
                                    column.DefaultValue = 30;
                                }
                                else
                                {
                                    dateTimeOffsetColumnNames.Add(column.Name);
                                    column.DefaultValue = 20;
                                }
                                break;
                            case "system.boolean":
                                column.DefaultValue = 2;
                                break;
                            case "system.guid":
                                column.DefaultValue = 27;
                                break;
                            case "system.int16":
                                column.DefaultValue = 18;
                                break;
                            default:
                                throw new Exception("Oops! Unsupported types : " + dataType);
                        }

                        // The last column with IsNullable set becomes the table's Identity.
                        if (column.IsNullable)
                        {
                            tableReverse.Identity = column;
                        }

                        if (column.IsIdentity)
                        {
                            tableReverse.PrimaryKeyColumns.Add(column);
                        }

                        tableReverse.Columns.Add(column);
                    }
                } while (reader.NextResult());
            }

            // The follow-up runs only when queued columns exist and no Npgsql date or timespan
            // type was seen. It uses the schema and table names from the last row read, and
            // changes apply to the last Table in the list.
            if (mySQLDateTime && dateTimeOffsetColumnNames.Count > 0)
            {
                Table tableLast = list.Last();
                string getInformationDataTypes = @"
SELECT column_name, data_type FROM Information_Schema.Columns 
WHERE table_schema = @schemaName
AND  table_name = @tableName
ORDER BY data_type
";
                command = getInformationDataTypes;
                // The same command object is reused, with the two parameters added to it for this
                // query.
                cmd.CommandText = command;

                DbParameter schemaParameter = cmd.CreateParameter();
                schemaParameter.ParameterName = "@schemaName";
                schemaParameter.Value = schemaName;
                cmd.Parameters.Add(schemaParameter);

                DbParameter tableParameter = cmd.CreateParameter();
                tableParameter.ParameterName = "@tableName";
                tableParameter.Value = tableName;
                cmd.Parameters.Add(tableParameter);

                var dataTypes = new Dictionary<string, string>();
                using (DbDataReader reader = ExecuteReaderWithRetry(cmd, CommandBehavior.Default, Operation, 0))
                {
                    while (reader.Read())
                    {
                        // Dictionary.Add throws if the query returns the same column name twice.
                        dataTypes.Add(reader.GetString(0), reader.GetString(1));
                    }
                }

                foreach (string name in dateTimeOffsetColumnNames)
                {
                    // A queued column missing from Information_Schema makes this indexer throw
                    // KeyNotFoundException. Types other than date or interval keep the code 21 or
                    // 20 set earlier.
                    string type = dataTypes[name];
                    if (type == "date")
                    {
                        tableLast.Columns.Find(i => i.Name == name).DefaultValue = 7;
                    }
                    else if (type == "interval")
                    {
                        tableLast.Columns.Find(i => i.Name == name).DefaultValue = 30;
                    }
                }
            }
        }
        finally
        {
            cmd?.Dispose();
        }

        return list;
    }

    private bool IsTableNotCached(string tableName)
    {
        // The name passed in is already quoted, so GetDropTableSql inside BuildCacheKey returns it
        // unchanged and the key matches the one stored by LoadTable.
        return !InformationSchemaManager.TableCache.ContainsKey(BuildCacheKey(tableName));
    }

    #region Abstract override

    /// <summary>
    /// Calls LoadTable with isCore false, so the destination table is always read from the database
    /// and the cache entry refreshed.
    /// </summary>
    internal override Table GetTableSchema()
    {
        return LoadTable(false, Operation.Config.DestinationTableName);
    }

    /// <summary>
    /// Caps BatchSize so one batch stays within 2090 parameters, counting one per staging column
    /// (key columns only for Delete). For example, 10 staging columns give 2090 / 10 = 209, and
    /// BatchSize becomes the smaller of its current value and 209.
    /// </summary>
    internal override void ReleaseResources()
    {
        int parameterLimit = 2090;

        int primaryKeyCount = Operation.ActionType == BulkOperationActionType.Delete
            ? Operation.Config.KeyStagingColumns.Count
            : Operation.Config.StagingColumns.Count;

        int pageSize = parameterLimit / primaryKeyCount;

        Operation.BatchSize = Math.Min(Operation.BatchSize, pageSize);
    }

    internal override BulkOperationExecutor Dialect
    {
        get { return batchWriter; }
    }

    internal override List<BulkOperationContext> CreateActions()
    {
        return batchReader.Execute(Operation);
    }

    internal override void ExecuteActions(List<BulkOperationContext> data)
    {
        batchWriter.Execute(data);
    }

    /// <summary>
    /// The working table name is the full cache key, not the bare quoted table name.
    /// </summary>
    internal override string GetWorkingTableName()
    {
        return BuildCacheKey(Operation.Config.DestinationTableName);
    }
    #endregion

    /// <summary>
    /// Opens a connection only to read DataSource and Database. The key looks like
    /// provider-type-name;host.db."Orders", so the same table on different servers or databases
    /// gets separate cache entries.
    /// </summary>
    internal string BuildCacheKey(string tableName)
    {
        using (var opener = new NamedConnectionOpener(Operation))
        {
            DbConnection dbConnection = opener.Connection;
            return GetType().FullName + ";" + dbConnection.DataSource + "." + dbConnection.Database + "." + GetDropTableSql(tableName);
        }
    }
}
