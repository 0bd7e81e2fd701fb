using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Linq;
using System.Linq;
using Z.BulkOperations;

/// <summary>
/// Writes the Firebird statements that BulkCommandHandler runs, one source row per command: the
/// header writes the text and adds the parameters (@p_i for values, @out_ plus the destination
/// name for RETURNING values), the body moves to the row and fills the values.
/// </summary>
internal class SqlHelper
{
    public void BuildInsertHeader(BulkOperationContext context, DbCommand command)
    {
        var config = context.Operation.Config;
        var columns = config.InsertColumns;
        command.CommandText = columns.Count > 0
            ? "INSERT INTO " + config.DestinationTableName + " (" + string.Join(", ", columns.Select(c => c.DestinationName)) + ") VALUES (" + string.Join(", ", columns.Select((c, i) => "@p_" + i)) + ")"
            : "INSERT INTO " + config.DestinationTableName + " DEFAULT VALUES";
        AddValueParameters(command, columns);
        AddReturning(context, command);
    }

    public void BuildInsertBody(BulkOperationContext context, DbCommand command)
    {
        SetValues(context, command, context.Operation.Config.InsertColumns);
    }

    public void BuildUpdateHeader(BulkOperationContext context, DbCommand command)
    {
        var config = context.Operation.Config;
        command.CommandText = "UPDATE " + config.DestinationTableName + " SET " + string.Join(", ", config.UpdateColumns.Select((c, i) => c.DestinationName + " = @p_" + i)) + " WHERE " + KeyCondition(context, config.UpdateColumns.Count);
        AddValueParameters(command, UpdateValues(context));
        AddReturning(context, command);
    }

    public void BuildUpdateBody(BulkOperationContext context, DbCommand command)
    {
        SetValues(context, command, UpdateValues(context));
    }

    public void BuildDeleteHeader(BulkOperationContext context, DbCommand command)
    {
        var config = context.Operation.Config;
        command.CommandText = "DELETE FROM " + config.DestinationTableName + " WHERE " + KeyCondition(context, 0);
        AddValueParameters(command, config.PrimaryKeys);
    }

    public void BuildDeleteBody(BulkOperationContext context, DbCommand command)
    {
        SetValues(context, command, context.Operation.Config.PrimaryKeys);
    }

    /// <summary>
    /// UPDATE OR INSERT updates the row matching the keys, or inserts it.
    /// </summary>
    public void BuildMergeHeader(BulkOperationContext context, DbCommand command)
    {
        var config = context.Operation.Config;
        var columns = MergeValues(context);
        command.CommandText = "UPDATE OR INSERT INTO " + config.DestinationTableName + " (" + string.Join(", ", columns.Select(c => c.DestinationName)) + ") VALUES (" + string.Join(", ", columns.Select((c, i) => "@p_" + i)) + ") MATCHING (" + string.Join(", ", config.PrimaryKeys.Select(c => c.DestinationName)) + ")";
        AddValueParameters(command, columns);
        AddReturning(context, command);
    }

    public void BuildMergeBody(BulkOperationContext context, DbCommand command)
    {
        var columns = MergeValues(context);
        SetValues(context, command, columns);
        // A synchronize records the keys it writes in the reference table that PrepareSynchronize
        // made, so that SynchronizeAfter deletes only the destination rows missing from the source.
        if (context.Operation.ActionType == BulkOperationActionType.Synchronize)
        {
            var reference = (DataTable)context.LockHandle;
            var row = reference.NewRow();
            foreach (var key in context.Operation.Config.PrimaryKeys)
            {
                row[key.DestinationName] = command.Parameters["@p_" + columns.IndexOf(key)].Value;
            }

            reference.Rows.Add(row);
        }
    }

    /// <summary>
    /// Selects the audited columns of the row the key parameters name, as they are before the
    /// statement runs.
    /// </summary>
    public void BuildAuditSelect(BulkOperationContext context, DbCommand command)
    {
        var config = context.Operation.Config;
        var offset = context.Operation.ActionType == BulkOperationActionType.Update ? config.UpdateColumns.Count
            : context.Operation.ActionType == BulkOperationActionType.Delete ? 0
            : MergeValues(context).Count;
        var keyCondition = context.Operation.ActionType == BulkOperationActionType.Merge || context.Operation.ActionType == BulkOperationActionType.Synchronize
            ? string.Join(" AND ", config.PrimaryKeys.Select(c => c.DestinationName + " = @p_" + MergeValues(context).IndexOf(c)))
            : KeyCondition(context, offset);
        command.CommandText = "SELECT " + string.Join(", ", config.DeletedColumns.Select(c => c.DestinationName)) + " FROM " + config.DestinationTableName + " WHERE " + keyCondition;
    }

    public DataContext GetDataContext(BulkOperationContext context)
    {
        return new BulkSqlBuilder().BuildMapping(context);
    }

    private static List<ColumnMapping2> UpdateValues(BulkOperationContext context)
    {
        return context.Operation.Config.UpdateColumns.Concat(context.Operation.Config.PrimaryKeys).ToList();
    }

    private static List<ColumnMapping2> MergeValues(BulkOperationContext context)
    {
        return context.Operation.Config.InsertColumns.Union(context.Operation.Config.PrimaryKeys).ToList();
    }

    /// <summary>
    /// The key columns matched to the parameters that follow the first offset value parameters.
    /// </summary>
    private static string KeyCondition(BulkOperationContext context, int offset)
    {
        return string.Join(" AND ", context.Operation.Config.PrimaryKeys.Select((c, i) => c.DestinationName + " = @p_" + (offset + i)));
    }

    private static void AddValueParameters(DbCommand command, List<ColumnMapping2> columns)
    {
        for (var i = 0; i < columns.Count; i++)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = "@p_" + i;
            command.Parameters.Add(parameter);
        }
    }

    /// <summary>
    /// RETURNING fills one output parameter per output and audit column of the row written.
    /// </summary>
    private static void AddReturning(BulkOperationContext context, DbCommand command)
    {
        var operation = context.Operation;
        var columns = operation.Config.OutputColumns.Union(operation.CollectAudit ? operation.Config.DeletedColumns : new List<ColumnMapping2>()).ToList();
        if (columns.Count == 0)
        {
            return;
        }

        command.CommandText += " RETURNING " + string.Join(", ", columns.Select(c => c.DestinationName));
        foreach (var column in columns)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = "@out_" + column.DestinationName;
            parameter.Direction = ParameterDirection.Output;
            command.Parameters.Add(parameter);
        }
    }

    private static void SetValues(BulkOperationContext context, DbCommand command, List<ColumnMapping2> columns)
    {
        context.RowIndex.MoveNext();
        for (var i = 0; i < columns.Count; i++)
        {
            command.Parameters["@p_" + i].Value = context.RowIndex.GetValue(columns[i].Source) ?? System.DBNull.Value;
        }
    }
}
