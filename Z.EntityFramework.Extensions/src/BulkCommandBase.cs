using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Z.BulkOperations;
using Z.BulkOperations.Internal;

/// <summary>
/// Runs Oracle statements with array binding: Settings writes one statement for the batch and
/// binds each column's values as an array, ExecuteBatch sends it once for every row, and the
/// RETURNING output arrays are written back to the source rows. This base serves the
/// Oracle.DataAccess driver; CommandExecutor (DevArt) and OracleCommandExecutor (managed driver)
/// change the execution and the connection.
/// </summary>
internal class BulkCommandBase : BulkOperationExecutor
{
    internal BulkSqlBuilder2 Settings = new BulkSqlBuilder2();

    public override ConnectionHolder CreateExecutionScope(BulkOperationContext context)
    {
        return new ProviderConnectionOpener(context.Operation);
    }

    /// <summary>
    /// Oracle.DataAccess runs an array-bound command once per element when ArrayBindCount is set.
    /// </summary>
    public virtual int ExecuteBatch(DbCommand command, BulkOperation bulkOperation, int retryCount = 0)
    {
        if (bulkOperation.Config.BatchCount != 0)
        {
            command.GetType().GetPropertyCore("ArrayBindCount").SetValue(command, bulkOperation.Config.BatchCount, null);
        }

        if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
        {
            bulkOperation.LogCommandStart(command);
        }

        var affected = command.ExecuteNonQuery();

        if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
        {
            bulkOperation.LogCommandCompleted(command, affected.ToString());
        }

        return affected;
    }

    public override void BuildDeleteHeader(BulkOperationContext context, DbCommand command)
    {
        Settings.PrepareDeleteCommand(context, command);
    }

    public override void BuildDeleteBody(BulkOperationContext context, DbCommand command)
    {
        Settings.BindDeleteArrayParameters(context, command);
    }

    public override void BuildDeleteFooter(BulkOperationContext context, DbCommand command)
    {
        ExecuteBatch(command, context.Operation);
    }

    public override void BuildInsertHeader(BulkOperationContext context, DbCommand command)
    {
        Settings.PrepareInsertCommand(context, command);
    }

    public override void BuildInsertBody(BulkOperationContext context, DbCommand command)
    {
        Settings.BindInsertArrayParameters(context, command);
    }

    public override void BuildInsertFooter(BulkOperationContext context, DbCommand command)
    {
        ExecuteBatch(command, context.Operation);
        ApplyOutputValues(context, command, null);
    }

    public override void BuildUpdateHeader(BulkOperationContext context, DbCommand command)
    {
        Settings.PrepareUpdateCommand(context, command);
    }

    public override void BuildUpdateBody(BulkOperationContext context, DbCommand command)
    {
        Settings.BindUpsertArrayParameters(context, command);
    }

    public override void BuildUpdateFooter(BulkOperationContext context, DbCommand command)
    {
        ExecuteBatch(command, context.Operation);
        ApplyOutputValues(context, command, null);
    }

    /// <summary>
    /// The merge statement only updates; its ZZZ_IS_UPDATED output marks the rows it found. The
    /// rows left unmarked are then inserted, one array-bound insert per row.
    /// </summary>
    public override void BuildMergeHeader(BulkOperationContext context, DbCommand command)
    {
        Settings.PrepareUpsertCommand(context, command);
    }

    public override void BuildMergeBody(BulkOperationContext context, DbCommand command)
    {
        Settings.BindMergeArrayParameters(context, command);
    }

    public override void BuildMergeFooter(BulkOperationContext context, DbCommand command)
    {
        var operation = context.Operation;
        ExecuteBatch(command, operation);

        var updated = (object[])command.Parameters[Settings.ParameterNamePrefix + Settings.ParameterNameIsUpdated].Value;
        ApplyOutputValues(context, command, updated);

        var start = context.EndOrdinal;
        var end = context.StartOrdinal;
        try
        {
            for (var i = 0; i < updated.Length; i++)
            {
                if (updated[i] != null && updated[i] != DBNull.Value)
                {
                    continue;
                }

                using (var insert = context.Metadata.Connection.CreateCommand())
                {
                    insert.Transaction = command.Transaction;
                    insert.CommandTimeout = command.CommandTimeout;
                    context.RowIndex.Position = start + i - 1;
                    context.EndOrdinal = context.StartOrdinal = start + i;
                    Settings.PrepareInsertCommand(context, insert);
                    Settings.BindInsertArrayParameters(context, insert);
                    ExecuteBatch(insert, operation);
                    ApplyOutputValues(context, insert, null);
                }
            }
        }
        finally
        {
            context.EndOrdinal = start;
            context.StartOrdinal = end;
        }
    }

    /// <summary>
    /// Writes the RETURNING arrays (ZZZOUTPUT_i, by position in OutputColumns) back to the rows of
    /// the batch; with updated given, only the rows it marks.
    /// </summary>
    private void ApplyOutputValues(BulkOperationContext context, DbCommand command, object[] updated)
    {
        var outputColumns = context.Operation.Config.OutputColumns;
        if (outputColumns.Count == 0 || context.Operation.ActionType == BulkOperationActionType.Delete)
        {
            return;
        }

        for (var i = 0; i < outputColumns.Count; i++)
        {
            var values = command.Parameters[Settings.ParameterNamePrefix + Settings.ParameterNameOutput + i].Value as object[];
            if (values == null)
            {
                continue;
            }

            for (var row = 0; row < values.Length; row++)
            {
                if (updated != null && (updated[row] == null || updated[row] == DBNull.Value))
                {
                    continue;
                }

                context.ColumnIndex.SetValue(context.EndOrdinal + row, outputColumns[i].Source, values[row]);
            }
        }
    }
}
