using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Linq;
using System.Linq;
using Z.BulkOperations;

/// <summary>
/// Writes the Oracle statements of SqlBulkStrategy, which copies the rows into a work table
/// (BaseTableName) first: each statement reads the rows of the current batch from that table by
/// their DRALAVEL_Index range, bound as ZZZ_START and ZZZ_END. A destination whose identity comes
/// from a sequence (Table.Schema holds its name) gets its new keys through a sequence table
/// (TemporaryTableName) that maps each DRALAVEL_Index to the sequence number given to its row.
/// This base writes parameters for Oracle.DataAccess; DefaultParameterSettings for DevArt.
/// </summary>
internal class ParameterSettingsBase
{
    public Action<DbParameter, object> BindParameterAction = ProviderParameterSetters.SetOracleDataAccessDbType;
    public string ParameterMarker = ":";
    public int DbTypeEnumCode = 112;

    private const string StartParameter = "ZZZ_START";
    private const string EndParameter = "ZZZ_END";

    public void SetOutputSql(BulkOperationContext context, DbCommand command)
    {
        var columns = StagingColumns(context).Select(c => c.IsRowIndex ? "CAST(0 AS NUMBER(10)) AS " + c.StagingName : c.DestinationName + " AS " + c.StagingName);
        command.CommandText = "CREATE TABLE " + context.BaseTableName + " AS SELECT " + string.Join(", ", columns) + " FROM " + context.Operation.Config.DestinationTableName + " WHERE 1 = 0";
    }

    public void SetCustomSql(BulkOperationContext context, DbCommand command)
    {
        SetKeyedCommandSql(context, command, context.BaseTableName);
    }

    public void SetStagingCleanupSql(BulkOperationContext context, DbCommand command)
    {
        SetStagedCommandSql(context, command, context.BaseTableName);
    }

    public void SetKeyedCommandSql(BulkOperationContext context, DbCommand command, string tableName)
    {
        command.CommandText = "DROP TABLE " + tableName;
    }

    public void SetStagedCommandSql(BulkOperationContext context, DbCommand command, string tableName)
    {
        command.CommandText = "TRUNCATE TABLE " + tableName;
    }

    /// <summary>
    /// Frees the rows of the batch just written, so later batches read a smaller work table.
    /// </summary>
    public void SetCleanupSql(BulkOperationContext context, DbCommand command)
    {
        command.CommandText = "DELETE FROM " + context.BaseTableName + " S WHERE " + RangeCondition();
    }

    public void SetDeleteHeaderSql(BulkOperationContext context, DbCommand command)
    {
        command.CommandText = "DELETE FROM " + context.Operation.Config.DestinationTableName + " D WHERE EXISTS (SELECT 1 FROM " + context.BaseTableName + " S WHERE " + KeyJoin(context) + " AND " + RangeCondition() + ")";
    }

    /// <summary>
    /// The rows a delete is about to remove, with their old values.
    /// </summary>
    public void SetSelectRowsSql(BulkOperationContext context, DbCommand command)
    {
        command.CommandText = "SELECT S.DRALAVEL_Index AS DRALAVEL_INDEX, 'DELETE' AS DRALAVEL_action, " + OutputList(context.Operation.Config.DeletedColumns) + " FROM " + Destination(context) + " INNER JOIN " + context.BaseTableName + " S ON " + KeyJoin(context) + " WHERE " + RangeCondition();
    }

    public void SetInsertHeaderSql(BulkOperationContext context, DbCommand command)
    {
        var config = context.Operation.Config;
        var columns = config.InsertColumns;
        var insert = "INSERT INTO " + config.DestinationTableName + " (" + string.Join(", ", columns.Select(c => c.DestinationName)) + ") SELECT " + string.Join(", ", columns.Select(c => "S." + c.StagingName)) + " FROM " + context.BaseTableName + " S WHERE " + RangeCondition();

        if (UsesSequence(context))
        {
            // Each row gets its sequence number first; the insert then writes it as the identity.
            var identity = config.Table.Identity.TypeName;
            insert = "BEGIN " + FillSequenceTable(context, "") + "; "
                + "INSERT INTO " + config.DestinationTableName + " (" + identity + (columns.Count > 0 ? ", " : "") + string.Join(", ", columns.Select(c => c.DestinationName)) + ") SELECT Q.SEQUENCE_NUMBER" + (columns.Count > 0 ? ", " : "") + string.Join(", ", columns.Select(c => "S." + c.StagingName))
                + " FROM " + context.BaseTableName + " S INNER JOIN " + context.TemporaryTableName + " Q ON Q.DRALAVEL_INDEX = S.DRALAVEL_Index WHERE " + RangeCondition() + "; END;";
        }

        command.CommandText = insert;
    }

    public void SetUpdateHeaderSql(BulkOperationContext context, DbCommand command)
    {
        command.CommandText = "MERGE INTO " + Destination(context) + " USING (SELECT * FROM " + context.BaseTableName + " S WHERE " + RangeCondition() + ") S ON (" + KeyJoin(context) + ") WHEN MATCHED THEN UPDATE SET " + UpdateSet(context);
    }

    public void SetMergeHeaderSql(BulkOperationContext context, DbCommand command)
    {
        var config = context.Operation.Config;
        var columns = config.InsertColumns;
        var source = "(SELECT * FROM " + context.BaseTableName + " S WHERE " + RangeCondition() + ") S";
        var insertNames = columns.Select(c => c.DestinationName).ToList();
        var insertValues = columns.Select(c => "S." + c.StagingName).ToList();

        if (UsesSequence(context))
        {
            insertNames.Insert(0, config.Table.Identity.TypeName);
            insertValues.Insert(0, "(SELECT Q.SEQUENCE_NUMBER FROM " + context.TemporaryTableName + " Q WHERE Q.DRALAVEL_INDEX = S.DRALAVEL_Index)");
        }

        var update = config.UpdateColumns.Count > 0 ? " WHEN MATCHED THEN UPDATE SET " + UpdateSet(context) : "";
        var merge = "MERGE INTO " + Destination(context) + " USING " + source + " ON (" + KeyJoin(context) + ")" + update + " WHEN NOT MATCHED THEN INSERT (" + string.Join(", ", insertNames) + ") VALUES (" + string.Join(", ", insertValues) + ")";

        // Only the rows that the merge will insert take a sequence number.
        command.CommandText = UsesSequence(context)
            ? "BEGIN " + FillSequenceTable(context, " AND NOT EXISTS (SELECT 1 FROM " + Destination(context) + " WHERE " + KeyJoin(context) + ")") + "; " + merge + "; END;"
            : merge;
    }

    public void SetDeleteBodySql(BulkOperationContext context, DbCommand command)
    {
        BindRange(context, command);
    }

    public void SetInsertBodySql(BulkOperationContext context, DbCommand command)
    {
        BindRange(context, command);
    }

    public void SetUpdateBodySql(BulkOperationContext context, DbCommand command)
    {
        BindRange(context, command);
    }

    public void SetMergeBodySql(BulkOperationContext context, DbCommand command)
    {
        BindRange(context, command);
    }

    /// <summary>
    /// The old values of the batch's rows, read before an update or a merge changes them.
    /// </summary>
    public void SetQueryIndexSnapshotSql(BulkOperationContext context, DbCommand command)
    {
        command.CommandText = "SELECT S.DRALAVEL_Index AS DRALAVEL_INDEX, 'UPDATE' AS DRALAVEL_action, " + OutputList(context.Operation.Config.DeletedColumns) + " FROM " + Destination(context) + " INNER JOIN " + context.BaseTableName + " S ON " + KeyJoin(context) + " WHERE " + RangeCondition();
    }

    /// <summary>
    /// The new values of the batch's rows, read after an update.
    /// </summary>
    public void SetQueryIndexRowsSql(BulkOperationContext context, DbCommand command)
    {
        command.CommandText = "SELECT S.DRALAVEL_Index AS DRALAVEL_INDEX, 'UPDATE' AS DRALAVEL_action, " + OutputList(context.Operation.Config.InsertedColumns) + " FROM " + Destination(context) + " INNER JOIN " + context.BaseTableName + " S ON " + KeyJoin(context) + " WHERE " + RangeCondition();
    }

    public void SetPrepareGlobalSequenceSql(BulkOperationContext context, DbCommand command)
    {
        command.CommandText = "CREATE GLOBAL TEMPORARY TABLE " + context.TemporaryTableName + " (DRALAVEL_INDEX NUMBER, SEQUENCE_NUMBER NUMBER) ON COMMIT PRESERVE ROWS";
    }

    /// <summary>
    /// The rows inserted with a sequence number, with their new values.
    /// </summary>
    public void SetQueryGlobalSequenceSql(BulkOperationContext context, DbCommand command)
    {
        command.CommandText = "SELECT Q.DRALAVEL_INDEX AS DRALAVEL_INDEX, 'INSERT' AS DRALAVEL_action, " + OutputList(context.Operation.Config.InsertedColumns) + " FROM " + Destination(context) + " INNER JOIN " + context.TemporaryTableName + " Q ON D." + context.Operation.Config.Table.Identity.TypeName + " = Q.SEQUENCE_NUMBER";
    }

    /// <summary>
    /// After a merge, the rows it updated join the sequence table with their existing key, so that
    /// every row of the batch can be read back by key.
    /// </summary>
    public void SetStagingSetupSql(BulkOperationContext context, DbCommand command)
    {
        command.CommandText = "INSERT INTO " + context.TemporaryTableName + " (DRALAVEL_INDEX, SEQUENCE_NUMBER) SELECT S.DRALAVEL_Index, D." + context.Operation.Config.Table.Identity.TypeName + " FROM " + Destination(context) + " INNER JOIN " + context.BaseTableName + " S ON " + KeyJoin(context) + " WHERE " + RangeCondition() + " AND NOT EXISTS (SELECT 1 FROM " + context.TemporaryTableName + " Q WHERE Q.DRALAVEL_INDEX = S.DRALAVEL_Index)";
    }

    public void SetQueryStagingRowsSql(BulkOperationContext context, DbCommand command)
    {
        SetQueryGlobalSequenceSql(context, command);
    }

    /// <summary>
    /// The shared global sequence table stays; only its rows are removed.
    /// </summary>
    public void SetSequenceSetupSql(BulkOperationContext context, DbCommand command)
    {
        command.CommandText = "DELETE FROM " + context.TemporaryTableName;
    }

    public void SetSequenceTeardownSql(BulkOperationContext context, DbCommand command)
    {
        command.CommandText = "BEGIN EXECUTE IMMEDIATE 'TRUNCATE TABLE " + context.TemporaryTableName + "'; EXECUTE IMMEDIATE 'DROP TABLE " + context.TemporaryTableName + "'; END;";
    }

    public DataContext GetDataContext(BulkOperationContext context)
    {
        return new BulkSqlBuilder().BuildMapping(context);
    }

    private static List<ColumnMapping2> StagingColumns(BulkOperationContext context)
    {
        return context.Operation.ActionType == BulkOperationActionType.Delete ? context.Operation.Config.KeyStagingColumns : context.Operation.Config.StagingColumns;
    }

    private static bool UsesSequence(BulkOperationContext context)
    {
        var operation = context.Operation;
        return !string.IsNullOrEmpty(operation.Config.Table.Schema) && (operation.CollectAudit || operation.Config.OutputColumns.Count > 0);
    }

    private string FillSequenceTable(BulkOperationContext context, string condition)
    {
        return "INSERT INTO " + context.TemporaryTableName + " (DRALAVEL_INDEX, SEQUENCE_NUMBER) SELECT S.DRALAVEL_Index, " + context.Operation.Config.Table.Schema + ".NEXTVAL FROM " + context.BaseTableName + " S WHERE " + RangeCondition() + condition;
    }

    private static string Destination(BulkOperationContext context)
    {
        return context.Operation.Config.DestinationTableName + " D";
    }

    private static string KeyJoin(BulkOperationContext context)
    {
        return string.Join(" AND ", context.Operation.Config.PrimaryKeys.Select(c => "D." + c.DestinationName + " = S." + c.StagingName));
    }

    private static string UpdateSet(BulkOperationContext context)
    {
        return string.Join(", ", context.Operation.Config.UpdateColumns.Select(c => "D." + c.DestinationName + " = S." + c.StagingName));
    }

    /// <summary>
    /// Destination values aliased as the output column (x_zzzdeleted or x_zzzinserted).
    /// </summary>
    private static string OutputList(List<ColumnMapping2> columns)
    {
        return columns.Count == 0 ? "1 AS ZZZ_NONE" : string.Join(", ", columns.Select(c => "D." + c.DestinationName + " AS " + c.StagingName));
    }

    private string RangeCondition()
    {
        return "S.DRALAVEL_Index BETWEEN " + ParameterMarker + StartParameter + " AND " + ParameterMarker + EndParameter;
    }

    /// <summary>
    /// EndOrdinal holds the first row of the batch and StartOrdinal the last.
    /// </summary>
    private static void BindRange(BulkOperationContext context, DbCommand command)
    {
        SetParameter(command, StartParameter, context.EndOrdinal);
        SetParameter(command, EndParameter, context.StartOrdinal);
    }

    private static void SetParameter(DbCommand command, string name, int value)
    {
        if (!command.Parameters.Contains(name))
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = DbType.Int32;
            command.Parameters.Add(parameter);
        }

        command.Parameters[name].Value = value;
    }
}
