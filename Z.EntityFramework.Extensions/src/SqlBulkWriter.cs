/*
 * Applies insert, update, merge and delete to the destination table one row at a time. It works
 * through a table-direct result set instead of SQL statements. The four Build*Footer overrides
 * pass each batch to InsertRows, UpdateRows, MergeRows or DeleteRows. Those methods follow the
 * same pattern: they point the command at the table on first use, open a result set, advance
 * batch.RowIndex once per row, seek by primary-key values where a match is needed, and write
 * through the reader. Audit entries collect in the operation's AuditBag, and output values go back
 * through batch.ColumnIndex. WriteAudit and SetIdentityValues read DataTable rows whose value
 * columns carry "_zzzinserted" or "_zzzdeleted" suffixes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using Z.BulkOperations;

/// <summary>
/// A sqlserver bulk insert strategy.
/// </summary>
internal class SqlBulkWriter : BulkOperationExecutor
{
    /// <summary>
    /// Prepares the bulk operation.
    /// </summary>
    /// <param name="bulkOperation"></param>
    public void Prepare(BulkOperation bulkOperation)

    {
    }

    /// <summary>
    /// Waits for the delay interval of the bulk operation.
    /// </summary>
    /// <param name="batch">The batch.</param>
    /// <param name="bulkOperation">The bulk operation.</param>
    public void Pause(BulkOperationContext batch, BulkOperation bulkOperation)

    {
        Thread.Sleep(bulkOperation.DelayInterval);
    }

    /// <summary>
    /// Writes the audit entries from the output data.
    /// </summary>
    /// <param name="bulkOperation">The bulk operation.</param>
    /// <param name="dataTable">Information about the data.</param>
    public void WriteAudit(BulkOperation bulkOperation, DataTable dataTable)

    {
        // Each data row yields one audit entry. The row's "$action" text is compared exactly with
        // INSERT, UPDATE and DELETE to pick the kind of entry.
        foreach (DataRow row in dataTable.Rows)
        {
            // When "$action" matches none of the three words, auditEntry stays null and that null
            // is still added to AuditBag below.
            AuditEntry auditEntry = null;

            if (row["$action"].ToString() == "INSERT")
            {
                var auditEntryInsert = new AuditEntry();
                auditEntryInsert.TableName = bulkOperation.Config.DestinationTableName;
                auditEntryInsert.Date = DateTime.Now;
                auditEntryInsert.Action = AuditActionType.Insert;
                auditEntryInsert.Values = new List<AuditEntryItem>();
                auditEntry = auditEntryInsert;
                // Insert entries take their columns from InsertedColumns and set only NewValue.
                // Each value is read from the column name plus a suffix, so "Name" is read from
                // "Name_zzzinserted".
                foreach (var propertyMapping in bulkOperation.Config.InsertedColumns)
                {
                    object newValue = row[propertyMapping.ColumnName + "_zzzinserted"];
                    auditEntry.Values.Add(new AuditEntryItem { ColumnName = propertyMapping.ColumnName, NewValue = newValue });
                }
            }
            else if (row["$action"].ToString() == "UPDATE")
            {
                auditEntry = new AuditEntry
                    {
                        TableName = bulkOperation.Config.DestinationTableName,
                        Date = DateTime.Now,
                        Action = AuditActionType.Update,
                        Values = new List<AuditEntryItem>()
                    };
                // Update entries walk DeletedColumns and pair the old value from
                // "<name>_zzzdeleted" with the new value from "<name>_zzzinserted" in the same
                // row.
                foreach (var propertyMapping in bulkOperation.Config.DeletedColumns)
                {
                    object oldValue = row[propertyMapping.ColumnName + "_zzzdeleted"];
                    object newValue = row[propertyMapping.ColumnName + "_zzzinserted"];
                    auditEntry.Values.Add(new AuditEntryItem { ColumnName = propertyMapping.ColumnName, OldValue = oldValue, NewValue = newValue });
                }
            }
            else if (row["$action"].ToString() == "DELETE")
            {
                auditEntry = new AuditEntry
                {
                    TableName = bulkOperation.Config.DestinationTableName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Delete,
                    Values = new List<AuditEntryItem>()
                };
                // Delete entries carry only OldValue, read from the "_zzzdeleted" column.
                foreach (var propertyMapping in bulkOperation.Config.DeletedColumns)
                {
                    object oldValue = row[propertyMapping.ColumnName + "_zzzdeleted"];
                    auditEntry.Values.Add(new AuditEntryItem { ColumnName = propertyMapping.ColumnName, OldValue = oldValue });
                }
            }

            // Entries are added in the order of the data table's rows.
            bulkOperation.AuditBag.Add(auditEntry);
        }
    }

    #region Main Execute

    /// <summary>
    /// Create a connection to execute the command if required
    /// </summary>
    /// <param name="batch">The batch.</param>
    /// <returns>The connection holder.</returns>
    public override ConnectionHolder CreateExecutionScope(BulkOperationContext batch)
    {
        // A new opener is returned for each call, bound to the batch's operation; the caller owns
        // it and disposes it.
        return new ConfiguredConnectionOpener(batch.Operation);
    }

    /// <summary>
    /// Executes the insert records using data reader.
    /// </summary>
    /// <param name="batch">The batch.</param>
    /// <param name="command">The command.</param>
    protected internal void InsertRows(BulkOperationContext batch, DbCommand command)
    {

        // The same command is reused across batches. An empty CommandText marks the first use, and
        // later calls keep the table-direct setup made here.
        bool firstTime = string.IsNullOrEmpty(command.CommandText);

        if (firstTime)
        {
            command.CommandText = batch.Operation.Config.DestinationTableName;
            // With TableDirect, CommandText holds the table name rather than SQL.
            command.CommandType = CommandType.TableDirect;
        }

        BulkOperation bulkOperation = batch.Operation;

        // The result set is opened once per batch and disposed when the batch's rows are done.
        using (var dr = CommandHelper.ExecuteResultSet(command, 1))
        {
            // The loop runs from EndOrdinal up to and including StartOrdinal. For example, 0 and 4
            // give five rows, and an EndOrdinal above StartOrdinal gives none. The variable i only
            // counts iterations.
            for (int i = batch.EndOrdinal; i <= batch.StartOrdinal; i++)
            {
                // RowIndex moves exactly once per iteration, so every GetValue and
                // ColumnIndex.SetValue below refers to the current source row. An extra or missing
                // MoveNext would shift all later rows.
                batch.RowIndex.MoveNext();

                var oqDataRecord = ReaderHelper.CreateRecord(dr);

                foreach (var mapping in bulkOperation.Config.InsertColumns)
                {
                    // The mapped column's Precision is used as the field ordinal in the result
                    // set. GetTableSchema fills Precision from the schema's ColumnOrdinal.
                    var ordinal = mapping.Column.Precision;
                    SqlCeRecordSetter.SetSqlCeRecordValue(oqDataRecord, ordinal, batch.RowIndex.GetValue(mapping.Source));
                }

                // The second argument is 2 exactly when dr is read after the insert for audit or
                // output values, and 1 otherwise.
                if (bulkOperation.UseAudit || bulkOperation.Config.OutputColumns.Count > 0)
                    ReaderHelper.Insert(dr, oqDataRecord, 2);
                else
                    ReaderHelper.Insert(dr, oqDataRecord, 1);

                if (bulkOperation.UseAudit)
                {
                    var auditEntry = new AuditEntry
                        {
                            TableName = bulkOperation.Config.DestinationTableName,
                            Date = DateTime.Now,
                            Action = AuditActionType.Insert,
                            Values = new List<AuditEntryItem>()
                        };

                    bulkOperation.AuditBag.Add(auditEntry);

                    // Audit values are read back from dr after the insert, not taken from the
                    // source row. The list used is DeletedColumns, even though the action is
                    // Insert.
                    foreach (var mapping in bulkOperation.Config.DeletedColumns)
                    {
                        auditEntry.Values.Add(new AuditEntryItem { ColumnName = mapping.ColumnName, NewValue = dr.GetValue(mapping.Column.Precision) });
                    }
                }

                // Output values are stored on the current source row through ColumnIndex.
                if (bulkOperation.Config.OutputColumns.Count > 0)
                {
                    foreach (var mapping in bulkOperation.Config.OutputColumns)
                    {
                        var outputValue = dr.GetValue(mapping.Column.Precision);
                        batch.ColumnIndex.SetValue(mapping.Source, outputValue);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Executes the update records using reader.
    /// </summary>
    /// <param name="batch">The bulk operation.</param>
    /// <param name="command">The command.</param>
    protected internal void UpdateRows(BulkOperationContext batch, DbCommand command)
    {
        bool firstTime = string.IsNullOrEmpty(command.CommandText);

        if (firstTime)
        {
            command.CommandText = batch.Operation.Config.DestinationTableName;
            command.CommandType = CommandType.TableDirect;
            // Naming the unique index lets ReaderHelper.Seek search by key. Like the CommandText,
            // it is set only on first use.
            CommandHelper.SetIndexName(command, batch.Operation.Config.UniqueIndex.Name);
        }
        BulkOperation bulkOperation = batch.Operation;

        // The seek array is reused for every row and is indexed by mapping.IndexOrdinal, so each Index
        // must lie below Mappings.Count.
        var array = new object[bulkOperation.Config.PrimaryKeys.Count];

        using (var dr = CommandHelper.ExecuteResultSet(command, 1))
        {
            for (int i = batch.EndOrdinal; i <= batch.StartOrdinal; i++)
            {
                batch.RowIndex.MoveNext();

                foreach (var mapping in bulkOperation.Config.PrimaryKeys)
                {
                    // Key values go into the array at IndexOrdinal, so their order follows the
                    // index, not the PrimaryKeys list. The array is overwritten for each row.
                    array[mapping.IndexOrdinal] = batch.RowIndex.GetValue(mapping.Source);
                }

                // A source row whose key is not found is skipped, with no update, audit entry or
                // output values.
                if (ReaderHelper.Seek(dr, 1, array))
                {
                    // Read positions the reader on the row found by Seek, so the GetValue and
                    // SetValue calls that follow act on that row.
                    dr.Read();

                    AuditEntry auditEntry = null;

                    // Old values are captured before any SetValue, so they hold what was stored
                    // before this update.
                    if (bulkOperation.UseAudit)
                    {
                        auditEntry = new AuditEntry { TableName = bulkOperation.Config.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Update, Values = new List<AuditEntryItem>() };
                        bulkOperation.AuditBag.Add(auditEntry);
                        foreach (var mapping in bulkOperation.Config.DeletedColumns)
                        {
                            auditEntry.Values.Add(new AuditEntryItem { ColumnName = mapping.ColumnName, OldValue = dr.GetValue(mapping.Column.Precision) });
                        }
                    }

                    foreach (var mapping in bulkOperation.Config.UpdateColumns)
                    {
                        var ordinal = mapping.Column.Precision;

                        // With UpdateIfNotNull, a null or DBNull source value leaves the stored
                        // column untouched. For example, a null Email keeps the existing Email
                        // while other columns are overwritten. Columns without this formula are
                        // always written.
                        if (mapping.Mapping != null && mapping.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
                        {
                            var obj = batch.RowIndex.GetValue(mapping.Source);
                            if (obj != DBNull.Value && obj != (object)null)
                                ReaderHelper.SetValue(dr, ordinal, batch.RowIndex.GetValue(mapping.Source));
                        }
                        else
                        {
                            ReaderHelper.SetValue(dr, ordinal, batch.RowIndex.GetValue(mapping.Source));
                        }
                    }

                    // Update stores the changes before the new values are read back below.
                    ReaderHelper.Update(dr);

                    if (bulkOperation.UseAudit)
                    {
                        // NewValue is matched by position: entries were added in DeletedColumns
                        // order, so Values[j] belongs to DeletedColumns[j].
                        for (int j = 0; j < bulkOperation.Config.DeletedColumns.Count; j++)
                        {
                            var mapping = bulkOperation.Config.DeletedColumns[j];
                            auditEntry.Values[j].NewValue = dr.GetValue(mapping.Column.Precision);
                        }
                    }

                    // Output values are read after Update, so they reflect the row as stored.
                    if (bulkOperation.Config.OutputColumns.Count > 0)
                    {
                        foreach (var mapping in bulkOperation.Config.OutputColumns)
                        {
                            batch.ColumnIndex.SetValue(mapping.Source, dr.GetValue(mapping.Column.Precision));
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Executes the upsert records using reader.
    /// </summary>
    /// <param name="batch">The bulk operation.</param>
    /// <param name="command">The command.</param>
    protected internal void MergeRows(BulkOperationContext batch, DbCommand command)
    {
        bool firstTime = string.IsNullOrEmpty(command.CommandText);

        if (firstTime)
        {
            command.CommandText = batch.Operation.Config.DestinationTableName;
            command.CommandType = CommandType.TableDirect;
            CommandHelper.SetIndexName(command, batch.Operation.Config.UniqueIndex.Name);
        }

        BulkOperation bulkOperation = batch.Operation;

        var array = new object[bulkOperation.Config.PrimaryKeys.Count];

        using (var dr = CommandHelper.ExecuteResultSet(command, 1))
        {
            for (int i = batch.EndOrdinal; i <= batch.StartOrdinal; i++)
            {
                batch.RowIndex.MoveNext();

                foreach (var mapping in bulkOperation.Config.PrimaryKeys)
                {
                    array[mapping.IndexOrdinal] = batch.RowIndex.GetValue(mapping.Source);
                }

                // A found key takes the update branch and a missing key takes the insert branch,
                // so every source row in the range is either updated or inserted.
                if (ReaderHelper.Seek(dr, 1, array))
                {
                    dr.Read();

                    AuditEntry auditEntry = null;

                    if (bulkOperation.UseAudit)
                    {
                        auditEntry = new AuditEntry { TableName = bulkOperation.Config.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Update, Values = new List<AuditEntryItem>() };
                        bulkOperation.AuditBag.Add(auditEntry);
                        foreach (var mapping in bulkOperation.Config.DeletedColumns)
                        {
                            auditEntry.Values.Add(new AuditEntryItem { ColumnName = mapping.ColumnName, OldValue = dr.GetValue(mapping.Column.Precision) });
                        }
                    }

                    // The filter applies only when ActionType is Merge. It drops columns marked
                    // IsIgnoredOnMergeUpdate or whose mapping has IgnoreOnMergeUpdate. The list is
                    // rebuilt for each matched row.
                    foreach (var mapping in bulkOperation.Config.UpdateColumns.Where(x => bulkOperation.ActionType != BulkOperationActionType.Merge || (!x.IsIgnoredOnMergeUpdate && (x.Mapping == null || !x.Mapping.IgnoreOnMergeUpdate))).ToList())
                    {
                        var ordinal = mapping.Column.Precision;

                        ReaderHelper.SetValue(dr, ordinal, batch.RowIndex.GetValue(mapping.Source));
                    }

                    ReaderHelper.Update(dr);

                    if (bulkOperation.UseAudit)
                    {
                        for (int j = 0; j < bulkOperation.Config.DeletedColumns.Count; j++)
                        {
                            var mapping = bulkOperation.Config.DeletedColumns[j];
                            auditEntry.Values[j].NewValue = dr.GetValue(mapping.Column.Precision);
                        }
                    }

                    if (bulkOperation.Config.OutputColumns.Count > 0)
                    {
                        foreach (var mapping in bulkOperation.Config.OutputColumns)
                        {
                            batch.ColumnIndex.SetValue(mapping.Source, dr.GetValue(mapping.Column.Precision));
                        }
                    }
                }
                else
                {
                    // The new record is created from dr's layout and filled only with the insert
                    // columns that pass the merge filter.
                    var oqDataRecord = ReaderHelper.CreateRecord(dr);

                    // This is the insert-side filter: under Merge, columns flagged
                    // IsIgnoredOnMergeInsert or whose mapping has IgnoreOnMergeInsert are left out
                    // of the new record.
                    foreach (var mapping in bulkOperation.Config.InsertColumns.Where(x => bulkOperation.ActionType != BulkOperationActionType.Merge || (!x.IsIgnoredOnMergeInsert && (x.Mapping == null || !x.Mapping.IgnoreOnMergeInsert))).ToList())
                    {
                        var ordinal = mapping.Column.Precision;

                        SqlCeRecordSetter.SetSqlCeRecordValue(oqDataRecord, ordinal, batch.RowIndex.GetValue(mapping.Source));
                    }

                    if (bulkOperation.UseAudit || bulkOperation.Config.OutputColumns.Count > 0)
                        ReaderHelper.Insert(dr, oqDataRecord, 2);
                    else
                        ReaderHelper.Insert(dr, oqDataRecord, 1);

                    if (bulkOperation.UseAudit)
                    {
                        // The audit entry for an inserted row is marked Insert, and its values are
                        // read back from dr after the insert, as in InsertRows.
                        var auditEntry = new AuditEntry { TableName = bulkOperation.Config.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Insert, Values = new List<AuditEntryItem>() };
                        bulkOperation.AuditBag.Add(auditEntry);
                        foreach (var mapping in bulkOperation.Config.DeletedColumns)
                        {
                            auditEntry.Values.Add(new AuditEntryItem { ColumnName = mapping.ColumnName, NewValue = dr.GetValue(mapping.Column.Precision) });
                        }
                    }

                    if (bulkOperation.Config.OutputColumns.Count > 0)
                    {
                        foreach (var mapping in bulkOperation.Config.OutputColumns)
                        {
                            batch.ColumnIndex.SetValue(mapping.Source, dr.GetValue(mapping.Column.Precision));
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Seeks each source row's key on the unique index and deletes the row found; keys that are not
    /// found are skipped.
    /// </summary>
    protected internal void DeleteRows(BulkOperationContext batch, DbCommand command)
    {
        bool firstTime = string.IsNullOrEmpty(command.CommandText);

        if (firstTime)
        {
            command.CommandText = batch.Operation.Config.DestinationTableName;
            command.CommandType = CommandType.TableDirect;
            CommandHelper.SetIndexName(command, batch.Operation.Config.UniqueIndex.Name);
        }

        BulkOperation bulkOperation = batch.Operation;

        var array = new object[bulkOperation.Config.PrimaryKeys.Count];

        using (var dr = CommandHelper.ExecuteResultSet(command, 1))
        {
            for (int i = batch.EndOrdinal; i <= batch.StartOrdinal; i++)
            {
                batch.RowIndex.MoveNext();

                foreach (var mapping in bulkOperation.Config.PrimaryKeys)
                {
                    array[mapping.IndexOrdinal] = batch.RowIndex.GetValue(mapping.Source);
                }

                if (ReaderHelper.Seek(dr, 1, array))
                {
                    dr.Read();

                    // The audit entry must be built before Delete, because its old values are read
                    // from the current row of dr.
                    if (bulkOperation.UseAudit)
                    {
                        var auditEntry = new AuditEntry
                            {
                                TableName = bulkOperation.Config.DestinationTableName,
                                Date = DateTime.Now,
                                Action = AuditActionType.Delete,
                                Values = new List<AuditEntryItem>()
                            };

                        bulkOperation.AuditBag.Add(auditEntry);

                        foreach (var mapping in bulkOperation.Config.DeletedColumns)
                        {
                            auditEntry.Values.Add(new AuditEntryItem
                                                { ColumnName = mapping.ColumnName, OldValue = dr.GetValue(mapping.Column.Precision) });
                        }
                    }

                    ReaderHelper.Delete(dr);
                }
            }
        }
    }

    #endregion //Main Execute

    /// <summary>
    /// Walks Table.Indexes in order and stops at the first index whose ColumnNames contain every
    /// primary-key column name; extra columns are allowed. If that index is not IsPrimaryKey, it
    /// throws instead of trying later indexes. If no index matches, it throws. Example: keys {Id}
    /// with indexes IX_Name(Name) then PK(Id) returns PK. With no primary keys, the first index is
    /// taken.
    /// </summary>
    protected internal IndexInfo FindUniqueIndex(BulkOperationContext batch)
    {
        foreach (IndexInfo index in batch.Operation.Config.Table.Indexes)
        {
            bool join = true;

            foreach (var mapping in batch.Operation.Config.PrimaryKeys)
            {
                join = index.ColumnNames.Contains(mapping.ColumnName);

                if (!join)
                {
                    break;
                }
            }

            if (!join) continue;

            if (!index.IsPrimaryKey)
            {
                throw new Exception("Only unique index are supported at this moment.");
            }

            return index;
        }

        throw new Exception("No index found for the primary keys.");
    }

    /// <summary>
    /// Updates the identity properties.
    /// </summary>
    /// <param name="batch">The bulk operation.</param>
    /// <param name="dataTable">Information about the data table.</param>
    internal void SetIdentityValues(BulkOperationContext batch, DataTable dataTable)
    {
        var bulkOperation = batch.Operation;

        // Each data row carries the position of its source row. Output values are read from
        // "<name>_zzzinserted", for example "Id_zzzinserted". A missing or DBNull index makes
        // Convert.ToInt32 or the row lookup throw.
        foreach (DataRow row in dataTable.Rows)
        {
            // DRALAVEL_Index identifies the source row that each output row belongs to.
            int index = Convert.ToInt32(row["DRALAVEL_Index"]);
            foreach (var columnMapping in bulkOperation.Config.OutputColumns)
            {
                var outputValue = row[columnMapping.ColumnName + "_zzzinserted"];
                // The row position is passed explicitly here, whereas the row-by-row methods use
                // the two-argument SetValue at the current cursor.
                batch.ColumnIndex.SetValue(index, columnMapping.Source, outputValue);
            }
        }
    }

    /// <summary>
    /// Each footer override does the whole batch's row work on the command through the matching row
    /// method.
    /// </summary>
    public override void BuildInsertFooter(BulkOperationContext batch, DbCommand command)
    {
        InsertRows(batch, command);
    }

    public override void BuildUpdateFooter(BulkOperationContext batch, DbCommand command)
    {
        UpdateRows(batch, command);
    }

    public override void BuildMergeFooter(BulkOperationContext batch, DbCommand command)
    {
        MergeRows(batch, command);
    }

    public override void BuildDeleteFooter(BulkOperationContext batch, DbCommand command)
    {
        DeleteRows(batch, command);
    }
}
