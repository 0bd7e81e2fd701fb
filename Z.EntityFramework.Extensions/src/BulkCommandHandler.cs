/*
 * Runs the SQL commands of bulk insert, update, merge, delete and synchronize operations, and
 * turns their output parameters and result sets back into entity values and audit entries. The SQL
 * for headers and bodies comes from the SqlHelper field. Each footer method then runs the finished
 * command. When CollectAudit is set, it first swaps in an audit select to capture "before" rows.
 * Afterwards it copies "@out_" parameter values into the entities and the audit bag.
 * PrepareSynchronize and SynchronizeAfter pass two tables between them through the context's
 * LockHandle and Command slots. Merge result tables are mapped back to entity ordinals through
 * DRALAVEL_Index and the "_zzzinserted"/"_zzzdeleted" column suffixes.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Linq;
using DynamicQueryable = System.Linq.Dynamic.Core.DynamicQueryableExtensions;
using System.Data;
using System.Data.Common;
using Z.BulkOperations;

/// <summary>
/// The footer overrides are where commands actually run; header and body overrides only build SQL.
/// </summary>
internal class BulkCommandHandler : BulkOperationExecutor
{
    /// <summary>
    /// Shared by every Build*Header/Body override and by the audit selects, which rewrite the same
    /// command object.
    /// </summary>
    private SqlHelper helper = new SqlHelper();

    public void AddInsertAudit(BulkOperation bulkOperation, DbCommand command)
    {
        if (bulkOperation.ActionType == BulkOperationActionType.Insert)
        {
            AuditEntry auditEntry = new AuditEntry();
            auditEntry.Values = new List<AuditEntryItem>();

            // The column list comes from Config.DeletedColumns, and each of those columns needs a
            // parameter of that name on the command.
            foreach (ColumnMapping2 column in bulkOperation.Config.DeletedColumns)
            {
                string paramName = "@out_" + column.DestinationName;
                object paramValue = command.Parameters[paramName].Value;
                auditEntry.Values.Add(new AuditEntryItem() { ColumnName = column.ColumnName, NewValue = paramValue });
            }

            bulkOperation.AuditBag.Add(auditEntry);
        }
    }

    /// <summary>
    /// Pairs each column's new value from its output parameter with its old value from the
    /// before-select row. For Update with an empty before-result, nothing matched and no entry is
    /// added. For any other action type the entry is still added, with null old values.
    /// </summary>
    public void AddUpdateAudit(BulkOperation bulkOperation, DbCommand command, DataTable returnBeforeSource)
    {
        // Only the first before-row is read; any further rows are ignored.
        DataRow oldRow = returnBeforeSource.Rows.Count > 0 ? returnBeforeSource.Rows[0] : null;

        if (bulkOperation.ActionType == BulkOperationActionType.Update && oldRow == null)
        {
            return;
        }

        AuditEntry auditEntry = new AuditEntry();
        auditEntry.Values = new List<AuditEntryItem>();

        foreach (ColumnMapping2 column in bulkOperation.Config.DeletedColumns)
        {
            string paramName = "@out_" + column.DestinationName;
            object newValue = command.Parameters[paramName].Value;
            object oldValue = null;

            if (oldRow != null)
            {
                oldValue = oldRow[column.ColumnName];
            }

            auditEntry.Values.Add(new AuditEntryItem() { ColumnName = column.ColumnName, NewValue = newValue, OldValue = oldValue });
        }

        bulkOperation.AuditBag.Add(auditEntry);
    }

    /// <summary>
    /// Records old values only, taken from the first before-row; an empty before-result adds no
    /// entry.
    /// </summary>
    public void AddDeleteAudit(BulkOperation bulkOperation, DataTable returnBeforeSource)
    {
        DataRow oldRow = returnBeforeSource.Rows.Count > 0 ? returnBeforeSource.Rows[0] : null;

        if (oldRow == null)
        {
            return;
        }

        AuditEntry auditEntry = new AuditEntry();
        auditEntry.Values = new List<AuditEntryItem>();

        foreach (ColumnMapping2 column in bulkOperation.Config.DeletedColumns)
        {
            object oldValue = oldRow[column.ColumnName];
            auditEntry.Values.Add(new AuditEntryItem() { ColumnName = column.ColumnName, OldValue = oldValue });
        }

        bulkOperation.AuditBag.Add(auditEntry);
    }

    /// <summary>
    /// Builds audit entries from a merge result set. Table 0 holds source rows with a "$action"
    /// column, and an optional table 1 holds target rows; the two are linked by DRALAVEL_Index.
    /// Each entry is stamped with local DateTime.Now.
    /// </summary>
    public void CollectAuditEntries(BulkOperation bulkOperation, DataSet dataSet)
    {
        DataTable sourceTable = dataSet.Tables[0];
        DataTable targetTable = dataSet.Tables.Count > 1 ? dataSet.Tables[1] : null;

        List<RowPair<DataRow, DataRow>> pairs = new List<RowPair<DataRow, DataRow>>();
        Dictionary<int, List<RowPair<DataRow, DataRow>>> pairsByIndex = new Dictionary<int, List<RowPair<DataRow, DataRow>>>();

        // Source rows are grouped by DRALAVEL_Index, so several rows with the same index share one
        // target row.
        foreach (DataRow row in sourceTable.Rows)
        {
            // Convert.ToInt32 cannot convert DBNull, so every source row needs a DRALAVEL_Index
            // value.
            int index = Convert.ToInt32(row["DRALAVEL_Index"]);

            // pairs keeps source order for the output loop, while pairsByIndex only serves the
            // target lookup. For example, source indexes 5, 5, 7 give three pairs, two of them in
            // the list for 5.
            if (pairsByIndex.ContainsKey(index))
            {
                List<RowPair<DataRow, DataRow>> list = pairsByIndex[index];
                RowPair<DataRow, DataRow> pair = new RowPair<DataRow, DataRow>(row);
                pairs.Add(pair);
                list.Add(pair);
            }
            else
            {
                RowPair<DataRow, DataRow> pair = new RowPair<DataRow, DataRow>(row);
                pairs.Add(pair);
                pairsByIndex.Add(index, new List<RowPair<DataRow, DataRow>>() { pair });
            }
        }

        if (targetTable != null)
        {
            // Target rows whose DRALAVEL_Index matches no source row are ignored.
            foreach (DataRow row in targetTable.Rows)
            {
                int index = Convert.ToInt32(row["DRALAVEL_Index"]);

                if (pairsByIndex.ContainsKey(index))
                {
                    foreach (RowPair<DataRow, DataRow> pair in pairsByIndex[index])
                    {
                        // If several target rows share an index, each later one overwrites the
                        // earlier, so the last match wins.
                        pair.Target = row;
                    }
                }
            }
        }

        // For a "$action" other than INSERT, UPDATE or DELETE, auditEntry stays null and that null
        // is what gets added.
        foreach (RowPair<DataRow, DataRow> pair in pairs)
        {
            DataRow source = pair.Source;
            DataRow target = pair.Target;
            AuditEntry auditEntry = null;

            if (source["$action"].ToString() == "INSERT")
            {
                auditEntry = new AuditEntry() { TableName = bulkOperation.Config.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Insert, Values = new List<AuditEntryItem>() };

                foreach (ColumnMapping2 column in bulkOperation.Config.DeletedColumns)
                {
                    // Insert values come from the source row's own "_zzzinserted" columns, so no
                    // target row is needed.
                    object value = source[column.ColumnName + "_zzzinserted"];
                    auditEntry.Values.Add(new AuditEntryItem() { ColumnName = column.ColumnName, NewValue = value });
                }
            }
            else if (source["$action"].ToString() == "UPDATE")
            {
                auditEntry = new AuditEntry() { TableName = bulkOperation.Config.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Update, Values = new List<AuditEntryItem>() };

                // Old values come from the source row's "_zzzdeleted" columns and new values from
                // the target's "_zzzinserted" columns, over all mappings. An UPDATE row therefore
                // needs a target row with the same DRALAVEL_Index.
                foreach (ColumnMapping2 column in bulkOperation.Config.AllMappings)
                {
                    object oldValue = source[column.ColumnName + "_zzzdeleted"];
                    object value = target[column.ColumnName + "_zzzinserted"];
                    auditEntry.Values.Add(new AuditEntryItem() { ColumnName = column.ColumnName, OldValue = oldValue, NewValue = value });
                }
            }
            else if (source["$action"].ToString() == "DELETE")
            {
                auditEntry = new AuditEntry() { TableName = bulkOperation.Config.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Delete, Values = new List<AuditEntryItem>() };

                // Delete needs only the source row's "_zzzdeleted" values.
                foreach (ColumnMapping2 column in bulkOperation.Config.AllMappings)
                {
                    object oldValue = source[column.ColumnName + "_zzzdeleted"];
                    auditEntry.Values.Add(new AuditEntryItem() { ColumnName = column.ColumnName, OldValue = oldValue });
                }
            }

            bulkOperation.AuditBag.Add(auditEntry);
        }
    }

    public override ConnectionHolder CreateExecutionScope(BulkOperationContext context)
    {
        return new SecondaryConnectionOpener(context.Operation);
    }

    /// <summary>
    /// Fills the set from the command, then appends one extra row to the first table. That row
    /// holds the values of output parameters whose names start with "out_". The column name is the
    /// parameter name with the prefix and any double quotes removed, so out_"Id" fills column Id.
    /// The first table must exist and contain each such column.
    /// </summary>
    public DataSet ExecuteToDataSet(DbCommand command, BulkOperation bulkOperation)
    {
        DataSet dataSet = new DataSet();

        if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
        {
            bulkOperation.LogCommandStart(command);
        }

        using (DbDataAdapter adapter = DataAdapterFactory.Create())
        {
            adapter.SelectCommand = command;
            adapter.Fill(dataSet);
        }

        DataRow row = dataSet.Tables[0].NewRow();
        dataSet.Tables[0].Rows.Add(row);

        foreach (DbParameter parameter in command.Parameters)
        {
            // Names are matched without the leading "@" that ApplyOutputValues and the audit
            // methods use in their lookups.
            if (parameter.ParameterName.StartsWith("out_"))
            {
                string columnName = parameter.ParameterName.Substring(4).Replace("\"", "");
                row[columnName] = parameter.Value;
            }
        }

        if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
        {
            bulkOperation.LogCommandCompleted(command, dataSet.Tables.Count + " tables");
        }

        return dataSet;
    }

    /// <summary>
    /// Fills a single table through a data adapter. It is used for the audit before-selects and for
    /// the synchronize snapshot.
    /// </summary>
    public DataTable ExecuteToDataTable(DbCommand command, BulkOperation bulkOperation)
    {
        DataTable dataTable = new DataTable();

        if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
        {
            bulkOperation.LogCommandStart(command);
        }

        using (DbDataAdapter adapter = DataAdapterFactory.Create())
        {
            adapter.SelectCommand = command;
            adapter.Fill(dataTable);
        }

        if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
        {
            bulkOperation.LogCommandCompleted(command, dataTable.Rows.Count + " rows");
        }

        return dataTable;
    }

    /// <summary>
    /// Returns the affected-row count reported by the provider; the loop in ExecuteDeleteFromQuery
    /// stops when this count is zero.
    /// </summary>
    public int ExecuteNonQueryCount(DbCommand command, BulkOperation bulkOperation)
    {
        if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
        {
            bulkOperation.LogCommandStart(command);
        }

        int result = command.ExecuteNonQuery();

        if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
        {
            bulkOperation.LogCommandCompleted(command, result.ToString());
        }

        return result;
    }

    /// <summary>
    /// Writes every output column's parameter value into the one entity at context.EndOrdinal, so
    /// each call fills exactly one entity.
    /// </summary>
    internal void ApplyOutputValues(BulkOperationContext context, DbCommand command)
    {
        List<ColumnMapping2> mapping = context.Operation.Config.OutputColumns;

        for (int i = 0; i < mapping.Count; i++)
        {
            ColumnMapping2 item = mapping[i];

            string paramName = "@out_" + item.DestinationName;
            object paramValue = command.Parameters[paramName].Value;

            context.ColumnIndex.SetValue(context.EndOrdinal, item.Source, paramValue);
        }
    }

    /// <summary>
    /// With exactly two tables the second is used, otherwise the first. A table named "Merge"
    /// chooses the free-ordinal strategy; any other name uses row positions.
    /// </summary>
    internal void ApplyMergeResults(BulkOperationContext context, DataSet dataSet)
    {
        int tableCount = dataSet.Tables.Count;
        DataTable generateValueInsertedTable;
        switch (tableCount)
        {
            case 2:
                generateValueInsertedTable = dataSet.Tables[1];
                break;
            default:
                generateValueInsertedTable = dataSet.Tables[0];

                break;
        }

        switch (generateValueInsertedTable.TableName)
        {
            case "Merge":
                HashSet<int> insertOrdinals = new HashSet<int>();

                // Collects the candidate ordinals EndOrdinal through StartOrdinal inclusive;
                // EndOrdinal 10 and StartOrdinal 14 give 10 to 14. If StartOrdinal is below
                // EndOrdinal, the set is empty.
                for (int i = context.EndOrdinal; i <= context.StartOrdinal; i++)
                {
                    insertOrdinals.Add(i);
                }

                List<DataRow> inserted = new List<DataRow>();
                foreach (DataRow row in generateValueInsertedTable.Rows)
                {
                    if (row["$action"].ToString() == "INSERT")
                    {
                        inserted.Add(row);
                    }
                    else if (row["$action"].ToString() == "UPDATE")
                    {
                        BulkOperation operation = context.Operation;

                        int ordinal = Convert.ToInt32(row["DRALAVEL_Index"]);

                        // An updated row names its own ordinal through DRALAVEL_Index, so that ordinal
                        // is no longer free for an inserted row.
                        insertOrdinals.Remove(ordinal);

                        foreach (ColumnMapping2 columnMap in operation.Config.OutputColumns)
                        {
                            object insertedValue = row[columnMap.ColumnName + "_zzzinserted"];
                            context.ColumnIndex.SetValue(ordinal, columnMap.Source, insertedValue);
                        }
                    }
                }

                // Free ordinals are sorted ascending, and the i-th INSERT row in result order
                // takes the i-th one. For example, range 10 to 14 with updates at 11 and 13 leaves
                // 10, 12, 14, so the first inserted row goes to 10. More inserted rows than free
                // ordinals makes entryIDs[i] throw.
                IList<int> entryIDsCopy = insertOrdinals.ToList();

                List<int> entryIDs = entryIDsCopy.OrderBy(p => p).ToList();

                for (int i = 0; i < inserted.Count; i++)
                {
                    DataRow row = inserted[i];

                    int entryID = entryIDs[i];

                    foreach (ColumnMapping2 columnMap in context.Operation.Config.OutputColumns)
                    {
                        object insertedValue = row[columnMap.ColumnName + "_zzzinserted"];
                        context.ColumnIndex.SetValue(entryID, columnMap.Source, insertedValue);
                    }
                }

                break;
            default:

                int rowIndex;
                for (rowIndex = 0; rowIndex < generateValueInsertedTable.Rows.Count; rowIndex++)
                {
                    DataRow row = generateValueInsertedTable.Rows[rowIndex];
                    if (row["$action"].ToString() == "INSERT")
                    {
                        BulkOperation operation = context.Operation;
                        // Without a DRALAVEL_Index, an inserted row's ordinal is taken from its
                        // position in the whole result table, update rows included. For example,
                        // EndOrdinal 20 and row 3 give ordinal 23.
                        int ordinal = context.EndOrdinal + rowIndex;

                        foreach (ColumnMapping2 columnMap in operation.Config.OutputColumns)
                        {
                            object insertedValue = row[columnMap.ColumnName + "_zzzinserted"];
                            context.ColumnIndex.SetValue(ordinal, columnMap.Source, insertedValue);
                        }
                    }
                    else if (row["$action"].ToString() == "UPDATE")
                    {
                        BulkOperation operation = context.Operation;

                        // Update rows use DRALAVEL_Index directly as the entity ordinal.
                        int indexFromRow = Convert.ToInt32(row["DRALAVEL_Index"]);

                        foreach (ColumnMapping2 columnMap in operation.Config.OutputColumns)
                        {
                            object insertedValue = row[columnMap.ColumnName + "_zzzinserted"];
                            context.ColumnIndex.SetValue(indexFromRow, columnMap.Source, insertedValue);
                        }
                    }
                }
                break;
        }
    }

    public override void BuildDeleteHeader(BulkOperationContext context, DbCommand command)
    {
        helper.BuildDeleteHeader(context, command);
    }

    public override void BuildDeleteBody(BulkOperationContext context, DbCommand command)
    {
        helper.BuildDeleteBody(context, command);
    }

    /// <summary>
    /// The branch is also taken when there are output columns and the action is not Delete. In that
    /// case the delete runs without an audit select.
    /// </summary>
    public override void BuildDeleteFooter(BulkOperationContext context, DbCommand command)
    {
        var operation = context.Operation;

        if (operation.CollectAudit || (operation.Config.OutputColumns.Count > 0 && operation.ActionType != BulkOperationActionType.Delete))
        {
            DataTable returnBeforeSource = null;

            if (operation.CollectAudit)
            {
                // BuildAuditSelect rewrites this same command, so the original text is saved and
                // put back; otherwise the delete would never run.
                string lastCommandText = command.CommandText;
                helper.BuildAuditSelect(context, command);
                returnBeforeSource = ExecuteToDataTable(command, operation);
                command.CommandText = lastCommandText;
            }

            ExecuteNonQueryCount(command, operation);

            if (operation.CollectAudit)
            {
                AddDeleteAudit(operation, returnBeforeSource);
            }
        }
        else
        {
            ExecuteNonQueryCount(command, operation);
        }
    }

    /// <summary>
    /// Builds the source query, projects it to the primary-key columns with Dynamic LINQ, and
    /// embeds its generated SQL as a subquery joined to the destination on all keys. It then
    /// repeats the DELETE until a run affects zero rows, summing the counts into RowsAffected.
    /// </summary>
    public override void ExecuteDeleteFromQuery(BulkOperationContext context)
    {
        BulkOperation bulkOperation = context.Operation;

        string query = @"DELETE  DestinationTable
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
;";

        // IsNewEntry operations throw before any SQL is built.
        if (bulkOperation.IsNewEntry)
        {
            throw new Exception("Currently not supported for MySQL. Use http://bulk-library.example/ instead.");
        }

        // Init Model
        DataContext dataContext = helper.GetDataContext(context);
        IQueryable sourceQuery = bulkOperation.BuildSourceQuery(dataContext);
        List<string> keyNames = bulkOperation.Config.PrimaryKeys.Select(x => x.Source.ToString()).ToList();
        string selectKeys = string.Join(",", keyNames);
        sourceQuery = DynamicQueryable.Select(sourceQuery, "new (" + selectKeys + ")", new object[0]);
        // For keys Id and Code this gives "StagingTable.Id = DestinationTable.Id AND
        // StagingTable.Code = DestinationTable.Code".
        string joinColumnModel = string.Join(" AND ", keyNames.Select(x => "StagingTable." + x + " = " + "DestinationTable." + x));

        DbCommand command = dataContext.GetCommand(sourceQuery);

        command.CommandText = query
            .Replace("@(Model.DestinationTableName)", bulkOperation.Config.DestinationTableName)
            .Replace("@(Model.StagingTable)", command.CommandText)
            .Replace("@(Model.PrimaryKeyStagingJoin)", joinColumnModel)
            ;

        // Turns square-bracket quoting into backticks. The "[`" and "`]" replacements run first so
        // that names already in backticks do not get doubled quotes. Brackets anywhere in the text
        // are replaced, string literals included.
        command.CommandText = command.CommandText.Replace("[`", "`").Replace("[", "`").Replace("`]", "`").Replace("]", "`");

        var finalCommand = command;

        try
        {
            command.Transaction = context.Transaction;
            command.CommandTimeout = context.Operation.Config.CommandTimeout;

            bool rowAffected = true;
            int rowAffectedValue = 0;
            // Each pass, including the final zero-row one, checks for cancellation and raises
            // DeleteFromQueryExecuted. For example, runs deleting 1000, 1000, 300 and 0 rows give
            // RowsAffected 2300 and four events.
            while (rowAffected)
            {
                context.Operation.CancellationToken.ThrowIfCancellationRequested();
                int result = ExecuteNonQueryCount(command, bulkOperation);
                rowAffectedValue += result;
                rowAffected = result > 0;

                // Event
                if (context.Operation.DeleteFromQueryExecuted != null)
                {
                    context.Operation.DeleteFromQueryExecuted(context.Operation);
                }
            }
            context.Operation.RowsAffected = rowAffectedValue;
        }
        finally
        {
            // The command is disposed even when execution throws or is cancelled.
            if (finalCommand != null)
            {
                finalCommand.Dispose();
            }
        }
    }

    public override void BuildInsertHeader(BulkOperationContext context, DbCommand command)
    {
        helper.BuildInsertHeader(context, command);
    }

    public override void BuildInsertBody(BulkOperationContext context, DbCommand command)
    {
        helper.BuildInsertBody(context, command);
    }

    /// <summary>
    /// Runs the insert first, because both the audit entry and the output copy read parameter
    /// values the command has just filled.
    /// </summary>
    public override void BuildInsertFooter(BulkOperationContext context, DbCommand command)
    {
        var operation = context.Operation;

        if (operation.CollectAudit || (operation.Config.OutputColumns.Count > 0 && operation.ActionType != BulkOperationActionType.Delete))
        {
            ExecuteNonQueryCount(command, operation);

            if (operation.CollectAudit)
            {
                AddInsertAudit(operation, command);
            }

            if (operation.Config.OutputColumns.Count > 0 && operation.ActionType != BulkOperationActionType.Delete)
            {
                ApplyOutputValues(context, command);
            }
        }
        else
        {
            ExecuteNonQueryCount(command, operation);
        }
    }

    public override void BuildMergeHeader(BulkOperationContext context, DbCommand command)
    {
        helper.BuildMergeHeader(context, command);
    }

    public override void BuildMergeBody(BulkOperationContext context, DbCommand command)
    {
        helper.BuildMergeBody(context, command);
    }

    /// <summary>
    /// A Synchronize context with StartOrdinal -1 or lower runs nothing; every other case goes
    /// through the shared update/merge path.
    /// </summary>
    public override void BuildMergeFooter(BulkOperationContext context, DbCommand command)
    {
        var operation = context.Operation;

        if (operation.ActionType == BulkOperationActionType.Synchronize && context.StartOrdinal <= -1)
        {
            return;
        }

        ExecuteUpdateOrMerge(context, command);
    }

    /// <summary>
    /// Stores an empty table with one column per primary key in LockHandle. It then reads the
    /// distinct destination keys into a snapshot stored in Command. SynchronizeAfter casts both
    /// slots back, so it must run after this method.
    /// </summary>
    public override void PrepareSynchronize(BulkOperationContext context)
    {
        DataTable reference = new DataTable();
        context.LockHandle = reference;

        foreach (ColumnMapping2 item in context.Operation.Config.PrimaryKeys)
        {
            reference.Columns.Add(item.DestinationName);
        }

        string query = "SELECT DISTINCT @(Model.PrimaryKeys) FROM @(Model.DestinationTable)";
        string selectPrimaryKeys = string.Join(", ", context.Operation.Config.PrimaryKeys.Select(x => x.DestinationName));
        // Keys Id and Code with table Orders give "SELECT DISTINCT Id, Code FROM Orders"; the
        // names are inserted as they stand.
        query = query.Replace("@(Model.PrimaryKeys)", selectPrimaryKeys).Replace("@(Model.DestinationTable)", context.Operation.Config.DestinationTableName);

        DbCommand command = context.Metadata.Connection.CreateCommand();
        command.CommandTimeout = context.Operation.Config.CommandTimeout;
        command.Transaction = context.Transaction;
        command.CommandText = query;
        DataTable snapshot = ExecuteToDataTable(command, context.Operation);

        context.Command = snapshot;
    }

    /// <summary>
    /// Deletes every snapshot key that is absent from the reference table, through a new
    /// BulkOperation that shares the connection, transaction and batch size.
    /// </summary>
    public override void SynchronizeAfter(BulkOperationContext context)
    {
        DataTable reference = (DataTable)context.LockHandle;
        DataTable snapshot = (DataTable)context.Command;

        Dictionary<string, DataRow> rowsByKey = new Dictionary<string, DataRow>();

        foreach (DataRow row in snapshot.Rows)
        {
            string text = "";
            string key = "";
            foreach (DataColumn item in snapshot.Columns)
            {
                text = row[item] != DBNull.Value ? row[item].ToString() : "";
                key += text + "\u001F";
            }

            if (!string.IsNullOrEmpty(text))
            {
                rowsByKey.Add(key, row);
            }
        }

        foreach (DataRow row in reference.Rows)
        {
            string text = "";
            string key = "";
            foreach (DataColumn item in reference.Columns)
            {
                text = row[item] != DBNull.Value ? row[item].ToString() : "";
                key += text + "\u001F";
            }

            if (!string.IsNullOrEmpty(text))
            {
                // Remove on a key not in the dictionary does nothing, so reference keys missing
                // from the snapshot are ignored.
                rowsByKey.Remove(key);
            }
        }

        BulkOperation deleteOperation = new BulkOperation();

        deleteOperation.DataSource = rowsByKey.Select(p => p.Value).ToList();
        deleteOperation.Connection = context.Metadata.Connection;
        deleteOperation.Transaction = context.Transaction;
        deleteOperation.BatchSize = context.Operation.BatchSize;
        deleteOperation.DestinationTableName = context.Operation.Config.DestinationTableName;

        foreach (DataColumn item in snapshot.Columns)
        {
            deleteOperation.ColumnMappings.Add(item.ColumnName, true);
        }

        // The nested delete runs inside the caller's transaction, configured only by the fields
        // set above.
        deleteOperation.BulkDelete();
    }

    public override void BuildUpdateHeader(BulkOperationContext context, DbCommand command)
    {
        helper.BuildUpdateHeader(context, command);
    }

    public override void BuildUpdateBody(BulkOperationContext context, DbCommand command)
    {
        helper.BuildUpdateBody(context, command);
    }

    public override void BuildUpdateFooter(BulkOperationContext context, DbCommand command)
    {
        ExecuteUpdateOrMerge(context, command);
    }

    /// <summary>
    /// Same pattern as the delete footer: an optional before-select with the command text restored,
    /// then execution, then the update audit and the output-value copy.
    /// </summary>
    private void ExecuteUpdateOrMerge(BulkOperationContext context, DbCommand command)
    {
        var operation = context.Operation;

        if (operation.CollectAudit || (operation.Config.OutputColumns.Count > 0 && operation.ActionType != BulkOperationActionType.Delete))
        {
            DataTable returnBeforeSource = null;

            if (operation.CollectAudit)
            {
                string lastCommandText = command.CommandText;
                helper.BuildAuditSelect(context, command);
                returnBeforeSource = ExecuteToDataTable(command, operation);
                command.CommandText = lastCommandText;
            }

            ExecuteNonQueryCount(command, operation);

            if (operation.CollectAudit)
            {
                AddUpdateAudit(operation, command, returnBeforeSource);
            }

            if (operation.Config.OutputColumns.Count > 0 && operation.ActionType != BulkOperationActionType.Delete)
            {
                ApplyOutputValues(context, command);
            }
        }
        else
        {
            ExecuteNonQueryCount(command, operation);
        }
    }

    /// <summary>
    /// Mutable link between a source row and its matched target; Target keeps its default until
    /// CollectAuditEntries assigns one.
    /// </summary>
    public class RowPair<T0, T1>
    {
        public T0 Source;
        public T1 Target;

        public RowPair()
        {
        }

        public RowPair(T0 source)
        {
            Source = source;
        }

        public RowPair(T0 source, T1 target)
        {
            Source = source;
            Target = target;
        }
    }
}
