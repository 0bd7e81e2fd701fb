/*
 * Runs the statements of bulk insert, update, delete and merge operations for a
 * BulkOperationContext and turns their results into audit entries, concurrency work tables and
 * output values written back to the source items. Provider prepares each statement's SQL,
 * BulkCopyHelper loads rows into staging or destination tables, and ExecuteCommand and
 * FillDataTable run commands with optional logging. Footers set the order: which snapshot is read
 * before a statement, which result is read after it, and which setup or teardown runs around it.
 * Extra tables created along the way are recorded in LazyColumnNames so that ResetOutputState can
 * run per-table commands for each one. Delete and update driven by a query are written as a MERGE
 * statement wrapped around that query's SQL.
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
using System.Threading;
using Z.BulkOperations;

/// <summary>
/// Overrides the BulkOperationExecutor steps. The header and body builders for each action only
/// hand the command to Provider, while each footer decides which extra reads run before and after
/// the main statement.
/// </summary>
internal class SqlBulkStrategy : BulkOperationExecutor
{
    /// <summary>
    /// Prepares the SQL for every step through its Set...Sql calls. Callers that still need the
    /// command's earlier SQL save CommandText before such a call and restore it afterward.
    /// </summary>
    internal ParameterSettingsBase Provider = new ParameterSettingsBase();

    #region Commands

    /// <summary>
    /// Fills a table from the provider's select-rows SQL on the caller's own command, then restores
    /// the earlier CommandText so that the same command can still run its own statement.
    /// BuildDeleteFooter relies on this to read rows first and delete afterward with one command.
    /// </summary>
    public DataTable SelectRows(BulkOperationContext context, DbCommand command)
    {
        var commandText = command.CommandText;
        Provider.SetSelectRowsSql(context, command);

        var table = FillDataTable(command, context.Operation);
        command.CommandText = commandText;

        return table;
    }

    /// <summary>
    /// Unlike SelectRows, this leaves the provider's SQL on the command. ResetOutputState reuses
    /// one command for several tables and calls this after ExecuteStagedCommand, and each call sets
    /// its own text before running.
    /// </summary>
    public void ExecuteKeyedCommand(BulkOperationContext context, DbCommand command, string tableName)
    {
        Provider.SetKeyedCommandSql(context, command, tableName);
        ExecuteCommand(command, context.Operation);
    }

    public void ExecuteStagedCommand(BulkOperationContext context, DbCommand command, string tableName)
    {
        Provider.SetStagedCommandSql(context, command, tableName);
        ExecuteCommand(command, context.Operation);
    }

    /// <summary>
    /// Works on a clone, so the caller's text and parameters stay as they were for the main
    /// statement. The clone runs through ExecuteNonQuery directly, so no command logging happens
    /// here.
    /// </summary>
    public void PrepareGlobalSequence(BulkOperationContext context, DbCommand command)
    {
        command = CloneCommand(command);
        Provider.SetPrepareGlobalSequenceSql(context, command);
        command.ExecuteNonQuery();

        // Records the temporary table name so that ResetOutputState later runs its staged and
        // keyed commands for this table as well.
        context.LazyColumnNames.Value.Add(context.TemporaryTableName);
    }

    /// <summary>
    /// Reads through a clone, so the caller's command keeps its main statement. BuildInsertFooter
    /// calls this after the insert has run.
    /// </summary>
    public DataTable QueryGlobalSequence(BulkOperationContext context, DbCommand command)
    {
        command = CloneCommand(command);
        Provider.SetQueryGlobalSequenceSql(context, command);

        return FillDataTable(command, context.Operation);
    }

    /// <summary>
    /// Runs the provider's setup SQL on a fresh clone with no logging. The footers call it after
    /// the main statement when UseOracleGlobalSequenceIndexTable is set.
    /// </summary>
    public void RunSequenceSetup(BulkOperationContext context, DbCommand command)
    {
        command = CloneCommand(command);
        Provider.SetSequenceSetupSql(context, command);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs the provider's teardown SQL on a clone. The footers call it when the index-table option
    /// is off, so it pairs with the PrepareGlobalSequence run before the statement.
    /// </summary>
    public void RunSequenceTeardown(BulkOperationContext context, DbCommand command)
    {
        command = CloneCommand(command);
        Provider.SetSequenceTeardownSql(context, command);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Reuses the caller's command for the cleanup SQL and then restores the earlier text, through
    /// the same save-and-restore pattern as SelectRows.
    /// </summary>
    public void ExecuteCleanup(BulkOperationContext context, DbCommand command)
    {
        var commandText = command.CommandText;
        Provider.SetCleanupSql(context, command);
        ExecuteCommand(command, context.Operation);
        command.CommandText = commandText;
    }

    public void RunStagingSetup(BulkOperationContext context, DbCommand command)
    {
        var commandText = command.CommandText;
        Provider.SetStagingSetupSql(context, command);
        ExecuteCommand(command, context.Operation);
        command.CommandText = commandText;
    }

    /// <summary>
    /// Reads the staging rows through the caller's command and then restores its text.
    /// BuildMergeFooter calls this after RunStagingSetup, and the result becomes the second table
    /// for merged auditing and output values.
    /// </summary>
    public DataTable QueryStagingRows(BulkOperationContext context, DbCommand command)
    {
        var commandText = command.CommandText;
        Provider.SetQueryStagingRowsSql(context, command);

        var table = FillDataTable(command, context.Operation);
        command.CommandText = commandText;

        return table;
    }

    public void RunStagingCleanup(BulkOperationContext context, DbCommand command)
    {
        var commandText = command.CommandText;
        Provider.SetStagingCleanupSql(context, command);
        ExecuteCommand(command, context.Operation);
        command.CommandText = commandText;
    }

    /// <summary>
    /// Reads the rows after the statement has run, which BuildUpdateFooter passes on as the output
    /// table.
    /// </summary>
    public DataTable QueryIndexRows(BulkOperationContext context, DbCommand command)
    {
        var commandText = command.CommandText;
        Provider.SetQueryIndexRowsSql(context, command);

        var table = FillDataTable(command, context.Operation);
        command.CommandText = commandText;

        return table;
    }

    /// <summary>
    /// Reads rows before the statement runs. The update and merge footers call this only when
    /// auditing, and the result becomes the first table of WriteMergedAuditEntries.
    /// </summary>
    public DataTable QueryIndexSnapshot(BulkOperationContext context, DbCommand command)
    {
        var commandText = command.CommandText;
        Provider.SetQueryIndexSnapshotSql(context, command);

        var table = FillDataTable(command, context.Operation);
        command.CommandText = commandText;

        return table;
    }

    #endregion Commands

    #region AuditResults

    public void ReleaseBatch(BulkOperation operation)
    {
    }

    /// <summary>
    /// Blocks the calling thread for DelayInterval. ExecuteDeleteFromQuery calls it only between
    /// batches and only when the interval is above zero.
    /// </summary>
    public void DelayBetweenBatches(BulkOperationContext context, BulkOperation operation)
    {
        Thread.Sleep(operation.DelayInterval);
    }

    /// <summary>
    /// Turns each row of a single result table into one AuditEntry in AuditBag, in row order, so an
    /// empty table adds nothing.
    /// </summary>
    public void WriteAuditEntries(BulkOperation operation, DataTable table)
    {
        foreach (DataRow row in table.Rows)
        {
            AuditEntry entry = null;

            // The DRALAVEL_action value selects which columns are read. Inserts read the
            // "_zzzinserted" columns of InsertAuditColumns. Updates read both the "_zzzdeleted"
            // and "_zzzinserted" columns. Deletes read only the "_zzzdeleted" columns. Any other
            // action adds a null entry.
            if (row["DRALAVEL_action"].ToString() == "INSERT")
            {
                var insertEntry = new AuditEntry();
                insertEntry.TableName = operation.Config.DestinationTableName;
                // The entry time is the local clock of this process when the row is read, not a
                // value taken from the database.
                insertEntry.Date = DateTime.Now;
                insertEntry.Action = AuditActionType.Insert;

                insertEntry.Values = new List<AuditEntryItem>();
                entry = insertEntry;

                // Insert entries take their columns from InsertedColumns and fill only NewValue.
                // For example, a column Name is read from the result column Name_zzzinserted.
                foreach (ColumnMapping2 column in operation.Config.InsertedColumns)
                {
                    var newValue = row[column.ColumnName + "_zzzinserted"];

                    entry.Values.Add(new AuditEntryItem()
                    {
                        ColumnName = column.ColumnName,
                        NewValue = newValue,
                    });
                }
            }
            else
            {
                if (row["DRALAVEL_action"].ToString() == "UPDATE")
                {
                    entry = new AuditEntry()
                    {
                        TableName = operation.Config.DestinationTableName,
                        Date = DateTime.Now,
                        Action = AuditActionType.Update,
                        Values = new List<AuditEntryItem>()
                    };

                    // Update entries take their columns from DeletedColumns, and each such column
                    // must appear in the result twice, for example Price_zzzdeleted for the old
                    // value and Price_zzzinserted for the new one.
                    foreach (ColumnMapping2 column in operation.Config.DeletedColumns)
                    {
                        var oldValue = row[column.ColumnName + "_zzzdeleted"];
                        var newValue = row[column.ColumnName + "_zzzinserted"];

                        entry.Values.Add(new AuditEntryItem()
                        {
                            ColumnName = column.ColumnName,
                            OldValue = oldValue,
                            NewValue = newValue
                        });
                    }
                }
                else
                {
                    if (row["DRALAVEL_action"].ToString() == "DELETE")
                    {
                        entry = new AuditEntry()
                        {
                            TableName = operation.Config.DestinationTableName,
                            Date = DateTime.Now,
                            Action = AuditActionType.Delete,
                            Values = new List<AuditEntryItem>()
                        };

                        // Delete entries read only the _zzzdeleted copy of each column in
                        // DeletedColumns and leave NewValue unset.
                        foreach (ColumnMapping2 column in operation.Config.DeletedColumns)
                        {
                            var oldValue = row[column.ColumnName + "_zzzdeleted"];

                            entry.Values.Add(new AuditEntryItem()
                            {
                                ColumnName = column.ColumnName,
                                OldValue = oldValue
                            });
                        }
                    }
                }
            }

            operation.AuditBag.Add(entry);
        }
    }

    /// <summary>
    /// Builds audit entries from two result tables matched on DRALAVEL_INDEX. In the shown callers,
    /// Tables[0] is the snapshot read before the statement and Tables[1] is read after it. One
    /// entry is added per pair: first the pairs of first-table rows in their order, then the pairs
    /// made from unmatched second-table rows.
    /// </summary>
    public void WriteMergedAuditEntries(BulkOperation operation, DataSet dataSet)
    {
        var firstTable = dataSet.Tables[0];
        // With only one table every pair keeps a null Second. The shown callers always add two
        // tables.
        var secondTable = dataSet.Tables.Count > 1 ? dataSet.Tables[1] : null;

        var pairs = new List<RowPair<DataRow, DataRow>>();
        // Holds every pair for each index, so that a second-table row can reach all first-table
        // rows that share its index.
        var pairsByIndex = new Dictionary<int, List<RowPair<DataRow, DataRow>>>();

        // Combine the rows of both tables into one list
        foreach (DataRow row in firstTable.Rows)
        {
            // Rows are grouped by DRALAVEL_INDEX. Several rows of the first table may share an
            // index, and each of them gets its own pair.
            int index = Convert.ToInt32(row["DRALAVEL_INDEX"]);

            if (!pairsByIndex.ContainsKey(index))
            {
                var pair = new RowPair<DataRow, DataRow>(row);
                pairs.Add(pair);
                pairsByIndex.Add(index, new List<RowPair<DataRow, DataRow>>() { pair });
            }
            else
            {
                var indexPairs = pairsByIndex[index];
                var pair = new RowPair<DataRow, DataRow>(row);
                pairs.Add(pair);
                indexPairs.Add(pair);
            }
        }

        if (secondTable != null)
        {
            foreach (DataRow row in secondTable.Rows)
            {
                int index = Convert.ToInt32(row["DRALAVEL_INDEX"]);

                // A matched second-table row is set on every pair with that index. If several
                // second-table rows share an index, the last one read stays on those pairs.
                if (pairsByIndex.ContainsKey(index))
                {
                    foreach (RowPair<DataRow, DataRow> pair in pairsByIndex[index])
                    {
                        pair.Second = row;
                    }
                }
                else
                {
                    // A row with no first-table match is paired with itself, so both its action
                    // and its old and new values come from that one row.
                    pairs.Add(new RowPair<DataRow, DataRow>(row, row));
                }
            }
        }

        foreach (RowPair<DataRow, DataRow> pair in pairs)
        {
            var first = pair.First;
            var second = pair.Second;

            AuditEntry entry = null;

            // Only INSERT and UPDATE build entries here. Any other action value, DELETE included,
            // leaves entry null, and that null is still added to AuditBag.
            if (first["DRALAVEL_action"].ToString() == "INSERT")
            {
                entry = new AuditEntry()
                {
                    TableName = operation.Config.DestinationTableName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Insert,
                    Values = new List<AuditEntryItem>()
                };

                foreach (ColumnMapping2 column in operation.Config.InsertedColumns)
                {
                    var newValue = first[column.ColumnName + "_zzzinserted"];

                    entry.Values.Add(new AuditEntryItem()
                    {
                        ColumnName = column.ColumnName,
                        NewValue = newValue
                    });
                }
            }
            else
            {
                if (first["DRALAVEL_action"].ToString() == "UPDATE")
                {
                    entry = new AuditEntry()
                    {
                        TableName = operation.Config.DestinationTableName,
                        Date = DateTime.Now,
                        Action = AuditActionType.Update,
                        Values = new List<AuditEntryItem>()
                    };

                    foreach (ColumnMapping2 column in operation.Config.DeletedColumns)
                    {
                        // Old values come from the earlier (first) row and new values from the
                        // later (second) row. For example, a Price of 10 in the snapshot and 12
                        // after the update gives OldValue 10 and NewValue 12.
                        var oldValue = first[column.ColumnName + "_zzzdeleted"];
                        var newValue = second[column.ColumnName + "_zzzinserted"];

                        entry.Values.Add(new AuditEntryItem()
                        {
                            ColumnName = column.ColumnName,
                            OldValue = oldValue,
                            NewValue = newValue
                        });
                    }
                }
            }

            operation.AuditBag.Add(entry);
        }
    }

    #endregion AuditResults

    #region AuditEntries

    /// <summary>
    /// ResetOutputState disposes this holder through using and takes the connection for its
    /// commands from it.
    /// </summary>
    public override ConnectionHolder CreateExecutionScope(BulkOperationContext context)
    {
        return new ProviderConnectionOpener(context.Operation);
    }

    #endregion AuditEntries

    #region Helper

    /// <summary>
    /// Creates a new command on the same connection that shares Transaction and CommandTimeout.
    /// CommandText and Parameters are not copied, so each caller sets new SQL through Provider
    /// before running the clone.
    /// </summary>
    public DbCommand CloneCommand(DbCommand command)
    {
        var clone = command.Connection.CreateCommand();
        clone.Transaction = command.Transaction;
        clone.CommandTimeout = command.CommandTimeout;

        return clone;
    }

    #endregion Helper

    #region EnsureConnectionOpen

    /// <summary>
    /// ExecuteRawCommand uses this overload, with the metadata connection and the context
    /// transaction.
    /// </summary>
    public virtual void BulkCopy(BulkOperationContext context)
    {
        BulkCopy(context, context.Metadata.Connection, context.Transaction);
    }

    /// <summary>
    /// A null connection falls back to the metadata connection. Rows are copied straight into the
    /// destination table over InsertColumns, with ColumnIndex passed as the source, unlike
    /// InsertRows, which targets the staging table.
    /// </summary>
    public virtual void BulkCopy(BulkOperationContext context, DbConnection connection, DbTransaction transaction)
    {
        var operation = context.Operation;

        if (connection == null)
        {
            connection = context.Metadata.Connection;
        }

        BulkCopyHelper.Copy(connection, operation.Config.DestinationTableName, operation.Config.InsertColumns.ToArray(), context.ColumnIndex);
    }

    #endregion EnsureConnectionOpen

    #region Fill Data Table

    /// <summary>
    /// Fills a new DataTable through an adapter whose SelectCommand is the given command, so the
    /// command's current text and parameters decide what is read.
    /// </summary>
    public virtual DataTable FillDataTable(DbCommand command, BulkOperation operation, int retryCount = 0)
    {
        try
        {
            var table = new DataTable();

            // Logging runs only when a logger is set or UseLogDump is on. The same check brackets
            // every command in ExecuteCommand.
            if (operation.Logger != null || operation.UseLogDump)
            {
                operation.LogCommandStart(command);
            }

            using (var adapter = DataAdapterFactory.Create())
            {
                adapter.SelectCommand = command;
                adapter.Fill(table);
            }

            if (operation.Logger != null || operation.UseLogDump)
            {
                // Logs the row count as text, for example "3 rows".
                operation.LogCommandCompleted(command, table.Rows.Count + " rows");
            }

            return table;
        }
        catch (SqlException exception)
        {
            // A transient SqlException goes to WithRetry with the current retryCount and a
            // callback that reruns this method with the next count. Any other SqlException is
            // logged when logging is on and rethrown with its stack intact.
            if (TransientErrorDetector.IsTransient(exception))
            {
                return SqlServerSchemaProvider.WithRetry(operation, retryCount, exception, retry => FillDataTable(command, operation, retry));
            }

            if (operation.Logger != null || operation.UseLogDump)
            {
                operation.LogException(exception);
            }

            throw;
        }
    }

    #endregion Fill Data Table

    #region Debug

    /// <summary>
    /// Returns the affected-row count from ExecuteNonQuery. ExecuteDeleteFromQuery uses this count
    /// to stop its batch loop, and nothing here retries on failure.
    /// </summary>
    public virtual int ExecuteCommand(DbCommand command, BulkOperation operation, int retryCount = 0)
    {
        if (operation.Logger != null || operation.UseLogDump)
        {
            operation.LogCommandStart(command);
        }

        var affectedRows = command.ExecuteNonQuery();

        if (operation.Logger != null || operation.UseLogDump)
        {
            operation.LogCommandCompleted(command, affectedRows.ToString());
        }

        return affectedRows;
    }

    #endregion Debug

    #region CreateStagingTable

    /// <summary>
    /// ExecuteQueryStep enters here, always with the metadata connection, the context transaction
    /// and a retry count of zero.
    /// </summary>
    public virtual void InsertRowsNow(BulkOperationContext context)
    {
        InsertRows(context, context.Metadata.Connection, context.Transaction, 0);
    }

    public virtual bool InsertRows(BulkOperationContext context, DbConnection connection, DbTransaction transaction, int retryCount = 0)
    {
        var operation = context.Operation;

        // A delete copies only the key staging columns; all other actions copy the full staging
        // column set. These are the columns of the work table that SetOutputSql creates.
        var columns = operation.Config.StagingColumns;
        if (operation.ActionType == BulkOperationActionType.Delete)
        {
            columns = operation.Config.KeyStagingColumns;
        }

        // A null connection falls back to the metadata connection, as in BulkCopy.
        if (connection == null)
        {
            connection = context.Metadata.Connection;
        }

        // The target is the staging table named BaseTableName, not the destination table. The
        // method returns true whenever the copy does not throw.
        BulkCopyHelper.Copy(connection, context.BaseTableName, columns.ToArray(), context.ColumnIndex);

        return true;
    }

    public override void ExecuteQueryStep(BulkOperationContext context)
    {
        InsertRowsNow(context);
    }

    #endregion CreateStagingTable

    #region BulkSynchronize

    /// <summary>
    /// Writes values read back from the database onto the source items. For example, a row with
    /// DRALAVEL_INDEX 3 and an output column Id passes the value of Id_zzzinserted to
    /// ColumnIndex.SetValue for item 3 and that column's Source.
    /// </summary>
    internal void SetSequenceValues(BulkOperationContext context, DataTable table)
    {
        var operation = context.Operation;

        foreach (DataRow row in table.Rows)
        {
            // DRALAVEL_INDEX is the position of the source item. Output values are written back
            // through ColumnIndex to that item, one value per output column.
            int index = Convert.ToInt32(row["DRALAVEL_INDEX"]);

            foreach (ColumnMapping2 column in operation.Config.OutputColumns)
            {
                var value = row[column.ColumnName + "_zzzinserted"];
                context.ColumnIndex.SetValue(index, column.Source, value);
            }
        }
    }

    /// <summary>
    /// This step always throws, so any synchronize run that reaches it stops here.
    /// </summary>
    public override void PrepareSynchronize(BulkOperationContext context)
    {
        throw new Exception("BulkSynchronize is not yet supported for Oracle.");
    }

    #endregion BulkSynchronize

    #region BulkDelete

    /// <summary>
    /// A raw command is carried out as a bulk copy straight into the destination table.
    /// </summary>
    public override void ExecuteRawCommand(BulkOperationContext context)
    {
        BulkCopy(context);
    }

    public override void BuildDeleteHeader(BulkOperationContext context, DbCommand command)
    {
        Provider.SetDeleteHeaderSql(context, command);
    }

    public override void BuildDeleteBody(BulkOperationContext context, DbCommand command)
    {
        Provider.SetDeleteBodySql(context, command);
    }

    /// <summary>
    /// The same table serves three uses: the concurrency work table when CheckConcurrency is on,
    /// the audit entries when CollectAudit is on, and the output values, which are skipped for a
    /// Delete action even when output columns exist.
    /// </summary>
    public override void ApplyDeleteResult(BulkOperationContext context, DataTable table)
    {
        if (context.Operation.Config.CheckConcurrency)
        {
            context.WorkTable = table;
        }

        if (context.Operation.CollectAudit)
        {
            WriteAuditEntries(context.Operation, table);
        }

        if (context.Operation.Config.OutputColumns.Count > 0 && context.Operation.ActionType != BulkOperationActionType.Delete)
        {
            SetSequenceValues(context, table);
        }
    }

    /// <summary>
    /// Reads result rows only when auditing or a concurrency check needs them. Otherwise the
    /// statement just runs.
    /// </summary>
    public override void BuildDeleteFooter(BulkOperationContext context, DbCommand command)
    {
        var needsResult = context.Operation.CollectAudit || context.Operation.Config.CheckConcurrency;

        if (needsResult)
        {
            // The select runs first on the same command, and SelectRows restores the statement
            // text so that the next line runs the statement itself. The rows are then handed to
            // ApplyDeleteResult.
            var table = SelectRows(context, command);
            ExecuteCommand(command, context.Operation);
            ApplyDeleteResult(context, table);
            return;
        }

        ExecuteCommand(command, context.Operation);
    }

    /// <summary>
    /// Deletes the rows of a query by wrapping its SQL as the USING source of a MERGE ... WHEN
    /// MATCHED THEN DELETE, then runs that one command repeatedly in batches.
    /// </summary>
    public override void ExecuteDeleteFromQuery(BulkOperationContext context)
    {
        var operation = context.Operation;
        // The placeholders are filled by plain string replacement. RowNumberCondition always
        // becomes empty, which leaves "WHEN MATCHED THEN".
        var template = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition)THEN\r\n    DELETE\r\n;";

        DbCommand command;

        // This branch takes its SQL from the query's own ToString and its parameters from
        // GetBulkQueryParameters. The other branch gets both from a LINQ to SQL DataContext.
        if (context.Operation.IsNewEntry)
        {
            var connection = context.Metadata.Connection;
            var transaction = context.Operation.Transaction;

            // When the connection is a profiler wrapper, recognised by the type name prefix
            // checked here, around a SqlConnection, the inner connection is used. Any transaction
            // is unwrapped as well and stored in context.Transaction, because the command later
            // takes its transaction from there.
            if (connection.GetType().FullName.StartsWith("HibernatingRhinos.Profiler.Appender", StringComparison.InvariantCulture) && ConnectionInspector.GetProfilerInnerConnection(connection) is SqlConnection)
            {
                connection = ConnectionInspector.GetProfilerInnerConnection(connection);
                if (transaction != null)
                {
                    transaction = TransactionUnwrapper.UnwrapProfiler(transaction);
                    context.Transaction = transaction;
                }
            }

            command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandTimeout = context.Operation.Config.CommandTimeout;

            // Only SqlCommand is accepted. Any other provider throws before any SQL is run.
            if (!(command is SqlCommand))
            {
                throw new Exception("Only work for SQL Server, please contact us for support more provider");
            }

            // Each tuple gives the parameter name, a type that is mapped to a DbType, and the
            // value. They are added before any text is set, so the sample query and the MERGE both
            // see them.
            foreach (var queryParameter in GetBulkQueryParameters(context.Operation))
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = queryParameter.Item1;
                parameter.DbType = DbTypeMapper.ConvertToDbType(queryParameter.Item2);
                parameter.Value = queryParameter.Item3;
                command.Parameters.Add(parameter);
            }

            var keyNames = new List<string>();
            var query = (IQueryable)context.Operation.TransformedData;

            // Runs the query limited to one row only to learn its result column names. Every
            // column except C1 becomes part of the join.
            var sampleQuery = DynamicQueryable.Take(query, 1);
            command.CommandText = sampleQuery.ToString();
            var sampleTable = FillDataTable(command, context.Operation);

            if (sampleTable.Columns.Contains("C1"))
            {
                sampleTable.Columns.Remove("C1");
            }

            foreach (DataColumn column in sampleTable.Columns)
            {
                keyNames.Add(column.ColumnName);
            }

            // Each run reads at most BatchSize source rows.
            query = DynamicQueryable.Take(query, context.BatchSize);
            // For columns Id and TenantId the join becomes "StagingTable.Id = DestinationTable.Id
            // AND StagingTable.TenantId = DestinationTable.TenantId".
            var keyJoin = string.Join(" AND ", keyNames.Select(x => "StagingTable." + x + " = " + "DestinationTable." + x));

            command.CommandText = template.Replace("@(Model.DestinationTableName)", operation.Config.DestinationTableName)
                .Replace("@(Model.StagingTable)", query.ToString())
                .Replace("@(Model.PrimaryKeyStagingJoin)", keyJoin)
                .Replace("@(Model.RowNumberCondition)", "");
        }
        else
        {
            // Here the join uses the configured primary keys instead of sampled column names.
            var dataContext = Provider.GetDataContext(context);
            var sourceQuery = operation.BuildSourceQuery(dataContext);

            var keyNames = operation.Config.PrimaryKeys.Select(x => x.Source.ToString()).ToList();
            var keySelector = string.Join(",", keyNames);

            // The dynamic selector keeps only the keys, for example "new (Id,TenantId)", and Take
            // then limits each run to BatchSize rows.
            sourceQuery = DynamicQueryable.Select(sourceQuery, "new (" + keySelector + ")", new object[0]);
            sourceQuery = DynamicQueryable.Take(sourceQuery, context.BatchSize);

            var keyJoin = string.Join(" AND ", keyNames.Select(x => "StagingTable." + x + " = " + "DestinationTable." + x));

            // GetCommand yields the key query's SQL along with its parameters, and that text is
            // then placed inside the template on the same command.
            command = dataContext.GetCommand(sourceQuery);
            command.CommandText = template.Replace("@(Model.DestinationTableName)", operation.Config.DestinationTableName)
                .Replace("@(Model.StagingTable)", command.CommandText)
                .Replace("@(Model.PrimaryKeyStagingJoin)", keyJoin)
                .Replace("@(Model.RowNumberCondition)", "");
        }

        // Both branches end up here. Transaction and timeout are taken again from the context, so
        // a profiler transaction unwrapped above applies.
        using (command)
        {
            command.Transaction = context.Transaction;
            command.CommandTimeout = context.Operation.Config.CommandTimeout;

            var hasMoreRows = true;
            var isFirstBatch = true;

            // The same statement runs until a run affects no rows. If each run removes up to
            // BatchSize rows, BatchSize 1000 with 2500 matching rows gives runs of 1000, 1000, 500
            // and then 0, which is four runs.
            while (hasMoreRows)
            {
                if (!isFirstBatch && context.Operation.DelayInterval > 0)
                {
                    DelayBetweenBatches(context, context.Operation);
                }

                hasMoreRows = ExecuteCommand(command, operation) > 0;
                isFirstBatch = false;
            }
        }
    }

    /// <summary>
    /// Opens its own scope and runs the staged and then the keyed command for each recorded table
    /// name, all on one reused command.
    /// </summary>
    public override void ResetOutputState(BulkOperationContext context)
    {
        using (ConnectionHolder scope = CreateExecutionScope(context))
        {
            using (var command = scope.Connection.CreateCommand())
            {
                command.CommandTimeout = context.Operation.Config.CommandTimeout;
                command.Transaction = context.Transaction;

                // The names come from PrepareGlobalSequence and PrepareTempTable.
                // ExecuteSynchronizeStep removes BaseTableName again once its step has run.
                foreach (string tableName in context.LazyColumnNames.Value)
                {
                    // Any exception from either command is caught and ignored, so the loop still
                    // goes on to the remaining names.
                    try
                    {
                        ExecuteStagedCommand(context, command, tableName);
                        ExecuteKeyedCommand(context, command, tableName);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
    }

    #endregion BulkDelete

    #region BulkInsert

    public override void BuildInsertHeader(BulkOperationContext context, DbCommand command)
    {
        Provider.SetInsertHeaderSql(context, command);
    }

    public override void BuildInsertBody(BulkOperationContext context, DbCommand command)
    {
        Provider.SetInsertBodySql(context, command);
    }

    public override void ApplyInsertResult(BulkOperationContext context, DataTable table)
    {
        if (context.Operation.CollectAudit)
        {
            WriteAuditEntries(context.Operation, table);
        }

        if (context.Operation.Config.OutputColumns.Count > 0 && context.Operation.ActionType != BulkOperationActionType.Delete)
        {
            SetSequenceValues(context, table);
        }
    }

    /// <summary>
    /// Chooses one of three paths: a sequence path with a read after the insert, a run followed by
    /// an empty result, or a plain run.
    /// </summary>
    public override void BuildInsertFooter(BulkOperationContext context, DbCommand command)
    {
        var needsOutput = context.Operation.CollectAudit || context.Operation.Config.OutputColumns.Count > 0;
        // The sequence path needs both a non-empty table Schema and a reason to read back
        // (auditing or output columns). For example, CollectAudit on with an empty Schema takes
        // the second path.
        var useSequence = !string.IsNullOrEmpty(context.Operation.Config.Table.Schema) && needsOutput;

        if (useSequence)
        {
            // Without the index-table option, the global sequence is prepared before the insert
            // and torn down after the read. With the option on, nothing runs before the insert and
            // setup runs afterward.
            if (!context.Operation.UseOracleGlobalSequenceIndexTable)
            {
                PrepareGlobalSequence(context, command);
            }

            // The insert must run before QueryGlobalSequence reads, since that read works on a
            // clone and sees only what the insert has already written.
            ExecuteCommand(command, context.Operation);
            var table = QueryGlobalSequence(context, command);

            if (context.Operation.UseOracleGlobalSequenceIndexTable)
            {
                RunSequenceSetup(context, command);
            }
            else
            {
                RunSequenceTeardown(context, command);
            }

            ApplyInsertResult(context, table);
            return;
        }

        // Applying an empty table adds no audit entries and writes no output values. It only lets
        // ApplyInsertResult run as on the other path.
        if (needsOutput)
        {
            ExecuteCommand(command, context.Operation);
            var emptyTable = new DataTable();
            ApplyInsertResult(context, emptyTable);
            return;
        }

        ExecuteCommand(command, context.Operation);
    }

    #endregion BulkInsert

    #region BulkMerge

    public override void BuildMergeHeader(BulkOperationContext context, DbCommand command)
    {
        Provider.SetMergeHeaderSql(context, command);
    }

    public override void BuildMergeBody(BulkOperationContext context, DbCommand command)
    {
        Provider.SetMergeBodySql(context, command);
    }

    /// <summary>
    /// The pre-statement index table and the staging rows form the two tables of
    /// WriteMergedAuditEntries. The staging rows alone also serve as the concurrency work table and
    /// the source of output values.
    /// </summary>
    public void ApplyMergedResults(BulkOperationContext context, DataTable indexTable, DataTable stagingTable)
    {
        if (context.Operation.Config.CheckConcurrency)
        {
            context.WorkTable = stagingTable;
        }

        if (context.Operation.CollectAudit)
        {
            var dataSet = new DataSet();
            dataSet.Tables.Add(indexTable);
            dataSet.Tables.Add(stagingTable);
            WriteMergedAuditEntries(context.Operation, dataSet);
        }

        if (context.Operation.Config.OutputColumns.Count > 0)
        {
            SetSequenceValues(context, stagingTable);
        }
    }

    /// <summary>
    /// Follows BuildInsertFooter's choice of paths. The sequence path additionally reads an index
    /// snapshot before the merge and runs staging setup and a staging read after it.
    /// </summary>
    public override void BuildMergeFooter(BulkOperationContext context, DbCommand command)
    {
        var needsOutput = context.Operation.CollectAudit || context.Operation.Config.OutputColumns.Count > 0;
        var useSequence = !string.IsNullOrEmpty(context.Operation.Config.Table.Schema) && needsOutput;

        if (useSequence)
        {
            if (!context.Operation.UseOracleGlobalSequenceIndexTable)
            {
                PrepareGlobalSequence(context, command);
            }

            var indexTable = new DataTable();
            // The snapshot must be read before the merge changes rows. Without auditing the table
            // stays empty, since only the audit step uses it.
            if (context.Operation.CollectAudit)
            {
                indexTable = QueryIndexSnapshot(context, command);
            }

            ExecuteCommand(command, context.Operation);
            // RunStagingSetup restores the merge text after running, and QueryStagingRows then
            // reads the rows it prepared.
            RunStagingSetup(context, command);
            var stagingTable = QueryStagingRows(context, command);

            if (context.Operation.UseOracleGlobalSequenceIndexTable)
            {
                RunSequenceSetup(context, command);
            }
            else
            {
                RunSequenceTeardown(context, command);
            }

            ApplyMergedResults(context, indexTable, stagingTable);
            return;
        }

        // With output wanted but no schema, the merge runs without reading anything back and
        // without cleanup. Only the last path runs ExecuteCleanup after the merge.
        if (needsOutput)
        {
            ExecuteCommand(command, context.Operation);
            return;
        }

        ExecuteCommand(command, context.Operation);
        ExecuteCleanup(context, command);
    }

    #endregion BulkMerge

    #region Steps

    /// <summary>
    /// These four overrides have empty bodies, so these base-class steps do nothing for this
    /// executor.
    /// </summary>
    public override void CompleteBatch(BulkOperationContext context)
    {
    }

    public override void CompleteChunk(BulkOperationContext context)
    {
    }

    public override void PrepareCommand(BulkOperationContext context)
    {
    }

    public override void ApplyRangeState(BulkOperationContext context)
    {
    }

    /// <summary>
    /// Sets the transaction and timeout, then lets Provider prepare the staging-table SQL, and
    /// returns the same command instance.
    /// </summary>
    public override DbCommand BuildOutputCommand(BulkOperationContext context, DbCommand command)
    {
        command.Transaction = context.Transaction;
        command.CommandTimeout = context.Operation.Config.CommandTimeout;
        Provider.SetOutputSql(context, command);

        return command;
    }

    /// <summary>
    /// Creates the command on the metadata connection and delegates to the overload above.
    /// </summary>
    public override DbCommand BuildOutputCommand(BulkOperationContext context)
    {
        var command = context.Metadata.Connection.CreateCommand();
        command.Transaction = context.Transaction;
        command.CommandTimeout = context.Operation.Config.CommandTimeout;

        return BuildOutputCommand(context, command);
    }

    /// <summary>
    /// Runs the output SQL and then records BaseTableName, so ResetOutputState covers this table
    /// unless ExecuteSynchronizeStep removes it first.
    /// </summary>
    public override void PrepareTempTable(BulkOperationContext context)
    {
        using (var command = BuildOutputCommand(context))
        {
            ExecuteCommand(command, context.Operation);
            context.LazyColumnNames.Value.Add(context.BaseTableName);
        }
    }

    public override DbCommand BuildCustomCommand(BulkOperationContext context, DbCommand command)
    {
        command.Transaction = context.Transaction;
        command.CommandTimeout = context.Operation.Config.CommandTimeout;
        Provider.SetCustomSql(context, command);

        return command;
    }

    /// <summary>
    /// Same pattern as BuildOutputCommand, but with the provider's custom SQL.
    /// </summary>
    public override DbCommand BuildCustomCommand(BulkOperationContext context)
    {
        var command = context.Metadata.Connection.CreateCommand();
        command.Transaction = context.Transaction;
        command.CommandTimeout = context.Operation.Config.CommandTimeout;

        return BuildCustomCommand(context, command);
    }

    /// <summary>
    /// RunStagingCleanup restores the custom SQL after running, so the next line still runs the
    /// custom statement. Afterward BaseTableName is removed from the list that ResetOutputState
    /// walks.
    /// </summary>
    public override void ExecuteSynchronizeStep(BulkOperationContext context)
    {
        using (var command = BuildCustomCommand(context))
        {
            RunStagingCleanup(context, command);
            ExecuteCommand(command, context.Operation);
            context.LazyColumnNames.Value.Remove(context.BaseTableName);
        }
    }

    #endregion Steps

    #region BulkUpdate

    public override void BuildUpdateHeader(BulkOperationContext context, DbCommand command)
    {
        Provider.SetUpdateHeaderSql(context, command);
    }

    public override void BuildUpdateBody(BulkOperationContext context, DbCommand command)
    {
        Provider.SetUpdateBodySql(context, command);
    }

    /// <summary>
    /// Same three uses as ApplyMergedResults, except that output values are skipped for a Delete
    /// action.
    /// </summary>
    public void ApplyIndexedResults(BulkOperationContext context, DataTable indexTable, DataTable outputTable)
    {
        if (context.Operation.Config.CheckConcurrency)
        {
            context.WorkTable = outputTable;
        }

        if (context.Operation.CollectAudit)
        {
            var dataSet = new DataSet();
            dataSet.Tables.Add(indexTable);
            dataSet.Tables.Add(outputTable);
            WriteMergedAuditEntries(context.Operation, dataSet);
        }

        if (context.Operation.Config.OutputColumns.Count > 0 && context.Operation.ActionType != BulkOperationActionType.Delete)
        {
            SetSequenceValues(context, outputTable);
        }
    }

    /// <summary>
    /// Unlike the insert and merge footers, this has no Schema check and no sequence steps. It
    /// reads a pre-update snapshot only when auditing, runs the update, and then reads the rows
    /// after it.
    /// </summary>
    public override void BuildUpdateFooter(BulkOperationContext context, DbCommand command)
    {
        var needsOutput = context.Operation.CollectAudit || context.Operation.Config.OutputColumns.Count > 0;

        if (needsOutput)
        {
            var indexTable = new DataTable();
            if (context.Operation.CollectAudit)
            {
                indexTable = QueryIndexSnapshot(context, command);
            }

            ExecuteCommand(command, context.Operation);
            var outputTable = QueryIndexRows(context, command);

            ApplyIndexedResults(context, indexTable, outputTable);
            return;
        }

        ExecuteCommand(command, context.Operation);
    }

    /// <summary>
    /// Updates the rows of a query through a MERGE ... WHEN MATCHED THEN UPDATE SET built from the
    /// configured update values. Each value becomes either SQL text extracted from a translated
    /// expression or a numbered parameter. The command runs once.
    /// </summary>
    public override void ExecuteUpdateFromQuery(BulkOperationContext context)
    {
        var operation = context.Operation;
        var template = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition)THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\n;";

        DbCommand command;

        if (context.Operation.IsNewEntry)
        {
            var connection = context.Metadata.Connection;
            var transaction = context.Operation.Transaction;

            if (connection.GetType().FullName.StartsWith("HibernatingRhinos.Profiler.Appender", StringComparison.InvariantCulture) && ConnectionInspector.GetProfilerInnerConnection(connection) is SqlConnection)
            {
                connection = ConnectionInspector.GetProfilerInnerConnection(connection);
                if (transaction != null)
                {
                    transaction = TransactionUnwrapper.UnwrapProfiler(transaction);
                    context.Transaction = transaction;
                }
            }

            command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandTimeout = context.Operation.Config.CommandTimeout;

            if (!(command is SqlCommand))
            {
                throw new Exception("Only work for SQL Server, please contact us for support more provider");
            }

            foreach (var queryParameter in GetBulkQueryParameters(context.Operation))
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = queryParameter.Item1;
                parameter.DbType = DbTypeMapper.ConvertToDbType(queryParameter.Item2);
                parameter.Value = queryParameter.Item3;
                command.Parameters.Add(parameter);
            }

            var query = (IQueryable)context.Operation.TransformedData;
            // The keys are source member names and the values are either an Expression or a
            // constant.
            var updateValues = GetUpdateColumns(operation);
            var stagingColumns = operation.Config.StagingColumns;

            // This command only creates the parameter objects and is never run. The parameters
            // themselves end up on the MERGE command.
            var parameterCommand = connection.CreateCommand();
            parameterCommand.Transaction = transaction;
            parameterCommand.CommandTimeout = context.Operation.Config.CommandTimeout;

            // A Dictionary, so two update values that map to the same column make Add throw.
            var assignments = new Dictionary<string, object>();
            var parameters = new List<DbParameter>();
            var parameterIndex = 0;

            foreach (var updateValue in updateValues)
            {
                // Columns are matched by comparing Source.ToString() with the update key. An
                // unknown key throws before any SQL is run.
                var column = stagingColumns.Find(x => x.Source.ToString() == updateValue.Key);

                if (column == null)
                {
                    throw new Exception("The destination column could not be found:" + updateValue.Key);
                }

                if (updateValue.Value is Expression)
                {
                    var expression = (Expression)updateValue.Value;
                    ParameterExpression entityParameter = null;

                    // Finds the lambda parameter whose type is the element type. If several are
                    // visited, the last one wins.
                    ExpressionHelper.Visit<ParameterExpression>(expression, x =>
                    {
                        if (x.Type == operation.ElementType)
                        {
                            entityParameter = x;
                        }

                        return x;
                    });

                    var typeArguments = new Type[] { operation.ElementType, expression.Type };
                    var selector = Expression.Lambda(expression, entityParameter);

                    // Wraps the expression as Queryable.Select over CurrentItem, then compiles and
                    // invokes it, and the resulting query's ToString gives the SELECT SQL that
                    // holds the translated value.
                    var selectSql = ((IQueryable)Expression.Lambda(Expression.Call(typeof(Queryable), "Select", typeArguments, Expression.Constant(operation.CurrentItem), selector)).Compile().DynamicInvoke()).ToString();

                    // Skips the first six characters, the length of SELECT, and keeps the text up
                    // to "AS [value]" followed by a newline and FROM if present, or else up to
                    // FROM. For example, "SELECT [Extent1].[Price] * 2 AS [C1] FROM ..." keeps
                    // "[Extent1].[Price] * 2 AS [C1]".
                    var valueSql = selectSql.IndexOf("AS [value]" + Environment.NewLine + "FROM", StringComparison.InvariantCultureIgnoreCase) != -1
                        ? selectSql.Substring(6, selectSql.IndexOf("AS [value]" + Environment.NewLine + "FROM", StringComparison.InvariantCultureIgnoreCase) - 6)
                        : selectSql.Substring(6, selectSql.IndexOf("FROM", StringComparison.InvariantCultureIgnoreCase) - 6);

                    // Continuing that example, the alias is dropped and the table alias renamed,
                    // which leaves "DestinationTable.[Price] * 2" so that it refers to the MERGE
                    // target.
                    valueSql = valueSql.Replace("AS [C1]", "");
                    valueSql = valueSql.Replace("[Extent1]", "DestinationTable");

                    assignments.Add(column.ColumnName, valueSql);
                }
                else
                {
                    // Constants get parameters named in order, such as @zzzupdate_1 and
                    // @zzzupdate_2, and a null value is sent as DBNull.
                    parameterIndex++;
                    var parameter = parameterCommand.CreateParameter();
                    parameter.ParameterName = "@zzzupdate_" + parameterIndex;
                    parameter.Value = updateValue.Value ?? DBNull.Value;
                    parameters.Add(parameter);

                    assignments.Add(column.ColumnName, parameter.ParameterName);
                }
            }

            // For example, this gives "Price = DestinationTable.[Price] * 2, Name = @zzzupdate_1".
            var setClause = string.Join(", ", assignments.Select(x => string.Format("{0} = {1}", x.Key, x.Value)));

            var keyNames = new List<string>();
            // As in ExecuteDeleteFromQuery, a one-row run supplies the join columns, and a C1
            // column is dropped.
            var sampleQuery = DynamicQueryable.Take(query, 1);
            command.CommandText = sampleQuery.ToString();
            var sampleTable = FillDataTable(command, context.Operation);

            if (sampleTable.Columns.Contains("C1"))
            {
                sampleTable.Columns.Remove("C1");
            }

            foreach (DataColumn dataColumn in sampleTable.Columns)
            {
                keyNames.Add(dataColumn.ColumnName);
            }

            var keyJoin = string.Join(" AND ", keyNames.Select(x => "StagingTable." + x + " = " + "DestinationTable." + x));

            // The full query, with no Take, becomes the USING source, so this update runs as a
            // single statement.
            command.CommandText = template.Replace("@(Model.DestinationTableName)", operation.Config.DestinationTableName)
                .Replace("@(Model.StagingTable)", query.ToString())
                .Replace("@(Model.PrimaryKeyStagingJoin)", keyJoin)
                .Replace("@(Model.RowNumberCondition)", "")
                .Replace("@(Model.UpdateSetStagingNames)", setClause);
            // The update parameters go after the query parameters already on the command, and
            // their @zzzupdate_ names stay apart from those.
            command.Parameters.AddRange(parameters.ToArray());
        }
        else
        {
            // LINQ to SQL path: the source query is reduced to its primary keys, and each
            // expression value is translated through CreateQueryCommand instead of through
            // ToString.
            var dataContext = Provider.GetDataContext(context);
            var sourceQuery = operation.BuildSourceQuery(dataContext);

            // As in the other branch, this command only creates parameters. It takes
            // operation.Transaction instead of context.Transaction, but it never runs.
            var parameterCommand = context.Metadata.Connection.CreateCommand();
            parameterCommand.CommandTimeout = context.Operation.Config.CommandTimeout;
            parameterCommand.Transaction = context.Operation.Transaction;

            var updateValues = GetUpdateColumns(operation);
            var stagingColumns = operation.Config.StagingColumns;

            var keyNames = operation.Config.PrimaryKeys.Select(x => x.Source.ToString()).ToList();
            var keySelector = string.Join(",", keyNames);
            sourceQuery = DynamicQueryable.Select(sourceQuery, "new (" + keySelector + ")", new object[0]);

            var keyJoin = string.Join(" AND ", keyNames.Select(x => "StagingTable." + x + " = " + "DestinationTable." + x));

            var assignments = new Dictionary<string, object>();
            var parameters = new List<DbParameter>();
            var parameterIndex = 0;

            foreach (var updateValue in updateValues)
            {
                var column = stagingColumns.Find(x => x.Source.ToString() == updateValue.Key);

                if (column == null)
                {
                    throw new Exception("The destination column could not be found:" + updateValue.Key);
                }

                if (updateValue.Value is Expression)
                {
                    var expression = (Expression)updateValue.Value;
                    ParameterExpression entityParameter = null;

                    ExpressionHelper.Visit<ParameterExpression>(expression, x =>
                    {
                        if (x.Type == operation.ElementType)
                        {
                            entityParameter = x;
                        }

                        return x;
                    });

                    var typeArguments = new Type[] { operation.ElementType, expression.Type };
                    var selector = Expression.Lambda(expression, entityParameter);

                    // The translated SELECT arrives with its own parameters, which the renaming
                    // loop below moves into the shared list.
                    var queryCommand = operation.CreateQueryCommand(dataContext, typeArguments, selector);
                    var selectSql = queryCommand.CommandText;

                    var valueSql = selectSql.IndexOf("AS [value]" + Environment.NewLine + "FROM", StringComparison.InvariantCultureIgnoreCase) != -1
                        ? selectSql.Substring(6, selectSql.IndexOf("AS [value]" + Environment.NewLine + "FROM", StringComparison.InvariantCultureIgnoreCase) - 6)
                        : selectSql.Substring(6, selectSql.IndexOf("FROM", StringComparison.InvariantCultureIgnoreCase) - 6);

                    // Each query parameter that the value text uses is renamed to the shared
                    // @zzzupdate_N sequence. This keeps names unique across all SET expressions
                    // and constant values that end up in one command. The match requires a
                    // trailing space, so a name that is only a prefix of another name is not
                    // replaced, and the space is kept in the text by the replace.
                    foreach (DbParameter queryParameter in queryCommand.Parameters)
                    {
                        if (valueSql.Contains(queryParameter.ParameterName + " "))
                        {
                            parameterIndex++;
                            var parameterName = "@zzzupdate_" + parameterIndex;
                            valueSql = valueSql.Replace(queryParameter.ParameterName + " ", parameterName + " ");
                            queryParameter.ParameterName = parameterName;
                            parameters.Add(queryParameter);
                        }
                    }

                    // The moved parameters are cleared from the query command before they are
                    // added to the final command, since a parameter can belong to only one
                    // command's collection.
                    queryCommand.Parameters.Clear();
                    // The LINQ to SQL alias [t0] is renamed so that the value refers to the MERGE
                    // target, as [Extent1] is in the other branch.
                    valueSql = valueSql.Replace("[t0]", "DestinationTable");

                    assignments.Add(column.ColumnName, valueSql);
                }
                else
                {
                    parameterIndex++;
                    var parameter = parameterCommand.CreateParameter();
                    parameter.ParameterName = "@zzzupdate_" + parameterIndex;
                    parameter.Value = updateValue.Value ?? DBNull.Value;
                    parameters.Add(parameter);

                    assignments.Add(column.ColumnName, parameter.ParameterName);
                }
            }

            var setClause = string.Join(", ", assignments.Select(x => string.Format("{0} = {1}", x.Key, x.Value)));

            // GetCommand brings the key query's own parameters. The update parameters are appended
            // to them before the text is replaced.
            command = dataContext.GetCommand(sourceQuery);
            command.Parameters.AddRange(parameters.ToArray());

            command.CommandText = template.Replace("@(Model.DestinationTableName)", operation.Config.DestinationTableName)
                .Replace("@(Model.StagingTable)", command.CommandText)
                .Replace("@(Model.PrimaryKeyStagingJoin)", keyJoin)
                .Replace("@(Model.RowNumberCondition)", "")
                .Replace("@(Model.UpdateSetStagingNames)", setClause);
        }

        // Runs once with the context transaction and timeout. There is no batch loop as in
        // ExecuteDeleteFromQuery.
        using (command)
        {
            command.Transaction = context.Transaction;
            command.CommandTimeout = context.Operation.Config.CommandTimeout;
            ExecuteCommand(command, context.Operation);
        }
    }

    #endregion BulkUpdate

    /// <summary>
    /// Pairs a first-table row with its matching second-table row in WriteMergedAuditEntries.
    /// Second stays null until a match is found, and an unmatched second-table row fills both
    /// fields.
    /// </summary>
    public class RowPair<TFirst, TSecond>
    {
        public TFirst First;
        public TSecond Second;

        public RowPair()
        {
        }

        public RowPair(TFirst first)
        {
            First = first;
        }

        public RowPair(TFirst first, TSecond second)
        {
            First = first;
            Second = second;
        }
    }
}
