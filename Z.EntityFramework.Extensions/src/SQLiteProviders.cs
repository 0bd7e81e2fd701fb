using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Z.BulkOperations;

/// <summary>
/// Runs the SQLite commands that BulkSqlBuilder3 writes: one statement block per row, each
/// followed, when audit or output values are wanted, by a select of the row's old ('Deleted') or
/// new ('Inserted') values tagged with its DRALAVEL_Index.
/// </summary>
internal class EntityWriter : BulkOperationExecutor
{
    internal BulkSqlBuilder3 SqlBuilder = new BulkSqlBuilder3();

    // A synchronize takes the command handler's delete step: a snapshot of the destination's keys
    // before the merge, then a bulk delete of those the merge did not write.
    private readonly BulkCommandHandler synchronizer = new BulkCommandHandler();

    public override ConnectionHolder CreateExecutionScope(BulkOperationContext context)
    {
        if (context.Operation.Provider == ProviderType.SQLiteMicrosoft)
        {
            return new ProfiledConnectionOpener(context.Operation);
        }

        return new ScopedConnectionOpener(context.Operation);
    }

    public override void BuildDeleteHeader(BulkOperationContext context, DbCommand command)
    {
        SqlBuilder.BuildDeleteCommand(context, command);
    }

    public override void BuildDeleteBody(BulkOperationContext context, DbCommand command)
    {
        SqlBuilder.AssignDeleteParameters(context, command);
    }

    public override void BuildDeleteFooter(BulkOperationContext context, DbCommand command)
    {
        ExecuteBlock(context, command);
    }

    public override void BuildInsertHeader(BulkOperationContext context, DbCommand command)
    {
        SqlBuilder.BuildInsertCommand(context, command);
    }

    public override void BuildInsertBody(BulkOperationContext context, DbCommand command)
    {
        SqlBuilder.AssignInsertParameters(context, command);
    }

    public override void BuildInsertFooter(BulkOperationContext context, DbCommand command)
    {
        ExecuteBlock(context, command);
    }

    public override void BuildMergeHeader(BulkOperationContext context, DbCommand command)
    {
        SqlBuilder.BuildMergeCommand(context, command);
    }

    public override void BuildMergeBody(BulkOperationContext context, DbCommand command)
    {
        SqlBuilder.AssignMergeParameters(context, command);
    }

    public override void BuildMergeFooter(BulkOperationContext context, DbCommand command)
    {
        ExecuteBlock(context, command);
    }

    public override void PrepareSynchronize(BulkOperationContext context)
    {
        synchronizer.PrepareSynchronize(context);
    }

    public override void SynchronizeAfter(BulkOperationContext context)
    {
        synchronizer.SynchronizeAfter(context);
    }

    public override void BuildUpdateHeader(BulkOperationContext context, DbCommand command)
    {
        SqlBuilder.BuildUpdateCommand(context, command);
    }

    public override void BuildUpdateBody(BulkOperationContext context, DbCommand command)
    {
        SqlBuilder.AssignUpdateParameters(context, command);
    }

    public override void BuildUpdateFooter(BulkOperationContext context, DbCommand command)
    {
        ExecuteBlock(context, command);
    }

    private void ExecuteBlock(BulkOperationContext context, DbCommand command)
    {
        var operation = context.Operation;
        var hasOutput = operation.Config.OutputColumns.Count > 0 && operation.ActionType != BulkOperationActionType.Delete;

        if (operation.Logger != null || operation.UseLogDump)
        {
            operation.LogCommandStart(command);
        }

        if (!operation.CollectAudit && !hasOutput)
        {
            var affected = command.ExecuteNonQuery();
            if (operation.Logger != null || operation.UseLogDump)
            {
                operation.LogCommandCompleted(command, affected.ToString());
            }

            return;
        }

        var dataSet = new DataSet();
        using (var adapter = DataAdapterFactory.Create())
        {
            adapter.SelectCommand = command;
            adapter.Fill(dataSet);
        }

        if (operation.Logger != null || operation.UseLogDump)
        {
            operation.LogCommandCompleted(command, dataSet.Tables.Count + " tables");
        }

        var rows = new List<DataRow>();
        foreach (DataTable table in dataSet.Tables)
        {
            foreach (DataRow row in table.Rows)
            {
                rows.Add(row);
            }
        }

        if (operation.CollectAudit)
        {
            AddAuditEntries(operation, rows);
        }

        if (hasOutput)
        {
            foreach (var row in rows.Where(row => row["$action"].ToString() == "Inserted"))
            {
                var index = Convert.ToInt32(row["DRALAVEL_Index"]);
                foreach (var column in operation.Config.OutputColumns)
                {
                    context.ColumnIndex.SetValue(index, column.Source, ReadValue(row, column.ColumnName + "_zzzinserted", column.ColumnName));
                }
            }
        }
    }

    /// <summary>
    /// One entry per source row: its 'Deleted' select gives the old values, its 'Inserted' select
    /// the new ones.
    /// </summary>
    private static void AddAuditEntries(BulkOperation operation, List<DataRow> rows)
    {
        var action = operation.ActionType == BulkOperationActionType.Insert ? AuditActionType.Insert
            : operation.ActionType == BulkOperationActionType.Delete ? AuditActionType.Delete
            : AuditActionType.Update;

        foreach (var group in rows.GroupBy(row => Convert.ToInt32(row["DRALAVEL_Index"])))
        {
            var deleted = group.FirstOrDefault(row => row["$action"].ToString() == "Deleted");
            var inserted = group.FirstOrDefault(row => row["$action"].ToString() == "Inserted");
            // A merged row that had no old row was inserted.
            var entry = new AuditEntry { TableName = operation.Config.DestinationTableName, Date = DateTime.Now, Action = deleted == null && inserted != null ? AuditActionType.Insert : action, Values = new List<AuditEntryItem>() };

            var columns = inserted != null ? operation.Config.InsertedColumns : operation.Config.DeletedColumns;
            foreach (var column in columns)
            {
                entry.Values.Add(new AuditEntryItem
                {
                    ColumnName = column.ColumnName,
                    OldValue = deleted != null ? ReadValue(deleted, column.ColumnName + "_zzzdeleted", null) : null,
                    NewValue = inserted != null ? ReadValue(inserted, column.ColumnName + "_zzzinserted", column.ColumnName) : null
                });
            }

            operation.AuditBag.Add(entry);
        }
    }

    /// <summary>
    /// A single identity output is selected under its bare staging name (see
    /// BulkSqlBuilder3.PostOutputList), so the plain column name is tried after the suffixed one.
    /// </summary>
    private static object ReadValue(DataRow row, string name, string fallbackName)
    {
        if (row.Table.Columns.Contains(name))
        {
            return row[name];
        }

        return fallbackName != null && row.Table.Columns.Contains(fallbackName) ? row[fallbackName] : null;
    }
}

/// <summary>
/// Plans the SQLite actions: parallel runs allowed, no inline SQL and no work table.
/// </summary>
internal class EntityReader2 : EntityReader
{
}

/// <summary>
/// The SQLite provider over Microsoft.Data.Sqlite: the System.Data.SQLite provider with the
/// driver's own connection.
/// </summary>
internal class SQLiteMicrosoftProvider : ProcessorBase
{
    internal override ConnectionHolder OpenConnection()
    {
        return new ProfiledConnectionOpener(Operation);
    }
}
