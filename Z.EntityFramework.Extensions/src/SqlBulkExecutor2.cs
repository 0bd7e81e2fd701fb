/*
 * Runs bulk operations against SQL Server. Rows are streamed with SqlBulkCopy, either straight
 * into the destination table or into a staging table. SQL built by the shared BulkSqlBuilder4 then
 * applies insert, update, merge or delete from that staging table. Each Header/Body pair writes
 * the command text and binds its parameters; the matching Footer runs the command, either as a
 * query whose OUTPUT rows feed audit entries and generated values through the Apply*Result
 * methods, or as a non-query. Temporary tables are registered in Config.TemporaryTables when
 * created, unregistered after cleanup, and dropped in bulk by ResetOutputState. A SqlException
 * that TransientErrorDetector reports as a deadlock is retried through
 * SqlServerSchemaProvider.WithRetry with a growing try count.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.Linq;
using System.Linq;
using DynamicQueryable = System.Linq.Dynamic.Core.DynamicQueryableExtensions;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Threading;
using Z.BulkOperations;
using Z.BulkOperations.Internal;

// ReSharper disable once CheckNamespace
internal class SqlBulkExecutor2 : BulkOperationExecutor
{
    /// <summary>
    /// Single builder instance used by every Build* and Bind* override here, so the SQL text and
    /// the parameters that a Footer later executes come from the same object.
    /// </summary>
    private readonly BulkSqlBuilder4 sqlBuilder = new BulkSqlBuilder4();

    public void OnOperationBegin(BulkOperation bulk)
    {
    }

    /// <summary>
    /// Blocks the calling thread for the operation's DelayInterval. It is called from the
    /// SqlRowsCopied handler in RunBulkCopy and between MERGE passes in ExecuteDeleteFromQuery; the
    /// context argument is not read.
    /// </summary>
    public void WaitBetweenBatches(BulkOperationContext context, BulkOperation bulk)
    {
        Thread.Sleep(bulk.DelayInterval);
    }

    /// <summary>
    /// Turns each row of an OUTPUT result into one AuditEntry, with the row's "$action" value
    /// choosing the kind. For example, an UPDATE row with a column Name yields an item whose
    /// OldValue comes from Name_zzzdeleted and whose NewValue comes from Name_zzzinserted.
    /// </summary>
    public void BuildAuditEntries(BulkOperation bulk, DataTable dt)
    {
        foreach (DataRow row in dt.Rows)
        {
            // A row whose $action is none of INSERT, UPDATE or DELETE leaves this null, and that
            // null is still added to AuditBag at the end of the loop.
            AuditEntry auditEntry = null;

            if (row["$action"].ToString() == "INSERT")
            {
                AuditEntry insertedAuditEntry = new AuditEntry();
                insertedAuditEntry.TableName = bulk.Config.DestinationTableName;
                // The timestamp is the local clock at the moment the audit is built, not a value
                // returned by the server.
                insertedAuditEntry.Date = DateTime.Now;
                insertedAuditEntry.Action = AuditActionType.Insert;
                insertedAuditEntry.Values = new List<AuditEntryItem>();
                auditEntry = insertedAuditEntry;

                // Inserted rows have no old values, so only the _zzzinserted column of each
                // InsertedColumns entry is read.
                foreach (var property in bulk.Config.InsertedColumns)
                {
                    object newValue = row[property.ColumnName + "_zzzinserted"];
                    auditEntry.Values.Add(new AuditEntryItem {ColumnName = property.ColumnName, NewValue = newValue});
                }
            }
            else if (row["$action"].ToString() == "UPDATE")
            {
                auditEntry = new AuditEntry {TableName = bulk.Config.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Update, Values = new List<AuditEntryItem>()};

                // Updates read both old and new values from the same DeletedColumns list, so every
                // audited column needs both suffixed columns in the result.
                foreach (var property in bulk.Config.DeletedColumns)
                {
                    object oldValue = row[property.ColumnName + "_zzzdeleted"];
                    object newValue = row[property.ColumnName + "_zzzinserted"];
                    auditEntry.Values.Add(new AuditEntryItem {ColumnName = property.ColumnName, OldValue = oldValue, NewValue = newValue});
                }
            }
            else if (row["$action"].ToString() == "DELETE")
            {
                auditEntry = new AuditEntry {TableName = bulk.Config.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Delete, Values = new List<AuditEntryItem>()};

                // Deleted rows have no new values, so only the _zzzdeleted column is read.
                foreach (var property in bulk.Config.DeletedColumns)
                {
                    object oldValue = row[property.ColumnName + "_zzzdeleted"];
                    auditEntry.Values.Add(new AuditEntryItem {ColumnName = property.ColumnName, OldValue = oldValue});
                }
            }

            bulk.AuditBag.Add(auditEntry);
        }
    }

    /// <summary>
    /// Wraps the operation in a RetryingConnectionOpener; ResetOutputState disposes it through a
    /// using block after reading its Connection.
    /// </summary>
    public override ConnectionHolder CreateExecutionScope(BulkOperationContext context)
    {
        return new RetryingConnectionOpener(context.Operation);
    }

    /// <summary>
    /// Casts the metadata connection and the context transaction to their SqlClient types. A
    /// non-null object of another provider type makes the cast throw InvalidCastException, while a
    /// null transaction passes through as null.
    /// </summary>
    public virtual void ExecuteBulkCopy(BulkOperationContext context)
    {
        RunBulkCopy(context, (SqlConnection) context.Metadata.Connection, (SqlTransaction) context.Transaction);
    }

    /// <summary>
    /// Copies source rows directly into DestinationTableName, with no staging table. A null
    /// connection argument falls back to the metadata connection, but the transaction argument is
    /// used exactly as passed.
    /// </summary>
    public void RunBulkCopy(BulkOperationContext context, SqlConnection cnn, SqlTransaction trans)
    {
        var bulk = context.Operation;

        if (cnn == null)
        {
            cnn = (SqlConnection) context.Metadata.Connection;
        }

        SqlBulkCopyOptions options;

        // An explicit BulkCopyOptions value is converted through int, so its numeric flags must
        // line up with SqlBulkCopyOptions. Without one, both defaults check constraints and fire
        // triggers, and KeepIdentity is added only when identity values are inserted as given.
        if (bulk.BulkCopyOptions.HasValue)
        {
            options = (SqlBulkCopyOptions) (int) bulk.BulkCopyOptions.Value;
        }
        else if (bulk._insertKeepIdentity)
        {
            options = SqlBulkCopyOptions.KeepIdentity | SqlBulkCopyOptions.CheckConstraints | SqlBulkCopyOptions.FireTriggers;
        }
        else
        {
            options = SqlBulkCopyOptions.CheckConstraints | SqlBulkCopyOptions.FireTriggers;
        }

        using (var bulkCopy = new SqlBulkCopy(cnn, options, trans))
        {
            bulkCopy.BatchSize = bulk.Config.BatchSize;
            bulkCopy.BulkCopyTimeout = bulk.Config.BulkCopyTimeout;
            bulkCopy.DestinationTableName = bulk.Config.DestinationTableName;
            // The same list drives the column mappings and the data reader columns, so ordinal i
            // in the mapping is always the i-th column the reader produces.
            var properties = context.Operation._insertKeepIdentity ? bulk.Config.AllInsertColumns : bulk.Config.InsertColumns;

            for (int i = 0; i < properties.Count; i++)
            {
                var property = properties[i];
                // Maps source ordinal to destination column name; for example, properties [Id,
                // Name] give mappings 0→Id and 1→Name.
                bulkCopy.ColumnMappings.Add(i, property.ColumnName);
            }

            // With a delay set, NotifyAfter equal to the batch size raises SqlRowsCopied once per
            // batch, and the handler sleeps inside that event, pausing the copy between batches.
            if (bulk.DelayInterval > 0)
            {
                bulkCopy.NotifyAfter = bulk.Config.BatchSize;
                bulkCopy.SqlRowsCopied += (sender, e) => WaitBetweenBatches(context, bulk);
            }

            // Logging happens when a logger is attached or log dumping is enabled, the same test
            // used around every command in this class.
            if (bulk.Logger != null || bulk.UseLogDump)
            {
                bulk.LogBulkCopyStart(bulkCopy);
            }

            // The reader is projected from ColumnIndex by each property's Source, in property
            // order, which matches the ordinals mapped above.
            bulkCopy.WriteToServerCore(context.ColumnIndex.ToDataReader(properties.Select(x => x.Source)));

            if (bulk.Logger != null || bulk.UseLogDump)
            {
                bulk.LogBulkCopyCompleted(bulkCopy);
            }
        }
    }

    /// <summary>
    /// Virtual entry point for query execution; it casts to SqlCommand and forwards the caller's
    /// try count.
    /// </summary>
    public virtual DataTable ExecuteQueryTable(DbCommand cmd, BulkOperation bulk, int tryCount = 0)
    {
        return FillResultTable((SqlCommand) cmd, bulk, tryCount);
    }

    /// <summary>
    /// Fills a DataSet through SqlDataAdapter and reduces it to a single DataTable. It merges or
    /// concatenates two-table results for some actions, logs the row count, and retries on
    /// deadlock.
    /// </summary>
    public DataTable FillResultTable(SqlCommand cmd, BulkOperation bulk, int tryCount = 0)
    {
        try
        {
            DataSet dataSet = new DataSet();

            if (bulk.Logger != null || bulk.UseLogDump)
                bulk.LogCommandStart(cmd);

            using (SqlDataAdapter adapter = new SqlDataAdapter(cmd))
            {
                adapter.Fill(dataSet);
            }

            // The first result set is the default answer; a command that returns no result set
            // makes this indexer throw.
            DataTable dt = dataSet.Tables[0];

            // With separate output, the statement returns updated rows in the first table and
            // other rows in the second. Both carry DRALAVEL_Index, the position of the source row, and
            // the two are merged into one table by that key.
            if (dataSet.Tables.Count == 2 && bulk.Config.HasSelectOutput)
            {
                // Only Update, Merge and Synchronize are merged here; other action types keep both
                // tables for the later checks.
                if (bulk.ActionType == BulkOperationActionType.Update || bulk.ActionType == BulkOperationActionType.Merge || bulk.ActionType == BulkOperationActionType.Synchronize)
                {
                    DataTable dtUpdate = dataSet.Tables[0];

                    // Columns that exist only in the second table are added to the first so the
                    // assignments below and ImportRow have a column to fill; the added column
                    // takes the second table's data type.
                    foreach (DataColumn column in dataSet.Tables[1].Columns)
                    {
                        if (!dtUpdate.Columns.Contains(column.ColumnName))
                        {
                            dtUpdate.Columns.Add(column.ColumnName, column.DataType);
                        }
                    }

                    // Several output rows can share one DRALAVEL_Index, so each key maps to a list and
                    // every row in it receives the values.
                    Dictionary<int, List<DataRow>> dictIndex = new Dictionary<int, List<DataRow>>();

                    foreach (DataRow row in dtUpdate.Rows)
                    {
                        // Convert.ToInt32 throws if DRALAVEL_Index is DBNull, so every output row
                        // must carry an index.
                        int index = Convert.ToInt32(row["DRALAVEL_Index"]);

                        if (!dictIndex.ContainsKey(index))
                        {
                            dictIndex.Add(index, new List<DataRow>());
                        }

                        dictIndex[index].Add(row);
                    }

                    foreach (DataRow row in dataSet.Tables[1].Rows)
                    {
                        int index = Convert.ToInt32(row["DRALAVEL_Index"]);

                        if (!dictIndex.ContainsKey(index))
                        {
                            // A second-table row with no matching index becomes a new row of dt,
                            // which is the same table as dtUpdate, so the merged table holds both
                            // updated and unmatched rows.
                            dt.ImportRow(row);
                            continue;
                        }

                        foreach (DataRow updateRow in dictIndex[index])
                        {
                            foreach (DataColumn column in dataSet.Tables[1].Columns)
                            {
                                // Values from the second table overwrite same-named columns in the
                                // update row. For example, an update row with index 3 takes every
                                // value from the second-table row whose DRALAVEL_Index is 3.
                                updateRow[column.ColumnName] = row[column];
                            }
                        }
                    }

                    // Removing the second table drops the count to one, so neither of the
                    // two-table checks below runs.
                    dataSet.Tables.RemoveAt(1);
                }
            }

            // This case is reached only when the block above did not run, for example a Merge
            // without HasSelectOutput. If there are no update columns and audit or output columns
            // are requested, the second table's rows are appended to the first.
            if (dataSet.Tables.Count == 2 && bulk.ActionType == BulkOperationActionType.Merge && bulk.Config.UpdateColumns.Count == 0)
            {
                if (bulk.CollectAudit || bulk.Config.OutputColumns.Count > 0)
                {
                    foreach (DataRow row in dataSet.Tables[1].Rows)
                    {
                        dt.ImportRow(row);
                    }

                    dataSet.Tables.RemoveAt(1);
                }
            }

            // Any remaining multi-table result falls back to the first table that carries
            // DRALAVEL_Index, since only that table can be mapped back to source rows.
            if (dataSet.Tables.Count > 1)
            {
                foreach (DataTable t in dataSet.Tables)
                {
                    if (t.Columns.Contains("DRALAVEL_Index"))
                    {
                        // If no table carries DRALAVEL_Index, dt stays as the first table.
                        dt = t;
                        break;
                    }
                }
            }

            if (bulk.Logger != null || bulk.UseLogDump)
            {
                // The completion log records the final table's row count, for example "12 rows".
                bulk.LogCommandCompleted(cmd, dt.Rows.Count + " rows");
            }

            return dt;
        }
        catch (SqlException ex)
        {
            // A deadlock hands the call to WithRetry with the current try count and a callback
            // that re-enters FillResultTable with the next count; how many attempts are made is
            // decided there. Any other SqlException is logged and rethrown with its stack trace
            // intact.
            if (TransientErrorDetector.IsDeadlockException(ex))
            {
                return SqlServerSchemaProvider.WithRetry(bulk, tryCount, ex, (i) => FillResultTable(cmd, bulk, i));
            }

            if (bulk.Logger != null || bulk.UseLogDump)
                bulk.LogException(ex);

            throw;
        }
    }

    /// <summary>
    /// Virtual entry point for non-query execution; it casts to SqlCommand and forwards the try
    /// count.
    /// </summary>
    public virtual int ExecuteNonQueryCommand(DbCommand cmd, BulkOperation bulk, int tryCount = 0)
    {
        return ExecuteNonQueryWithRetry((SqlCommand) cmd, bulk, tryCount);
    }

    /// <summary>
    /// Returns the count reported by ExecuteNonQuery, logging before and after. Retry follows the
    /// same deadlock rule as FillResultTable.
    /// </summary>
    public int ExecuteNonQueryWithRetry(SqlCommand cmd, BulkOperation bulk, int tryCount = 0)
    {
        try
        {
            if (bulk.Logger != null || bulk.UseLogDump)
                bulk.LogCommandStart(cmd);

            int rowAffected = cmd.ExecuteNonQuery();

            if (bulk.Logger != null || bulk.UseLogDump)
                bulk.LogCommandCompleted(cmd, rowAffected.ToString());

            return rowAffected;
        }
        catch (SqlException ex)
        {
            if (TransientErrorDetector.IsDeadlockException(ex))
            {
                return SqlServerSchemaProvider.WithRetry(bulk, tryCount, ex, (i) => ExecuteNonQueryWithRetry(cmd, bulk, i));
            }

            if (bulk.Logger != null || bulk.UseLogDump)
                bulk.LogException(ex);

            throw;
        }
    }

    /// <summary>
    /// Loads the staging table starting from try count zero; the boolean result of BulkCopyRows is
    /// discarded.
    /// </summary>
    public virtual void InsertRows(BulkOperationContext context)
    {
        BulkCopyRows(context, (SqlConnection) context.Metadata.Connection, (SqlTransaction) context.Transaction, 0);
    }

    /// <summary>
    /// Bulk-copies source rows into the staging table named by context.BaseTableName. A Delete
    /// loads only the key staging columns, because the delete only needs to match rows by key.
    /// </summary>
    public bool BulkCopyRows(BulkOperationContext context, SqlConnection cnn, SqlTransaction trans, int tryCount = 0)
    {
        var bulk = context.Operation;
        var properties = bulk.ActionType == BulkOperationActionType.Delete ? bulk.Config.KeyStagingColumns : bulk.Config.StagingColumns;

        if (cnn == null)
        {
            cnn = (SqlConnection) context.Metadata.Connection;
        }

        try
        {
            // On a retry the staging table is truncated first, so the new copy starts from an
            // empty table instead of adding to rows an earlier attempt may have written. The
            // truncate itself goes through the same deadlock retry.
            if (tryCount > 0)
            {
                using (var cmd = new SqlCommand())
                {
                    cmd.Connection = cnn;
                    cmd.Transaction = trans;
                    cmd.CommandText = "TRUNCATE TABLE " + context.BaseTableName;
                    ExecuteNonQueryWithRetry(cmd, bulk, tryCount);
                }
            }

            // A table lock is requested only when TemporaryTableUseTableLock is set and the
            // temporary table is not a memory table; otherwise default options are used.
            using (var bulkCopy = bulk.TemporaryTableUseTableLock && !bulk.TemporaryTableIsMemory ?
                new SqlBulkCopy(cnn, SqlBulkCopyOptions.TableLock, trans) :
                new SqlBulkCopy(cnn, SqlBulkCopyOptions.Default, trans))
            {
                // The staging batch size comes from TemporaryTableInsertBatchSize, which is
                // separate from Config.BatchSize used for direct copies.
                bulkCopy.BatchSize = bulk.TemporaryTableInsertBatchSize;
                bulkCopy.BulkCopyTimeout = bulk.Config.BulkCopyTimeout;
                bulkCopy.DestinationTableName = context.BaseTableName;

                for (int i = 0; i < properties.Count; i++)
                {
                    var column = properties[i];
                    // Staging columns are mapped by StagingName rather than ColumnName, since the
                    // staging table has its own column names.
                    bulkCopy.ColumnMappings.Add(i, column.StagingName);
                }

                if (bulk.Logger != null || bulk.UseLogDump)
                {
                    bulk.LogBulkCopyStart(bulkCopy);
                }

                IDataReader dataReader = context.ColumnIndex.ToDataReader(properties.Select(x => x.Source));
                bulkCopy.WriteToServerCore(dataReader);

                if (bulk.Logger != null || bulk.UseLogDump)
                {
                    bulk.LogBulkCopyCompleted(bulkCopy);
                }
            }
        }
        catch (SqlException ex)
        {
            if (TransientErrorDetector.IsDeadlockException(ex))
            {
                // The retry re-runs the whole copy, including the truncate step, with the same
                // connection and transaction.
                return SqlServerSchemaProvider.WithRetry(bulk, tryCount, ex, (i) => BulkCopyRows(context, cnn, trans, i));
            }

            if (bulk.Logger != null || bulk.UseLogDump)
                bulk.LogException(ex);

            throw;
        }

        return true;
    }

    /// <summary>
    /// Writes generated values back onto the source rows. DRALAVEL_Index is the position of the row in
    /// the column index, and each output column is named with the _zzzinserted suffix.
    /// </summary>
    internal void ApplyGeneratedValues(BulkOperationContext context, DataTable outputIdentityDataTable)
    {
        var bulk = context.Operation;
        foreach (DataRow row in outputIdentityDataTable.Rows)
        {
            // For example, an output row with DRALAVEL_Index 4 and Id_zzzinserted 1001 sets the Id
            // source of entry 4 in ColumnIndex to 1001.
            int index = Convert.ToInt32(row["DRALAVEL_Index"]);

            foreach (var property in bulk.Config.OutputColumns)
            {
                object val = row[property.ColumnName + "_zzzinserted"];
                context.ColumnIndex.SetValue(index, property.Source, val);
            }
        }
    }

    /// <summary>
    /// Raw execution is a direct SqlBulkCopy into the destination table through the overridable
    /// ExecuteBulkCopy.
    /// </summary>
    public override void ExecuteRawCommand(BulkOperationContext context)
    {
        ExecuteBulkCopy(context);
    }

    /// <summary>
    /// Delete header text comes from the builder's BuildInsert.
    /// </summary>
    public override void BuildDeleteHeader(BulkOperationContext context, DbCommand com)
    {
        sqlBuilder.BuildInsert(context, com);
    }

    /// <summary>
    /// Delete parameters are bound by the builder's BindInsertParameters.
    /// </summary>
    public override void BuildDeleteBody(BulkOperationContext context, DbCommand com)
    {
        sqlBuilder.BindInsertParameters(context, com);
    }

    /// <summary>
    /// With a concurrency check, the output table is kept in context.WorkTable for later
    /// comparison. Audit entries are built from the same rows, and generated values are never
    /// written back for a Delete action.
    /// </summary>
    public override void ApplyDeleteResult(BulkOperationContext context, DataTable dtOutput)
    {
        if (context.Operation.Config.CheckConcurrency)
        {
            context.WorkTable = dtOutput;
        }

        if (context.Operation.CollectAudit)
        {
            BuildAuditEntries(context.Operation, dtOutput);
        }

        if (context.Operation.Config.OutputColumns.Count > 0 && context.Operation.ActionType != BulkOperationActionType.Delete)
        {
            ApplyGeneratedValues(context, dtOutput);
        }
    }

    /// <summary>
    /// The delete footer reads results only for audit or a concurrency check. Unlike the insert,
    /// merge and update footers, it does not look at OutputColumns.
    /// </summary>
    public override void BuildDeleteFooter(BulkOperationContext context, DbCommand com)
    {
        if (context.Operation.CollectAudit || context.Operation.Config.CheckConcurrency)
        {
            DataTable dtOutput = ExecuteQueryTable(com, context.Operation, 0);
            ApplyDeleteResult(context, dtOutput);
            return;
        }

        ExecuteNonQueryCommand(com, context.Operation, 0);
    }

    /// <summary>
    /// Deletes rows selected by a LINQ query by running a MERGE that matches them to the
    /// destination. It repeats the MERGE in passes of at most BatchSize rows until a pass affects
    /// none, and sets RowsAffected to the total.
    /// </summary>
    public override void ExecuteDeleteFromQuery(BulkOperationContext context)
    {
        var bulk = context.Operation;

        // Placeholders are filled with plain string Replace; RowNumberCondition is always replaced
        // with an empty string, leaving "WHEN MATCHED THEN DELETE".
        const string query = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\n" +
                             "USING\r\n" +
                             "(\r\n" +
                             "@(Model.StagingTable)\r\n" +
                             ") AS StagingTable\r\n" +
                             "ON @(Model.PrimaryKeyStagingJoin)\r\n" +
                             "WHEN MATCHED @(Model.RowNumberCondition)THEN\r\n" +
                             "    DELETE\r\n" +
                             ";";

        DbCommand com;

        if (context.Operation.IsNewEntry)
        {
            // A query whose expression text contains a Where with a constant False predicate, such
            // as ".Where(p => False)", can match nothing, so RowsAffected is set to 0 and no SQL
            // is sent.
            if (Regex.IsMatch(((IQueryable) context.Operation.CurrentItem).Expression.ToString(), @"\.Where\(\w+ => False\)"))
            {
                context.Operation.RowsAffected = 0;
                return;
            }

            var connection = context.Metadata.Connection;
            // The context transaction takes precedence over the operation's own transaction.
            var currentTransaction = context.Transaction ?? context.Operation.Transaction;
            string conTypeName = connection.GetType().FullName;

            // Two profiler wrapper connection types are recognized by their type names and are
            // unwrapped only when the inner connection is a SqlConnection.
            bool isGlimpseDbConnection = connection.GetType().Name == "GlimpseDbConnection" && ConnectionInspector.GetGlimpseInnerConnection(connection) is SqlConnection;
            bool isHibernatingRhinosDbConnection = conTypeName.StartsWith("HibernatingRhinos.Profiler.Appender", StringComparison.InvariantCulture) && ConnectionInspector.GetProfilerInnerConnection(connection) is SqlConnection;

            if (isGlimpseDbConnection)
            {
                connection = ConnectionInspector.GetGlimpseInnerConnection(connection);

                if (currentTransaction != null)
                {
                    currentTransaction = TransactionUnwrapper.UnwrapGlimpse(currentTransaction);
                    // The unwrapped transaction is written back to context.Transaction because the
                    // execution block below reassigns com.Transaction from the context; without
                    // this the command would carry the wrapper transaction.
                    context.Transaction = currentTransaction;
                }
            }
            else if (isHibernatingRhinosDbConnection)
            {
                connection = ConnectionInspector.GetProfilerInnerConnection(connection);

                if (currentTransaction != null)
                {
                    currentTransaction = TransactionUnwrapper.UnwrapProfiler(currentTransaction);
                    context.Transaction = currentTransaction;
                }
            }

            com = connection.CreateCommand();
            com.Transaction = currentTransaction;
            com.CommandTimeout = context.Operation.Config.BulkCopyTimeout;

            // Any provider whose command is not a SqlCommand is rejected before any SQL is
            // generated.
            if (!(com is SqlCommand))
            {
                throw new Exception("Only work for SQL Server, please contact us for support more provider");
            }

            // Each tuple from GetBulkQueryParameters supplies name, CLR type and value; a null
            // value is sent as DBNull.
            foreach (var value in GetBulkQueryParameters(context.Operation))
            {
                DbParameter parameter = com.CreateParameter();
                parameter.ParameterName = value.Item1;
                parameter.DbType = DbTypeMapper.ConvertToDbType(value.Item2);
                parameter.Value = value.Item3 ?? DBNull.Value;
                com.Parameters.Add(parameter);
            }

            List<string> tableColumns = new List<string>();

            var qInternal = (IQueryable) context.Operation.TransformedData;

            // A one-row probe of the query is executed only to learn the names of the columns it
            // returns; those names become the MERGE join columns.
            var queryable = DynamicQueryable.Take(qInternal, 1);
            com.CommandText = queryable.ToString();

            // SQL ending in "WHERE 1 = 0" selects no rows, so the delete is skipped with
            // RowsAffected 0.
            if (com.CommandText.EndsWith("WHERE 1 = 0"))
            {
                context.Operation.RowsAffected = 0;
                return;
            }

            DataTable dt = ExecuteQueryTable(com, context.Operation, 0);

            // A generated "C1" column is not a table column, so it is left out of the join.
            if (dt.Columns.Contains("C1"))
                dt.Columns.Remove("C1");

            foreach (DataColumn column in dt.Columns)
            {
                tableColumns.Add(column.ColumnName);
            }

            // Limiting each MERGE source to BatchSize rows is what makes each pass of the loop
            // below delete at most one batch.
            qInternal = DynamicQueryable.Take(qInternal, context.BatchSize);
            // For example, columns Id and Code give "StagingTable.Id = DestinationTable.Id AND
            // StagingTable.Code = DestinationTable.Code".
            string onCommand = string.Join(" AND ", tableColumns.Select((x) => "StagingTable." + x + " = " + "DestinationTable." + x));

            com.CommandText = query
                .Replace("@(Model.DestinationTableName)", bulk.Config.DestinationTableName)
                .Replace("@(Model.StagingTable)", qInternal.ToString())
                .Replace("@(Model.PrimaryKeyStagingJoin)", onCommand)
                .Replace("@(Model.RowNumberCondition)", "");
        }
        else
        {
            // This path builds the source query through the builder's DataContext and projects
            // only the primary keys; for keys Id and Code the dynamic selector is "new (Id,Code)".
            DataContext conn = sqlBuilder.GetEntityMapping(context);

            var queryable = bulk.BuildSourceQuery(conn);

            List<string> keyColumns = bulk.Config.PrimaryKeys.Select(x => x.Source.ToString()).ToList();

            string keyColumnsSplit = string.Join(",", keyColumns);
            queryable = DynamicQueryable.Select(queryable, "new (" + keyColumnsSplit + ")");
            queryable = DynamicQueryable.Take(queryable, context.BatchSize);

            string primaryKeyColumns = string.Join(" AND ", keyColumns.Select((x) => "StagingTable." + x + " = " + "DestinationTable." + x));

            // The MERGE source text is the SQL that the DataContext generates for the projected,
            // Take-limited query.
            com = conn.GetCommand(queryable);
            com.CommandText = query.Replace("@(Model.DestinationTableName)", bulk.Config.DestinationTableName).Replace("@(Model.StagingTable)", com.CommandText).Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyColumns).Replace("@(Model.RowNumberCondition)", "");
        }

        using (com)
        {
            com.Transaction = context.Transaction;
            com.CommandTimeout = context.Operation.Config.BulkCopyTimeout;

            bool hasMoreRows = true;
            bool isFirstBatch = true;
            int totalRowsAffected = 0;

            // The same MERGE runs until a pass reports zero rows. For example, passes returning
            // 1000, 1000, 500 and 0 execute four times and leave RowsAffected at 2500.
            while (hasMoreRows)
            {
                // No delay precedes the first pass; later passes wait DelayInterval before
                // running.
                if (!isFirstBatch && context.Operation.DelayInterval > 0)
                {
                    WaitBetweenBatches(context, context.Operation);
                }

                // Cancellation is checked before every pass, so a cancel stops further passes
                // without undoing passes already run.
                context.Operation.CancellationToken.ThrowIfCancellationRequested();

                int rowsAffected = ExecuteNonQueryCommand(com, bulk, 0);
                totalRowsAffected += rowsAffected;
                hasMoreRows = rowsAffected > 0;
                isFirstBatch = false;

                // The callback fires after every pass, including the final pass that affected no
                // rows.
                if (context.Operation.DeleteFromQueryExecuted != null)
                {
                    context.Operation.DeleteFromQueryExecuted(context.Operation);
                }
            }

            context.Operation.RowsAffected = totalRowsAffected;
        }
    }

    /// <summary>
    /// Drops every table registered in TemporaryTables over a connection from CreateExecutionScope.
    /// The registry is copied with ToList before the loop, and the registry itself is not cleared
    /// here.
    /// </summary>
    public override void ResetOutputState(BulkOperationContext context)
    {
        using (ConnectionHolder holder = CreateExecutionScope(context))
        {
            using (DbCommand com = holder.Connection.CreateCommand())
            {
                com.CommandTimeout = context.Operation.Config.BulkCopyTimeout;
                com.Transaction = context.Transaction;

                foreach (var table in context.Operation.Config.TemporaryTables.ToList())
                {
                    // Each DROP has its own try block, so a table that fails to drop does not stop
                    // the remaining drops.
                    try
                    {
                        com.CommandText = "DROP TABLE " + table.Key;
                        com.ExecuteNonQuery();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
    }

    /// <summary>
    /// Insert header text comes from the builder's BuildMergeInsert.
    /// </summary>
    public override void BuildInsertHeader(BulkOperationContext context, DbCommand com)
    {
        sqlBuilder.BuildMergeInsert(context, com);
    }

    /// <summary>
    /// Insert parameters are bound by the builder's BindMergeParameters.
    /// </summary>
    public override void BuildInsertBody(BulkOperationContext context, DbCommand com)
    {
        sqlBuilder.BindMergeParameters(context, com);
    }

    /// <summary>
    /// Unlike the update, merge and delete handlers, the insert handler never stores WorkTable.
    /// </summary>
    public override void ApplyInsertResult(BulkOperationContext context, DataTable dtOutput)
    {
        if (context.Operation.CollectAudit)
        {
            BuildAuditEntries(context.Operation, dtOutput);
        }

        if (context.Operation.Config.OutputColumns.Count > 0 && context.Operation.ActionType != BulkOperationActionType.Delete)
        {
            ApplyGeneratedValues(context, dtOutput);
        }
    }

    /// <summary>
    /// A result table is read only when something consumes it: audit entries, or output columns on
    /// a non-Delete action; otherwise only the affected count is taken.
    /// </summary>
    public override void BuildInsertFooter(BulkOperationContext context, DbCommand com)
    {
        if (context.Operation.CollectAudit || (context.Operation.Config.OutputColumns.Count > 0 && context.Operation.ActionType != BulkOperationActionType.Delete))
        {
            DataTable dtOutput = ExecuteQueryTable(com, context.Operation, 0);
            ApplyInsertResult(context, dtOutput);
            return;
        }

        ExecuteNonQueryCommand(com, context.Operation, 0);
    }

    /// <summary>
    /// Merge header text comes from the builder's BuildSynchronize.
    /// </summary>
    public override void BuildMergeHeader(BulkOperationContext context, DbCommand com)
    {
        sqlBuilder.BuildSynchronize(context, com);
    }

    /// <summary>
    /// Merge parameters are bound by the builder's BindSyncParameters.
    /// </summary>
    public override void BuildMergeBody(BulkOperationContext context, DbCommand com)
    {
        sqlBuilder.BindSyncParameters(context, com);
    }

    /// <summary>
    /// Stores WorkTable for a concurrency check, builds audit entries, and writes generated values
    /// back unless the action is Delete.
    /// </summary>
    public override void ApplyMergeResult(BulkOperationContext context, DataTable dtOutput)
    {
        if (context.Operation.Config.CheckConcurrency)
        {
            context.WorkTable = dtOutput;
        }

        if (context.Operation.CollectAudit)
        {
            BuildAuditEntries(context.Operation, dtOutput);
        }

        if (context.Operation.Config.OutputColumns.Count > 0 && context.Operation.ActionType != BulkOperationActionType.Delete)
        {
            ApplyGeneratedValues(context, dtOutput);
        }
    }

    /// <summary>
    /// Same decision as the insert footer: query plus ApplyMergeResult when audit or output columns
    /// are needed, otherwise a non-query.
    /// </summary>
    public override void BuildMergeFooter(BulkOperationContext context, DbCommand com)
    {
        if (context.Operation.CollectAudit || (context.Operation.Config.OutputColumns.Count > 0 && context.Operation.ActionType != BulkOperationActionType.Delete))
        {
            DataTable dtOutput = ExecuteQueryTable(com, context.Operation, 0);
            ApplyMergeResult(context, dtOutput);
            return;
        }

        ExecuteNonQueryCommand(com, context.Operation, 0);
    }

    /// <summary>
    /// With audit on and separate output, the rows that will be removed are first read once for the
    /// audit. After that the delete runs in TOP-limited passes until none are left. It runs before
    /// the merge, so the rows that the merge inserts are kept.
    /// </summary>
    public override void PrepareSynchronize(BulkOperationContext context)
    {
        if (context.Operation.CollectAudit && context.Operation.Config.HasSelectOutput)
        {
            // This read-only pass and the delete loop both use the operation's transaction rather
            // than context.Transaction.
            using (DbCommand com = context.Metadata.Connection.CreateCommand())
            {
                com.Transaction = context.Operation.Transaction;
                com.CommandTimeout = context.Operation.Config.BulkCopyTimeout;
                // The not-matched query is bound with full-range parameters, so it covers every
                // row the delete passes will remove.
                sqlBuilder.BuildDeleteNotMatched(context, com);
                sqlBuilder.BindFullRangeParameters(context, com);

                DataTable dtOutput = ExecuteQueryTable(com, context.Operation, 0);

                if (context.Operation.CollectAudit)
                {
                    BuildAuditEntries(context.Operation, dtOutput);
                }
            }
        }

        using (DbCommand com = context.Metadata.Connection.CreateCommand())
        {
            com.Transaction = context.Operation.Transaction;
            com.CommandTimeout = context.Operation.Config.BulkCopyTimeout;
            // The TOP-limited delete is built once and the same command is re-executed on every
            // pass.
            sqlBuilder.BuildDeleteTop(context, com);
            sqlBuilder.BindFullRangeParameters(context, com);

            bool hasMoreRows = true;

            while (hasMoreRows)
            {
                hasMoreRows = false;

                // Without separate output, each pass runs as a query whose rows feed the audit and
                // also mark progress: an empty result ends the loop. Otherwise the affected count
                // decides, so a pass reporting 0 stops it.
                if (context.Operation.CollectAudit && !context.Operation.Config.HasSelectOutput)
                {
                    DataTable dtOutput = ExecuteQueryTable(com, context.Operation, 0);

                    if (context.Operation.CollectAudit)
                    {
                        BuildAuditEntries(context.Operation, dtOutput);
                    }

                    hasMoreRows = dtOutput.Rows.Count > 0;
                }
                else
                {
                    hasMoreRows = ExecuteNonQueryCommand(com, context.Operation, 0) > 0;
                }
            }
        }
    }

    /// <summary>
    /// Fills an existing command with the builder's temporary-table creation SQL after setting
    /// transaction and timeout.
    /// </summary>
    public override DbCommand BuildOutputCommand(BulkOperationContext context, DbCommand com)
    {
        com.Transaction = context.Transaction;
        com.CommandTimeout = context.Operation.Config.BulkCopyTimeout;
        sqlBuilder.BuildTemporaryTable(context, com);
        return com;
    }

    /// <summary>
    /// Creates the command on the metadata connection; the caller owns the returned command and
    /// must dispose it, as PrepareTempTable does.
    /// </summary>
    public override DbCommand BuildOutputCommand(BulkOperationContext context)
    {
        DbCommand com = context.Metadata.Connection.CreateCommand();
        com.Transaction = context.Transaction;
        com.CommandTimeout = context.Operation.Config.BulkCopyTimeout;
        return BuildOutputCommand(context, com);
    }

    /// <summary>
    /// Creates the temporary table, then registers BaseTableName so ResetOutputState can drop it
    /// later. A failed creation throws before registration, so nothing is recorded, and a name
    /// already registered stays as one entry.
    /// </summary>
    public override void PrepareTempTable(BulkOperationContext context)
    {
        using (DbCommand com = BuildOutputCommand(context))
        {
            ExecuteNonQueryCommand(com, context.Operation, 0);
            context.Operation.Config.TemporaryTables.TryAdd(context.BaseTableName, context.BaseTableName);
        }
    }

    /// <summary>
    /// Fills a command with the builder's temporary-table cleanup SQL.
    /// </summary>
    public override DbCommand BuildCustomCommand(BulkOperationContext context, DbCommand com)
    {
        com.Transaction = context.Transaction;
        com.CommandTimeout = context.Operation.Config.BulkCopyTimeout;
        sqlBuilder.BuildTemporaryCleanup(context, com);
        return com;
    }

    /// <summary>
    /// Creates the cleanup command on the metadata connection; the caller owns and disposes it.
    /// </summary>
    public override DbCommand BuildCustomCommand(BulkOperationContext context)
    {
        DbCommand com = context.Metadata.Connection.CreateCommand();
        com.Transaction = context.Transaction;
        com.CommandTimeout = context.Operation.Config.BulkCopyTimeout;
        return BuildCustomCommand(context, com);
    }

    /// <summary>
    /// Runs the cleanup SQL and then unregisters BaseTableName, so ResetOutputState will not try to
    /// drop the table again; if cleanup throws, the entry remains.
    /// </summary>
    public override void ExecuteSynchronizeStep(BulkOperationContext context)
    {
        using (DbCommand com = BuildCustomCommand(context))
        {
            ExecuteNonQueryCommand(com, context.Operation, 0);
            string removedTable;
            context.Operation.Config.TemporaryTables.TryRemove(context.BaseTableName, out removedTable);
        }
    }

    /// <summary>
    /// This step loads the staging table through InsertRows.
    /// </summary>
    public override void ExecuteQueryStep(BulkOperationContext context)
    {
        InsertRows(context);
    }

    /// <summary>
    /// Update header text comes from the builder's BuildMergeUpdate.
    /// </summary>
    public override void BuildUpdateHeader(BulkOperationContext context, DbCommand com)
    {
        sqlBuilder.BuildMergeUpdate(context, com);
    }

    /// <summary>
    /// Update parameters are bound by the builder's BindAllParameters.
    /// </summary>
    public override void BuildUpdateBody(BulkOperationContext context, DbCommand com)
    {
        sqlBuilder.BindAllParameters(context, com);
    }

    /// <summary>
    /// Stores WorkTable for a concurrency check, builds audit entries, and applies generated values
    /// unless the action is Delete.
    /// </summary>
    public override void ApplyUpdateResult(BulkOperationContext context, DataTable dtOutput)
    {
        if (context.Operation.Config.CheckConcurrency)
        {
            context.WorkTable = dtOutput;
        }

        if (context.Operation.CollectAudit)
        {
            BuildAuditEntries(context.Operation, dtOutput);
        }

        if (context.Operation.Config.OutputColumns.Count > 0 && context.Operation.ActionType != BulkOperationActionType.Delete)
        {
            ApplyGeneratedValues(context, dtOutput);
        }
    }

    /// <summary>
    /// The update footer uses the same rule as the insert and merge footers to choose a query or a
    /// non-query.
    /// </summary>
    public override void BuildUpdateFooter(BulkOperationContext context, DbCommand com)
    {
        if (context.Operation.CollectAudit || (context.Operation.Config.OutputColumns.Count > 0 && context.Operation.ActionType != BulkOperationActionType.Delete))
        {
            DataTable dtOutput = ExecuteQueryTable(com, context.Operation, 0);
            ApplyUpdateResult(context, dtOutput);
            return;
        }

        ExecuteNonQueryCommand(com, context.Operation, 0);
    }

    /// <summary>
    /// Updates rows selected by a LINQ query through a MERGE whose SET list is built from
    /// GetUpdateColumns. Constants become parameters and expressions are translated to SQL
    /// fragments. Unlike the delete, the MERGE runs once over the whole query.
    /// </summary>
    public override void ExecuteUpdateFromQuery(BulkOperationContext context)
    {
        var bulk = context.Operation;

        const string query = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\n" +
                             "USING\r\n" +
                             "(\r\n" +
                             "@(Model.StagingTable)\r\n" +
                             ") AS StagingTable\r\n" +
                             "ON @(Model.PrimaryKeyStagingJoin)\r\n" +
                             "WHEN MATCHED @(Model.RowNumberCondition)THEN\r\n" +
                             "    UPDATE\r\n" +
                             "    SET     @(Model.UpdateSetStagingNames)\r\n" +
                             ";";

        DbCommand com;

        if (context.Operation.IsNewEntry)
        {
            if (Regex.IsMatch(((IQueryable) context.Operation.CurrentItem).Expression.ToString(), @"\.Where\(\w+ => False\)"))
            {
                context.Operation.RowsAffected = 0;
                return;
            }

            var connection = context.Metadata.Connection;
            var currentTransaction = context.Transaction ?? context.Operation.Transaction;
            string conTypeName = connection.GetType().FullName;

            bool isGlimpseDbConnection = connection.GetType().Name == "GlimpseDbConnection" && ConnectionInspector.GetGlimpseInnerConnection(connection) is SqlConnection;
            bool isHibernatingRhinosDbConnection = conTypeName.StartsWith("HibernatingRhinos.Profiler.Appender", StringComparison.InvariantCulture) && ConnectionInspector.GetProfilerInnerConnection(connection) is SqlConnection;

            if (isGlimpseDbConnection)
            {
                connection = ConnectionInspector.GetGlimpseInnerConnection(connection);

                if (currentTransaction != null)
                {
                    currentTransaction = TransactionUnwrapper.UnwrapGlimpse(currentTransaction);
                    context.Transaction = currentTransaction;
                }
            }
            else if (isHibernatingRhinosDbConnection)
            {
                connection = ConnectionInspector.GetProfilerInnerConnection(connection);

                if (currentTransaction != null)
                {
                    currentTransaction = TransactionUnwrapper.UnwrapProfiler(currentTransaction);
                    context.Transaction = currentTransaction;
                }
            }

            com = connection.CreateCommand();
            com.Transaction = currentTransaction;
            com.CommandTimeout = context.Operation.Config.BulkCopyTimeout;

            if (!(com is SqlCommand))
            {
                throw new Exception("Only work for SQL Server, please contact us for support more provider");
            }

            DbParameter parameter;

            foreach (var value in GetBulkQueryParameters(context.Operation))
            {
                parameter = com.CreateParameter();
                parameter.ParameterName = value.Item1;
                parameter.DbType = DbTypeMapper.ConvertToDbType(value.Item2);
                // DateTime values are sent as DateTime2, whose range and precision cover every
                // .NET DateTime; the SQL datetime type cannot hold dates before 1753.
                if (parameter.DbType == DbType.DateTime)
                    parameter.DbType = DbType.DateTime2;

                parameter.Value = value.Item3 ?? DBNull.Value;
                com.Parameters.Add(parameter);
            }

            var queryable = (IQueryable) context.Operation.TransformedData;
            Dictionary<string, object> updateColumns = GetUpdateColumns(bulk);
            List<ColumnMapping2> properties = bulk.Config.StagingColumns;

            // This command is only a factory for SqlParameter objects and is never executed.
            DbCommand valueCommand = connection.CreateCommand();
            valueCommand.Transaction = currentTransaction;
            valueCommand.CommandTimeout = context.Operation.Config.BulkCopyTimeout;

            var columns = new Dictionary<string, object>();
            var parameters = new List<DbParameter>();
            int i = 0;
            List<Tuple<string, Type, object>> newParameterList = new List<Tuple<string, Type, object>>();
            // The counter starts at 1 for the first update column and suffixes renamed expression
            // parameters, keeping names from different SET expressions apart.
            int columnIndex = 0;

            foreach (var pair in updateColumns)
            {
                columnIndex++;

                // Staging columns are found by exact Source text, then by a two-part "A.B" source
                // whose first part equals the key, then by underscore form. For example, key
                // "Address_City" matches Source "Address.City". SingleOrDefault throws if more
                // than one column matches.
                var stagingProperty = properties.Find(y => y.Source.ToString() == pair.Key);

                if (stagingProperty == null)
                {
                    stagingProperty = properties.Where(y => y.Source.ToString().Split('.').Length == 2).SingleOrDefault(y => y.Source.ToString().Split('.')[0] == pair.Key);

                    if (stagingProperty == null)
                    {
                        if (pair.Key.Contains("_"))
                        {
                            stagingProperty = properties.SingleOrDefault(y => y.Source.ToString().Replace(".", "_") == pair.Key);
                        }

                        if (stagingProperty == null)
                            throw new Exception("The destination column could not be found:" + pair.Key);
                    }
                }

                // An expression value is translated by applying it as a Select over CurrentItem.
                // The lambda parameter is the one whose type is the element type, and invoking the
                // compiled call yields a query whose SQL text contains the translated value.
                if (pair.Value is Expression)
                {
                    ParameterExpression x = null;
                    ExpressionHelper.Visit<ParameterExpression>((Expression) pair.Value, (param) =>
                    {
                        if (param.Type == bulk.ElementType)
                            x = param;

                        return param;
                    });

                    Type[] arguments =
                    {
                        bulk.ElementType, ((Expression) pair.Value).Type
                    };
                    var lambda = Expression.Lambda((Expression) pair.Value, x);
                    object selected = Expression.Lambda(Expression.Call(typeof(Queryable), "Select", arguments, Expression.Constant(bulk.CurrentItem), lambda)).Compile().DynamicInvoke();

                    string selectSql = ((IQueryable) selected).ToString();
                    List<Tuple<string, Type, object>> selectParameters = GetQueryParameters((IQueryable) selected);
                    string setValue;

                    // The first six characters are "SELECT". If the rest starts with "(" and its
                    // last ")" is followed by " AS ", the parenthesized text is taken. For
                    // example, "SELECT ([Extent1].[Price] * 2) AS [C1] FROM ..." gives
                    // "([Extent1].[Price] * 2)".
                    if (selectSql.Substring(6).Trim().StartsWith("(", StringComparison.InvariantCultureIgnoreCase) && selectSql.LastIndexOf(")") == selectSql.LastIndexOf(") AS "))
                    {
                        int startIndex = selectSql.IndexOf("(");
                        int endIndex = selectSql.LastIndexOf(")");
                        setValue = selectSql.Substring(startIndex, endIndex - startIndex + 1);
                    }
                    else
                    {
                        // Otherwise the text between SELECT and FROM is used, trying "AS [value]"
                        // before FROM, then an indented FROM line, then a FROM line, then any
                        // FROM. The text is cut at the first " AS [", so "SELECT [Extent1].[Price]
                        // + @p0 AS [C1] FROM" yields "[Extent1].[Price] + @p0".
                        int valueFromIndex = selectSql.IndexOf("AS [value]" + Environment.NewLine + "FROM", StringComparison.InvariantCultureIgnoreCase);
                        int indentedFromIndex = selectSql.IndexOf(Environment.NewLine + "    FROM", StringComparison.InvariantCultureIgnoreCase);
                        int lineFromIndex = selectSql.IndexOf(Environment.NewLine + "FROM", StringComparison.InvariantCultureIgnoreCase);
                        int length;

                        if (valueFromIndex != -1)
                            length = valueFromIndex - 6;
                        else if (indentedFromIndex != -1)
                            length = indentedFromIndex - 6;
                        else if (lineFromIndex != -1)
                            length = lineFromIndex - 6;
                        else
                            length = selectSql.IndexOf("FROM", StringComparison.InvariantCultureIgnoreCase) - 6;

                        setValue = selectSql.Substring(6, length).Split(new[] {" AS ["}, StringSplitOptions.None)[0];
                        setValue = setValue.Replace("AS [C1]", "");
                    }

                    // The generated table aliases Extent1 through Extent9 and Filter1 through
                    // Filter4 are rewritten to DestinationTable so the fragment refers to the
                    // MERGE target; any other alias is left unchanged.
                    setValue = setValue.Replace("[Extent1]", "DestinationTable").Replace("[Extent2]", "DestinationTable").Replace("[Extent3]", "DestinationTable").Replace("[Extent4]", "DestinationTable").Replace("[Extent5]", "DestinationTable").Replace("[Extent6]", "DestinationTable").Replace("[Extent7]", "DestinationTable").Replace("[Extent8]", "DestinationTable").Replace("[Extent9]", "DestinationTable").Replace("[Filter1]", "DestinationTable").Replace("[Filter2]", "DestinationTable").Replace("[Filter3]", "DestinationTable").Replace("[Filter4]", "DestinationTable");

                    foreach (var value in selectParameters)
                    {
                        // For example, parameter @p__linq__0 used in the second update column
                        // becomes @p__linq__0_2; its value is queued so it can be added after the
                        // probe query runs.
                        string newParameterName = value.Item1 + "_" + columnIndex;

                        if (setValue.Contains(value.Item1))
                        {
                            newParameterList.Add(new Tuple<string, Type, object>(newParameterName, value.Item2, value.Item3));
                            setValue = setValue.Replace(value.Item1, newParameterName);
                        }
                    }

                    // A leftover trailing " AS [alias]" is cut off: for example, "x AS [Foo]"
                    // becomes "x", the 4 removing " AS ".
                    if (setValue.LastIndexOf('[') != -1 && setValue.Substring(0, setValue.LastIndexOf('[')).EndsWith(" AS ", StringComparison.InvariantCulture))
                    {
                        setValue = setValue.Substring(0, setValue.LastIndexOf('[') - 4);
                    }

                    columns.Add(stagingProperty.ColumnName, setValue);
                }
                else
                {
                    i++;
                    SqlParameter sqlParameter = (SqlParameter) valueCommand.CreateParameter();
                    // Constant values get @zzzupdate_1, @zzzupdate_2 and so on, counted only among
                    // constants. The SQL type is inferred from the value, and a DateTime is
                    // widened to DateTime2.
                    sqlParameter.ParameterName = "@zzzupdate_" + i;
                    sqlParameter.Value = pair.Value ?? DBNull.Value;
                    parameters.Add(sqlParameter);

                    if (sqlParameter.SqlDbType == SqlDbType.DateTime)
                        sqlParameter.SqlDbType = SqlDbType.DateTime2;

                    columns.Add(stagingProperty.ColumnName, sqlParameter.ParameterName);
                }
            }

            // For example, columns Price and Name give "Price = @zzzupdate_1, Name = <fragment>",
            // with each column name passed through QuoteIdentifier.
            string setsSplit = string.Join(", ", columns.Select((x) => string.Format("{0} = {1}", SqlServerSchemaProvider.QuoteIdentifier(x.Key), x.Value)));

            List<string> tableColumns = new List<string>();

            // As in the delete, a one-row probe finds the result's column names for the join, and
            // a "WHERE 1 = 0" query ends the update with RowsAffected 0.
            var topQueryable = DynamicQueryable.Take(queryable, 1);
            com.CommandText = topQueryable.ToString();

            if (com.CommandText.EndsWith("WHERE 1 = 0"))
            {
                context.Operation.RowsAffected = 0;
                return;
            }

            DataTable dt = ExecuteQueryTable(com, context.Operation, 0);

            if (dt.Columns.Contains("C1"))
                dt.Columns.Remove("C1");

            foreach (DataColumn column in dt.Columns)
            {
                tableColumns.Add(column.ColumnName);
            }

            if (newParameterList.Count > 0)
            {
                foreach (var value in newParameterList)
                {
                    // Names already present on the command are skipped, so each renamed parameter
                    // is added once.
                    if (com.Parameters.Contains(value.Item1)) continue;

                    parameter = com.CreateParameter();
                    parameter.ParameterName = value.Item1;
                    parameter.DbType = DbTypeMapper.ConvertToDbType(value.Item2);

                    if (parameter.DbType == DbType.DateTime)
                        parameter.DbType = DbType.DateTime2;

                    parameter.Value = value.Item3 ?? DBNull.Value;
                    com.Parameters.Add(parameter);
                }
            }

            string primaryKeyColumns = string.Join(" AND ", tableColumns.Select((x) => "StagingTable." + x + " = " + "DestinationTable." + x));

            // The MERGE source is the full query with no Take, so one execution updates every
            // matched row.
            com.CommandText = query.Replace("@(Model.DestinationTableName)", bulk.Config.DestinationTableName).Replace("@(Model.StagingTable)", queryable.ToString()).Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyColumns).Replace("@(Model.RowNumberCondition)", "").Replace("@(Model.UpdateSetStagingNames)", setsSplit);
            com.Parameters.AddRange(parameters.ToArray());
        }
        else
        {
            // This path builds the source query through the builder's DataContext, projects the
            // primary keys as the join columns, and translates each expression value with
            // CreateQueryCommand.
            DataContext conn = sqlBuilder.GetEntityMapping(context);
            IQueryable queryable = bulk.BuildSourceQuery(conn);

            DbCommand valueCommand = context.Metadata.Connection.CreateCommand();
            valueCommand.CommandTimeout = context.Operation.Config.BulkCopyTimeout;
            valueCommand.Transaction = context.Operation.Transaction;

            Dictionary<string, object> updateColumns = GetUpdateColumns(bulk);
            List<ColumnMapping2> properties = bulk.Config.StagingColumns;

            List<string> keyColumns = bulk.Config.PrimaryKeys.Select(x => x.Source.ToString()).ToList();
            string keyColumnsSplit = string.Join(",", keyColumns);
            queryable = DynamicQueryable.Select(queryable, "new (" + keyColumnsSplit + ")");

            string primaryKeyColumns = string.Join(" AND ", keyColumns.Select((x) => "StagingTable." + x + " = " + "DestinationTable." + x));

            var columns = new Dictionary<string, object>();
            var parameters = new List<DbParameter>();
            int i = 0;

            foreach (var pair in updateColumns)
            {
                var stagingProperty = properties.Find(y => y.Source.ToString() == pair.Key);

                if (stagingProperty == null)
                    throw new Exception("The destination column could not be found:" + pair.Key);

                if (pair.Value is Expression)
                {
                    ParameterExpression x = null;
                    ExpressionHelper.Visit<ParameterExpression>((Expression) pair.Value, (param) =>
                    {
                        if (param.Type == bulk.ElementType)
                            x = param;

                        return param;
                    });

                    Type[] arguments =
                    {
                        bulk.ElementType, ((Expression) pair.Value).Type
                    };
                    var lambda = Expression.Lambda((Expression) pair.Value, x);

                    DbCommand selectCommand = bulk.CreateQueryCommand(conn, arguments, lambda);
                    string selectSql = selectCommand.CommandText;
                    int valueFromIndex = selectSql.IndexOf("AS [value]" + Environment.NewLine + "FROM", StringComparison.InvariantCultureIgnoreCase);
                    // The SET fragment is the text between SELECT and "AS [value]" followed by
                    // FROM, or failing that, between SELECT and the first FROM.
                    string setValue = valueFromIndex != -1 ?
                        selectSql.Substring(6, valueFromIndex - 6) :
                        selectSql.Substring(6, selectSql.IndexOf("FROM", StringComparison.InvariantCultureIgnoreCase) - 6);

                    foreach (DbParameter parameter in selectCommand.Parameters)
                    {
                        // The trailing space in the match keeps, for example, @p1 from matching
                        // inside @p10. Each matched parameter is renamed to the next @zzzupdate_
                        // number and moved into the update list.
                        if (setValue.Contains(parameter.ParameterName + " "))
                        {
                            i++;
                            string newParameterName = "@zzzupdate_" + i;
                            setValue = setValue.Replace(parameter.ParameterName + " ", newParameterName + " ");
                            parameter.ParameterName = newParameterName;
                            parameters.Add(parameter);
                        }
                    }

                    // Clearing detaches the moved parameters from selectCommand, since a
                    // SqlParameter cannot belong to two parameter collections at once.
                    selectCommand.Parameters.Clear();
                    // This query provider uses the alias [t0], rewritten to the MERGE target
                    // alias.
                    setValue = setValue.Replace("[t0]", "DestinationTable");
                    columns.Add(stagingProperty.ColumnName, setValue);
                }
                else
                {
                    // Constants share the counter with renamed expression parameters, so a
                    // constant followed by an expression parameter become @zzzupdate_1 and
                    // @zzzupdate_2.
                    i++;
                    DbParameter parameter = valueCommand.CreateParameter();
                    parameter.ParameterName = "@zzzupdate_" + i;
                    parameter.Value = pair.Value ?? DBNull.Value;
                    parameters.Add(parameter);
                    columns.Add(stagingProperty.ColumnName, parameter.ParameterName);
                }
            }

            // Column names in this SET list are used as given, without QuoteIdentifier.
            string setsSplit = string.Join(", ", columns.Select((x) => string.Format("{0} = {1}", x.Key, x.Value)));

            com = conn.GetCommand(queryable);
            com.Parameters.AddRange(parameters.ToArray());
            com.CommandText = query.Replace("@(Model.DestinationTableName)", bulk.Config.DestinationTableName).Replace("@(Model.StagingTable)", com.CommandText).Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyColumns).Replace("@(Model.RowNumberCondition)", "").Replace("@(Model.UpdateSetStagingNames)", setsSplit);
        }

        // The command's transaction is reset from the context before running; the single affected
        // count becomes RowsAffected.
        using (com)
        {
            com.Transaction = context.Transaction;
            com.CommandTimeout = context.Operation.Config.BulkCopyTimeout;
            int rowsAffected = ExecuteNonQueryCommand(com, context.Operation, 0);
            context.Operation.RowsAffected = rowsAffected;
        }
    }
}
