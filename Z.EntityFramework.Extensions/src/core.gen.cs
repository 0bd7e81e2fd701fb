/*
 * Builds the SQL text and parameters for bulk insert, update, delete and merge commands, plus the
 * temporary staging and output tables they use. Each Build method assembles a template from the
 * constants below, fills it from the cached column fragments that the Get methods produce, and
 * stores the result in a field. On every call it then inserts the staging source and the table
 * names. Build and Bind calls must be paired for one command with the same ordinals: Build creates
 * named parameters, and the matching Bind method later looks them up by name to set their values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using Z.BulkOperations;

/// <summary>
/// Each SQL template is assembled once and cached in a field on first use; later calls reuse it
/// whatever the context says. One instance must therefore serve a single operation configuration.
/// Only the staging source, table names and parameters are resolved again on every call, and an
/// insert without insert columns is assembled again for each batch's row count.
/// </summary>
internal class BulkCommandBuilder {
    /// <summary>
    /// Removes destination rows whose key matches no staged row. Nothing from the staging side can
    /// be returned for such rows, so the output variant writes a constant -1 into the
    /// DRALAVEL_Index column.
    /// </summary>
    internal const string DeleteNotMatchedSql = "DELETE FROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n;";

    internal const string DeleteNotMatchedOutputSql = "DELETE FROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\nRETURNING 'DELETE' AS \"$action\", -1 AS \"DRALAVEL_Index\", @(Model.OutputDeleted)\r\n;";

    /// <summary>
    /// Deletes the destination rows that match staged rows through the key join. The output variant
    /// returns each removed row's staging index so callers can tie the row back to its source
    /// entity.
    /// </summary>
    internal const string DeleteUsingSql = "DELETE \r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nUSING (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoin)\r\n;";

    internal const string DeleteUsingOutputSql = "DELETE \r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nUSING (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoin)\r\nRETURNING 'DELETE' AS \"$action\", StagingTable.DRALAVEL_Index, @(Model.OutputDeleted)\r\n;";

    /// <summary>
    /// Inserts the staged rows by pairing InsertColumnNames with InsertStagingNames by position.
    /// Both lists must therefore have the same length and order.
    /// </summary>
    internal const string InsertSelectSql = "INSERT  INTO @(Model.DestinationTableName)\r\n(@(Model.InsertColumnNames))\r\nSELECT  @(Model.InsertStagingNames)\r\nFROM    (\r\n@(Model.StagingTable)\r\n) AS StagingTable;\r\n";

    /// <summary>
    /// The ORDER BY makes rows go in by ascending staged index. The RETURNING list labels each row
    /// with 'INSERT' in the $action column.
    /// </summary>
    internal const string InsertSelectOrderedOutputSql = "INSERT INTO @(Model.DestinationTableName) AS DestinationTable\r\n(@(Model.InsertColumnNames))\r\nSELECT  @(Model.InsertStagingNames)\r\nFROM    (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nORDER BY StagingTable.DRALAVEL_Index\r\nRETURNING 'INSERT' AS \"$action\", @(Model.OutputInserted)\r\n;";

    /// <summary>
    /// Used when there are no insert columns: each staged row becomes one "(DEFAULT)" tuple, so
    /// every column takes its default value.
    /// </summary>
    internal const string InsertValuesSql = "INSERT INTO @(Model.DestinationTableName) AS DestinationTable\r\nVALUES @(Model.EmptyValueList)\r\n;";

    internal const string InsertValuesOutputSql = "INSERT  INTO @(Model.DestinationTableName) AS DestinationTable\r\nVALUES @(Model.EmptyValueList)\r\nRETURNING 'INSERT' AS \"$action\", @(Model.OutputInserted)\r\n;";

    internal const string UpdateFromSql = "UPDATE  @(Model.DestinationTableName) AS DestinationTable\r\nSET     @(Model.UpdateSetStagingNames)\r\nFROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoin) @(Model.RowNumberCondition)\r\n;";

    internal const string UpdateFromOutputSql = "UPDATE  @(Model.DestinationTableName) AS DestinationTable\r\nSET     @(Model.UpdateSetStagingNames)\r\nFROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoin) @(Model.RowNumberCondition)\r\nRETURNING 'UPDATE' AS \"$action\", StagingTable.DRALAVEL_Index, @(Model.OutputInserted), @(Model.OutputDeleted)\r\n\r\n-- http://stackoverflow.com/questions/7923237/return-pre-update-column-values-using-sql-only-postgresql-version\r\n;";

    /// <summary>
    /// The update runs before the insert. That lets the insert's NOT EXISTS skip every key that
    /// already existed. If the order were reversed, newly inserted rows would also match the update
    /// join.
    /// </summary>
    internal const string MergeUpdateThenInsertSql = "\r\nUPDATE  @(Model.DestinationTableName) AS DestinationTable\r\nSET     @(Model.UpdateSetStagingNames)\r\nFROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoin) @(Model.RowNumberCondition) @(Model.MergeMatchedAndFormula);\r\n\r\nINSERT  INTO @(Model.DestinationTableName)\r\n(@(Model.InsertColumnNames))\r\nSELECT  @(Model.InsertStagingNames)\r\nFROM    (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE @(Model.PrimaryKeyStagingJoin))\r\n";

    /// <summary>
    /// Prepended to merge SQL so that destination values are read before the update statement
    /// changes them.
    /// </summary>
    internal const string SynchronizeSelectDeletedSql = "\r\nSELECT StagingTable.DRALAVEL_Index, 'UPDATE' AS \"$action\", @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin);\r\n";

    /// <summary>
    /// Same update-then-insert order as the plain merge, with RETURNING on both statements. No
    /// space separates the two condition placeholders. The row-number text ends with a space, so "=
    /// 1 AND (" stays separated when both are present.
    /// </summary>
    internal const string MergeWithOutputSql = "\r\nUPDATE @(Model.DestinationTableName) AS DestinationTable\r\nSET     @(Model.UpdateSetStagingNames)\r\nFROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoin) @(Model.RowNumberCondition)@(Model.MergeMatchedAndFormula)\r\nRETURNING 'UPDATE' as \"$action\", StagingTable.DRALAVEL_Index, @(Model.OutputInserted), @(Model.OutputDeleted)\r\n;\r\n\r\nINSERT  INTO @(Model.DestinationTableName) AS DestinationTable\r\n(@(Model.InsertColumnNames))\r\nSELECT  @(Model.InsertStagingNames)\r\nFROM    (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE @(Model.PrimaryKeyStagingJoin))\r\nORDER BY StagingTable.DRALAVEL_Index\r\nRETURNING 'INSERT' as \"$action\", @(Model.OutputInserted)\r\n;";

    /// <summary>
    /// Used for a merge with no update columns: only keys missing from the destination are
    /// inserted, in staged-index order.
    /// </summary>
    internal const string InsertNotExistsOrderedSql = "INSERT  INTO @(Model.DestinationTableName) AS DestinationTable\r\n(@(Model.InsertColumnNames))\r\nSELECT  @(Model.InsertStagingNames)\r\nFROM    (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE @(Model.PrimaryKeyStagingJoin))\r\nORDER BY StagingTable.DRALAVEL_Index\r\n;";

    internal const string InsertNotExistsOutputSql = "INSERT  INTO @(Model.DestinationTableName) AS DestinationTable\r\n(@(Model.InsertColumnNames))\r\nSELECT  @(Model.InsertStagingNames)\r\nFROM    (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE @(Model.PrimaryKeyStagingJoin))\r\nORDER BY StagingTable.DRALAVEL_Index\r\nRETURNING 'INSERT' as \"$action\", @(Model.OutputInserted)\r\n;";

    /// <summary>
    /// LIMIT 0 copies the selected columns' types from the destination table without copying any
    /// rows.
    /// </summary>
    internal const string CreateTempTableSql = "CREATE TEMP TABLE @(Model.TemporaryTableName) AS SELECT @(Model.TemporaryTableColumnCreate) FROM @(Model.DestinationTableName) LIMIT 0";

    /// <summary>
    /// Variant chosen by UseClusteredTempTable. DRALAVEL_Index is the primary key, so every staged
    /// row needs a distinct index.
    /// </summary>
    internal const string CreateTableWithPrimaryKeySql = "CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) CONSTRAINT PK_@(Model.TemporaryTableNamePK) PRIMARY KEY CLUSTERED ( DRALAVEL_Index ASC) )";

    internal const string SelectOutputTableSql = "SELECT * FROM @(Model.OutputTableName)";

    internal const string DropTableSql = "DROP TABLE @(Model.TemporaryTableName)";

    /// <summary>
    /// Both bounds are inclusive. Start 10 and end 12 select the three indexes 10, 11 and 12.
    /// </summary>
    internal const string SelectIndexRangeSql = "SELECT * FROM @(Model.TemporaryTableName)\r\nWHERE DRALAVEL_Index >= @(Model.IndexStart) AND DRALAVEL_Index <= @(Model.IndexEnd)";

    /// <summary>
    /// Rows are numbered per primary key, newest staged index first. DRALAVEL_Row_Number = 1
    /// therefore marks the last staged row for each key.
    /// </summary>
    internal const string SelectRowNumberSql = "SELECT *, ROW_NUMBER() OVER ( PARTITION BY @(Model.PrimaryKeysName) ORDER BY DRALAVEL_Index DESC ) AS DRALAVEL_Row_Number FROM \r\n(@(Model.StagingTableTemplate))  AS StagingTable\r\n";

    /// <summary>
    /// DeleteSql, InsertSql, MergeSql and UpdateSql hold fully assembled templates. They still
    /// contain the placeholders for staging source and table names, which are filled per call.
    /// </summary>
    public string DeleteSql;

    public string InsertSql;

    public string MergeSql;

    public string UpdateSql;

    /// <summary>
    /// Cached fragment fields follow. Each one is filled on first use by its Get method. An empty
    /// result counts as "not cached", so a fragment that builds to an empty string is rebuilt on
    /// every call.
    /// </summary>
    public string InsertColumnNames;

    public string InsertStagingNames;

    public string OutputDeletedColumns;

    public string OutputInsertedColumns;

    public string TemporaryTableCreateSql;

    public string DropTemporaryTableSql;

    public string SelectOutputSql;

    /// <summary>
    /// One join cache per action type. GetPrimaryKeyStagingJoin picks the field that matches
    /// ActionType, because each action applies a different key formula.
    /// </summary>
    public string PrimaryKeyStagingJoin;

    public string PrimaryKeyDeleteJoin;

    public string PrimaryKeyMergeJoin;

    public string PrimaryKeyUpdateJoin;

    public string PrimaryKeySynchronizeJoin;

    /// <summary>
    /// Despite its name, this field caches the staging column list used when ActionType is Delete.
    /// ColumnCreateList caches the list for every other action.
    /// </summary>
    public string InsertColumnCreateList;

    public string ColumnCreateList;

    public string UpdateSetStagingNames;

    public string ConcurrencyCondition;

    /// <summary>
    /// Assembles the delete template once, then resolves the staging source and table names for
    /// this call. That adds one parameter per row and column, or two range parameters, to the
    /// command.
    /// </summary>
    public void BuildDeleteCommand(BulkOperationContext context, DbCommand command) {
        if (string.IsNullOrEmpty(DeleteSql)) {
            BulkOperation operation = context.Operation;
            // Output is collected when auditing is on or deleted columns are configured. Other
            // actions test OutputColumns instead.
            bool hasOutput = operation.CollectAudit || operation.Config.DeletedColumns.Count > 0;
            string sql = hasOutput ? DeleteUsingOutputSql : DeleteUsingSql;
            // The row-number filter text is "AND DRALAVEL_Row_Number = 1 " only when duplicate
            // keys are allowed. It keeps just the last staged row for each key.
            sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context)).Replace("@(Model.ConcurrencyCondition)", GetConcurrencyCondition(context)).Replace("@(Model.RowNumberCondition)", operation._allowDuplicateKeys ? "AND DRALAVEL_Row_Number = 1 " : "");
            if (hasOutput) {
                sql = sql.Replace("@(Model.OutputDeleted)", GetOutputDeletedColumns(context));
                sql = WrapWithOutputQuery(context, sql, true, false);
            }
            DeleteSql = sql;
        }
        // The output table name is BaseTableName plus "z". The constraint name also drops dots:
        // with BaseTableName "tmp.Bulk1" this gives "tmp.Bulk1z" and "tmpBulk1z", because a dot
        // would split the constraint identifier.
        command.CommandText = ResolveStagingSource(context, command, DeleteSql).Replace("@(Model.DestinationTableName)", context.Operation.Config.DestinationTableName).Replace("@(Model.OutputTableName)", context.BaseTableName + "z").Replace("@(Model.OutputTableNamePK)", context.BaseTableName.Replace(".", "") + "z");
    }

    /// <summary>
    /// The cached InsertSql is skipped when there are no insert columns. In that case the VALUES
    /// list depends on this batch's row count and must be rebuilt every time.
    /// </summary>
    public void BuildInsertCommand(BulkOperationContext context, DbCommand command) {
        if (string.IsNullOrEmpty(InsertSql) || context.Operation.Config.InsertColumns.Count == 0) {
            BulkOperation operation = context.Operation;
            bool hasOutput = operation.CollectAudit || operation.Config.OutputColumns.Count > 0;
            string sql;
            if (operation.Config.InsertColumns.Count > 0) {
                sql = hasOutput ? InsertSelectOrderedOutputSql : InsertSelectSql;
            } else {
                sql = hasOutput ? InsertValuesOutputSql : InsertValuesSql;
            }
            // GetInsertColumnNames and GetInsertStagingNames apply the same filter to the same
            // column list. This keeps the INSERT column list and the SELECT list aligned position
            // by position.
            sql = sql.Replace("@(Model.InsertColumnNames)", GetInsertColumnNames(context)).Replace("@(Model.PrimaryKeyStagingJoin)", !operation._insertIfNotExists ? "1 = 2" : GetPrimaryKeyStagingJoin(context)).Replace("@(Model.InsertStagingNames)", GetInsertStagingNames(context));
            if (operation.Config.InsertColumns.Count == 0) {
                // The row count spans EndOrdinal to StartOrdinal inclusive. For example,
                // EndOrdinal 10 and StartOrdinal 12 give 3 and the text "(DEFAULT), (DEFAULT),
                // (DEFAULT)". If StartOrdinal is below EndOrdinal the count is zero or less and
                // the list stays empty.
                int rowCount = context.StartOrdinal - context.EndOrdinal + 1;
                StringBuilder valueList = new StringBuilder();
                for (int row = 0; row < rowCount; row++) {
                    if (row > 0) {
                        valueList.Append(", ");
                    }
                    valueList.Append("(DEFAULT)");
                }
                sql = sql.Replace("@(Model.EmptyValueList)", valueList.ToString());
            }
            // The output column lists must be filled before wrapping. WrapWithOutputQuery only
            // adds the surrounding create, select and drop statements.
            if (hasOutput) {
                sql = sql.Replace("@(Model.OutputInserted)", GetOutputInsertedColumns(context));
                sql = WrapWithOutputQuery(context, sql, false, true);
            }
            InsertSql = sql;
        }
        command.CommandText = ResolveStagingSource(context, command, InsertSql).Replace("@(Model.DestinationTableName)", context.Operation.Config.DestinationTableName).Replace("@(Model.OutputTableName)", context.BaseTableName + "z").Replace("@(Model.OutputTableNamePK)", context.BaseTableName.Replace(".", "") + "z");
    }

    /// <summary>
    /// Merges by updating matched keys and inserting missing ones. When there are no update columns
    /// it only inserts keys that are not already in the destination.
    /// </summary>
    public void BuildMergeCommand(BulkOperationContext context, DbCommand command) {
        if (string.IsNullOrEmpty(MergeSql)) {
            BulkOperation operation = context.Operation;
            bool hasOutput = operation.CollectAudit || operation.Config.OutputColumns.Count > 0;
            string sql;
            if (operation.Config.UpdateColumns.Count > 0) {
                sql = hasOutput ? MergeWithOutputSql : MergeUpdateThenInsertSql;
            } else {
                sql = hasOutput ? InsertNotExistsOutputSql : InsertNotExistsOrderedSql;
            }
            // The pre-update select is added when auditing, or when output is wanted and a match
            // formula may leave some matched rows unchanged. In both cases the old values are read
            // before the update runs.
            if (operation.CollectAudit || hasOutput && !string.IsNullOrEmpty(context.Operation._mergeMatchedAndFormula)) {
                sql = SynchronizeSelectDeletedSql + " " + sql;
            }
            // _mergeMatchedAndFormula text is added to the update's match condition as "AND (...)". When it is
            // empty, every key match is updated.
            sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context)).Replace("@(Model.ConcurrencyCondition)", GetConcurrencyCondition(context)).Replace("@(Model.UpdateSetStagingNames)", GetUpdateSetStagingNames(context)).Replace("@(Model.InsertColumnNames)", GetInsertColumnNames(context)).Replace("@(Model.InsertStagingNames)", GetInsertStagingNames(context)).Replace("@(Model.MergeMatchedAndFormula)", !string.IsNullOrEmpty(context.Operation._mergeMatchedAndFormula) ? "AND (" + context.Operation._mergeMatchedAndFormula + ")" : "").Replace("@(Model.RowNumberCondition)", operation._allowDuplicateKeys ? "AND DRALAVEL_Row_Number = 1 " : "");
            if (hasOutput) {
                sql = sql.Replace("@(Model.OutputDeleted)", GetOutputDeletedColumns(context)).Replace("@(Model.OutputInserted)", GetOutputInsertedColumns(context));
                sql = WrapWithOutputQuery(context, sql, true, true);
            }
            MergeSql = sql;
        }
        command.CommandText = ResolveStagingSource(context, command, MergeSql).Replace("@(Model.DestinationTableName)", context.Operation.Config.DestinationTableName).Replace("@(Model.OutputTableName)", context.BaseTableName + "z").Replace("@(Model.OutputTableNamePK)", context.BaseTableName.Replace(".", "") + "z");
    }

    /// <summary>
    /// When an output table applies to the current action type, the statement is surrounded by a
    /// create of the output table, a select of its rows and its drop. Otherwise only the
    /// @(Model.OutputTable) placeholder is cleared.
    /// </summary>
    public string WrapWithOutputQuery(BulkOperationContext context, string sql, bool includeDeleted, bool includeInserted) {
        BulkOperation operation = context.Operation;
        // Merge counts for both the insert flag and the update flag. So either
        // UseOutputTableForInsert or UseOutputTableForUpdate turns the output table on for a
        // merge.
        bool useOutputTable = operation.Config.UseOutputTableForInsert && (operation.ActionType == BulkOperationActionType.Insert || operation.ActionType == BulkOperationActionType.Merge)
            || operation.Config.UseOutputTableForUpdate && (operation.ActionType == BulkOperationActionType.Update || operation.ActionType == BulkOperationActionType.Merge)
            || operation.Config.UseOutputTableForDelete && operation.ActionType == BulkOperationActionType.Delete;
        if (!useOutputTable) {
            return sql.Replace("@(Model.OutputTable)", "");
        }
        // The temporary-table placeholders are renamed to output-table placeholders. The calling
        // Build method then resolves them to BaseTableName plus "z".
        string createSql = BuildTemporaryTableCreate(context, includeDeleted, includeInserted).Replace("@(Model.TemporaryTableName)", "@(Model.OutputTableName)").Replace("@(Model.TemporaryTableNamePK)", "@(Model.OutputTableNamePK)");
        string selectSql = GetSelectOutputSql(context);
        string dropSql = GetDropTemporaryTableSql(context).Replace("@(Model.TemporaryTableName)", "@(Model.OutputTableName)");
        // The order is create, the statement, select, drop. The table has to exist before the
        // statement runs and be read before it is dropped.
        sql = createSql + Environment.NewLine + sql + Environment.NewLine + selectSql + Environment.NewLine + dropSql;
        return sql.Replace("@(Model.OutputTable)", "INTO @(Model.OutputTableName)");
    }

    /// <summary>
    /// Bulk batches inline every row as parameters. Other kinds read the batch's index range from
    /// the staging table that was filled earlier.
    /// </summary>
    public string ResolveStagingSource(BulkOperationContext context, DbCommand command, string sql) {
        return context.Kind == ActionKind.Bulk ? BuildMultiRowSource(context, command, sql) : BuildIndexRangeSource(context, command, sql);
    }

    public virtual string BuildMultiRowSource(BulkOperationContext context, DbCommand command, string sql) {
        BulkOperation operation = context.Operation;
        // Delete only needs the key columns. Every other action stages all staging columns, and
        // BindRowParameters must pick the same list.
        List<ColumnMapping2> columns = context.Operation.ActionType == BulkOperationActionType.Delete ? operation.Config.KeyStagingColumns : operation.Config.StagingColumns;
        List<string> rows = new List<string>();
        for (int row = context.EndOrdinal; row <= context.StartOrdinal; row++) {
            List<string> selectColumns = new List<string>();
            for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++) {
                ColumnMapping2 column = columns[columnIndex];
                // This name must be built exactly as in BindRowParameters, because binding looks
                // parameters up by name. With _commandParameterAddRowIndex off, the row part is the offset
                // from EndOrdinal. For example, row 12 with EndOrdinal 10 and column 3 gives the
                // middle part "2_3". With it on, the absolute row gives "12_3".
                string parameterName = "@" + context.Operation._commandParameterPrefix + (context.Operation._commandParameterAddRowIndex ? row + "_" : (row - context.EndOrdinal) + "_") + columnIndex + context.Operation.CommandParameterSuffix;
                string castPrefix = "";
                string castSuffix = "";
                // A column whose Comment is "json", in any letter case, has its parameter cast to
                // json inside the select.
                if (column.Column != null && column.Column.Comment != null && column.Column.Comment.Equals("json", StringComparison.OrdinalIgnoreCase)) {
                    castPrefix = "CAST(";
                    castSuffix = " AS json)";
                }
                selectColumns.Add(castPrefix + parameterName + castSuffix + " AS " + column.StagingName);
                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = parameterName;
                // A non-null DefaultValue is passed to ParameterValueSetter, with "26" passed as
                // 21 instead. Without a DefaultValue, the data type name is taken from the
                // column's Schema.
                if (column.Column.DefaultValue != null && column.Column.DefaultValue.ToString() == "26") {
                    ParameterValueSetter(parameter, 21);
                } else if (column.Column.DefaultValue != null) {
                    ParameterValueSetter(parameter, column.Column.DefaultValue);
                } else {
                    ProviderParameterSetters.SetDataTypeName(parameter, column.Column.Schema);
                }
                parameter.Size = column.Column.Scale;
                command.Parameters.Add(parameter);
            }
            // Every row uses the same staging aliases. This is how the UNION ALL lines up columns
            // across rows.
            rows.Add("SELECT " + string.Join(", ", selectColumns));
        }
        string source = string.Join(Environment.NewLine + "UNION ALL ", rows);
        // Inserts do not get the row-number wrapper. Other actions with duplicate keys allowed
        // wrap the union so the "DRALAVEL_Row_Number = 1" filter can keep one row per key.
        if (context.Operation._allowDuplicateKeys && context.Operation.ActionType != BulkOperationActionType.Insert) {
            source = SelectRowNumberSql.Replace("@(Model.StagingTableTemplate)", source).Replace("@(Model.PrimaryKeysName)", string.Join(",", context.Operation.Config.PrimaryKeys.Select(column => column.StagingName)));
        }
        return sql.Replace("@(Model.StagingTable)", source);
    }

    /// <summary>
    /// Points the staging source at BaseTableName filtered by an index range. It adds the two Int32
    /// range parameters without values; BindIndexRangeParameters or BindFullRangeParameters sets
    /// them later.
    /// </summary>
    public string BuildIndexRangeSource(BulkOperationContext context, DbCommand command, string sql) {
        // When _commandParameterAddRowIndex is on, the names carry EndOrdinal. Every bind method must then
        // see the same EndOrdinal, or the lookup by name fails.
        string indexStartName = "@" + context.Operation._commandParameterPrefix + (context.Operation._commandParameterAddRowIndex ? context.EndOrdinal + "_" : "") + "IndexStart" + context.Operation.CommandParameterSuffix;
        string indexEndName = "@" + context.Operation._commandParameterPrefix + (context.Operation._commandParameterAddRowIndex ? context.EndOrdinal + "_" : "") + "IndexEnd" + context.Operation.CommandParameterSuffix;
        string source = SelectIndexRangeSql;
        if (context.Operation._allowDuplicateKeys && context.Operation.ActionType != BulkOperationActionType.Insert) {
            source = SelectRowNumberSql.Replace("@(Model.StagingTableTemplate)", source).Replace("@(Model.PrimaryKeysName)", string.Join(",", context.Operation.Config.PrimaryKeys.Select(column => column.StagingName)));
        }
        // BaseTableName replaces @(Model.TemporaryTableName) from the range select, so the same
        // text reads from whichever staging table the context names.
        sql = sql.Replace("@(Model.StagingTable)", source).Replace("@(Model.TemporaryTableName)", context.BaseTableName).Replace("@(Model.IndexStart)", indexStartName).Replace("@(Model.IndexEnd)", indexEndName);
        DbParameter indexStart = command.CreateParameter();
        indexStart.ParameterName = indexStartName;
        indexStart.DbType = DbType.Int32;
        command.Parameters.Add(indexStart);
        DbParameter indexEnd = command.CreateParameter();
        indexEnd.ParameterName = indexEndName;
        indexEnd.DbType = DbType.Int32;
        command.Parameters.Add(indexEnd);
        return sql;
    }

    /// <summary>
    /// Appends a delete of destination rows that are absent from the staged set to the existing
    /// command text. Nothing separates it from earlier text, so that text must already end its
    /// statement.
    /// </summary>
    public void AppendDeleteCommand(BulkOperationContext context, DbCommand command) {
        BulkOperation operation = context.Operation;
        bool hasOutput = operation.CollectAudit;
        string sql = hasOutput ? DeleteNotMatchedOutputSql : DeleteNotMatchedSql;
        // The filled template is built fresh on each call and is never cached, unlike the Build
        // methods.
        sql = sql.Replace("@(Model.DestinationTableName)", operation.Config.DestinationTableName).Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context)).Replace("@(Model.BatchSize)", operation.Config.BatchSize.ToString());
        sql = ResolveStagingSource(context, command, sql);
        if (hasOutput) {
            sql = sql.Replace("@(Model.OutputDeleted)", GetOutputDeletedColumns(context));
            sql = WrapWithOutputQuery(context, sql, true, false);
        }
        command.CommandText += sql;
    }

    /// <summary>
    /// Appends the staging-table create to the command text, named by BaseTableName. The dot-free
    /// name is used for the primary-key constraint.
    /// </summary>
    public void AppendCreateTempTable(BulkOperationContext context, DbCommand command) {
        string sql = context.Operation.Config.UseClusteredTempTable ? CreateTableWithPrimaryKeySql : CreateTempTableSql;
        sql = sql.Replace("@(Model.TemporaryTableName)", context.BaseTableName).Replace("@(Model.TemporaryTableNamePK)", context.BaseTableName.Replace(".", "")).Replace("@(Model.TemporaryTableColumnCreate)", GetTemporaryColumnCreateList(context)).Replace("@(Model.DestinationTableName)", context.Operation.Config.DestinationTableName);
        command.CommandText += sql;
    }

    /// <summary>
    /// Appends the drop for the staging table. It must come after every statement that reads that
    /// table.
    /// </summary>
    public void AppendDropTable(BulkOperationContext context, DbCommand command) {
        string sql = DropTableSql.Replace("@(Model.TemporaryTableName)", context.BaseTableName);
        command.CommandText += sql;
    }

    /// <summary>
    /// Assembles the update template once and resolves the source and table names per call, in the
    /// same way as BuildDeleteCommand.
    /// </summary>
    public void BuildUpdateCommand(BulkOperationContext context, DbCommand command) {
        if (string.IsNullOrEmpty(UpdateSql)) {
            BulkOperation operation = context.Operation;
            bool hasOutput = operation.CollectAudit || operation.Config.OutputColumns.Count > 0;
            string sql = hasOutput ? UpdateFromOutputSql : UpdateFromSql;
            // Concurrency columns are built here. The SET list comes from
            // GetUpdateSetStagingNames, and the key join depends on ActionType being Update.
            sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyStagingJoin(context)).Replace("@(Model.ConcurrencyCondition)", GetConcurrencyCondition(context)).Replace("@(Model.UpdateSetStagingNames)", GetUpdateSetStagingNames(context)).Replace("@(Model.RowNumberCondition)", operation._allowDuplicateKeys ? "AND DRALAVEL_Row_Number = 1 " : "");
            if (hasOutput) {
                sql = sql.Replace("@(Model.OutputDeleted)", GetOutputDeletedColumns(context)).Replace("@(Model.OutputInserted)", GetOutputInsertedColumns(context));
                sql = WrapWithOutputQuery(context, sql, true, true);
            }
            UpdateSql = sql;
        }
        command.CommandText = ResolveStagingSource(context, command, UpdateSql).Replace("@(Model.DestinationTableName)", context.Operation.Config.DestinationTableName).Replace("@(Model.OutputTableName)", context.BaseTableName + "z").Replace("@(Model.OutputTableNamePK)", context.BaseTableName.Replace(".", "") + "z");
    }

    /// <summary>
    /// The Bind methods for each action all delegate to BindParameters. Their differences live in
    /// the Build methods.
    /// </summary>
    public void BindInsertParameters(BulkOperationContext context, DbCommand command) {
        BindParameters(context, command);
    }

    public void BindUpdateParameters(BulkOperationContext context, DbCommand command) {
        BindParameters(context, command);
    }

    public void BindDeleteParameters(BulkOperationContext context, DbCommand command) {
        BindParameters(context, command);
    }

    /// <summary>
    /// The branch must match the one in ResolveStagingSource. Otherwise the parameters looked up by
    /// name will not be the ones that were created.
    /// </summary>
    public void BindParameters(BulkOperationContext context, DbCommand command) {
        if (context.Kind == ActionKind.Bulk) {
            BindRowParameters(context, command);
            return;
        }
        BindIndexRangeParameters(context, command);
    }

    /// <summary>
    /// Sets a value for each parameter created by BuildMultiRowSource. It rebuilds the same names
    /// from the same ordinals, prefix, suffix and column list, then looks each one up on the
    /// command.
    /// </summary>
    public void BindRowParameters(BulkOperationContext context, DbCommand command) {
        BulkOperation operation = context.Operation;
        List<ColumnMapping2> columns = context.Operation.ActionType == BulkOperationActionType.Delete ? operation.Config.KeyStagingColumns : operation.Config.StagingColumns;
        for (int row = context.EndOrdinal; row <= context.StartOrdinal; row++) {
            // The reader advances once per row, and its return value is not checked. RowIndex must
            // therefore sit just before this batch's first row, at EndOrdinal.
            context.RowIndex.MoveNext();
            for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++) {
                ColumnMapping2 column = columns[columnIndex];
                string parameterName = "@" + context.Operation._commandParameterPrefix + (context.Operation._commandParameterAddRowIndex ? row + "_" : (row - context.EndOrdinal) + "_") + columnIndex + context.Operation.CommandParameterSuffix;
                object value = context.RowIndex.GetValue(column.Source);
                // When DefaultValue is "9" and the value is an enum, it is unboxed to int. That
                // unboxing succeeds only for enums whose underlying type is int.
                if (value != null && column.Column.DefaultValue != null && column.Column.DefaultValue.ToString() == "9" && value.GetType().IsEnum) {
                    value = (int)value;
                }
                // A null value becomes DBNull.Value, because an ADO.NET parameter sends SQL NULL
                // only for DBNull.
                command.Parameters[parameterName].Value = value ?? DBNull.Value;
            }
        }
    }

    /// <summary>
    /// Binds the range to the current batch: IndexStart is EndOrdinal and IndexEnd is StartOrdinal.
    /// For example, 0 and 999 select indexes 0 through 999.
    /// </summary>
    public void BindIndexRangeParameters(BulkOperationContext context, DbCommand command) {
        string indexStartName = "@" + context.Operation._commandParameterPrefix + (context.Operation._commandParameterAddRowIndex ? context.EndOrdinal + "_" : "") + "IndexStart" + context.Operation.CommandParameterSuffix;
        string indexEndName = "@" + context.Operation._commandParameterPrefix + (context.Operation._commandParameterAddRowIndex ? context.EndOrdinal + "_" : "") + "IndexEnd" + context.Operation.CommandParameterSuffix;
        command.Parameters[indexStartName].Value = context.EndOrdinal;
        command.Parameters[indexEndName].Value = context.StartOrdinal;
    }

    /// <summary>
    /// Binds the range from 0 to int.MaxValue, so every non-negative staged index is selected.
    /// </summary>
    public void BindFullRangeParameters(BulkOperationContext context, DbCommand command) {
        string indexStartName = "@" + context.Operation._commandParameterPrefix + (context.Operation._commandParameterAddRowIndex ? context.EndOrdinal + "_" : "") + "IndexStart" + context.Operation.CommandParameterSuffix;
        string indexEndName = "@" + context.Operation._commandParameterPrefix + (context.Operation._commandParameterAddRowIndex ? context.EndOrdinal + "_" : "") + "IndexEnd" + context.Operation.CommandParameterSuffix;
        command.Parameters[indexStartName].Value = 0;
        command.Parameters[indexEndName].Value = int.MaxValue;
    }

    public void BindMergeParameters(BulkOperationContext context, DbCommand command) {
        BindParameters(context, command);
    }

    /// <summary>
    /// Builds "AND DestinationTable.X = StagingTable.X" from the concurrency columns. With no such
    /// columns the result is empty and is rebuilt on each call.
    /// </summary>
    public string GetConcurrencyCondition(BulkOperationContext context) {
        if (string.IsNullOrEmpty(ConcurrencyCondition)) {
            ConcurrencyCondition = string.Join(", ", context.Operation.Config.ConcurrencyColumns.Select(column => "DestinationTable." + column.DestinationName + " = StagingTable." + column.StagingName));
            if (!string.IsNullOrEmpty(ConcurrencyCondition)) {
                ConcurrencyCondition = "AND " + ConcurrencyCondition;
            }
        }
        return ConcurrencyCondition;
    }

    /// <summary>
    /// Chooses AllInsertColumns for an action whose keep-identity flag is set, and InsertColumns
    /// otherwise. It then drops columns ignored for the current action's insert.
    /// </summary>
    public string GetInsertColumnNames(BulkOperationContext context) {
        if (string.IsNullOrEmpty(InsertColumnNames)) {
            BulkOperation operation = context.Operation;
            Func<ColumnMapping2, bool> shouldIncludeInsert = column => {
                BulkOperationActionType actionType = context.Operation.ActionType;
                if (actionType == BulkOperationActionType.Insert && (column.IsIgnoredOnInsert || column.Mapping != null && column.Mapping.IgnoreOnInsert)) {
                    return false;
                }
                if (actionType == BulkOperationActionType.Merge && (column.IsIgnoredOnMergeInsert || column.Mapping != null && column.Mapping.IgnoreOnMergeInsert)) {
                    return false;
                }
                if (actionType == BulkOperationActionType.Synchronize) {
                    return !column.IsIgnoredOnSynchronizeInsert && (column.Mapping == null || !column.Mapping.IgnoreOnSynchronizeInsert);
                }
                return true;
            };
            // For Synchronize, the filter returns straight after checking the synchronize-insert
            // ignore flags. The Insert and Merge checks only run for their own action types.
            if (operation.ActionType == BulkOperationActionType.Merge && operation._mergeKeepIdentity
                || operation.ActionType == BulkOperationActionType.Synchronize && operation._synchronizeKeepIdentity
                || operation.ActionType == BulkOperationActionType.Insert && operation._insertKeepIdentity) {
                InsertColumnNames = string.Join(", ", operation.Config.AllInsertColumns.Where(shouldIncludeInsert).Select(column => column.DestinationName));
            } else {
                InsertColumnNames = string.Join(", ", operation.Config.InsertColumns.Where(shouldIncludeInsert).Select(column => column.DestinationName));
            }
        }
        return InsertColumnNames;
    }

    /// <summary>
    /// Must select and filter columns exactly as GetInsertColumnNames does, since the two lists
    /// pair by position. A mapping's FormulaInsertValue text takes the place of the staging column
    /// name.
    /// </summary>
    public string GetInsertStagingNames(BulkOperationContext context) {
        if (string.IsNullOrEmpty(InsertStagingNames)) {
            BulkOperation operation = context.Operation;
            List<ColumnMapping2> columns = operation.ActionType == BulkOperationActionType.Merge && operation._mergeKeepIdentity
                || operation.ActionType == BulkOperationActionType.Synchronize && operation._synchronizeKeepIdentity
                || operation.ActionType == BulkOperationActionType.Insert && operation._insertKeepIdentity
                ? operation.Config.AllInsertColumns
                : operation.Config.InsertColumns;
            InsertStagingNames = string.Join(", ", columns.Where(column => {
                BulkOperationActionType actionType = context.Operation.ActionType;
                if (actionType == BulkOperationActionType.Insert && (column.IsIgnoredOnInsert || column.Mapping != null && column.Mapping.IgnoreOnInsert)) {
                    return false;
                }
                if (actionType == BulkOperationActionType.Merge && (column.IsIgnoredOnMergeInsert || column.Mapping != null && column.Mapping.IgnoreOnMergeInsert)) {
                    return false;
                }
                if (actionType == BulkOperationActionType.Synchronize) {
                    return !column.IsIgnoredOnSynchronizeInsert && (column.Mapping == null || !column.Mapping.IgnoreOnSynchronizeInsert);
                }
                return true;
            }).Select(column => column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.FormulaInsertValue) ? column.Mapping.FormulaInsertValue : column.StagingName));
        }
        return InsertStagingNames;
    }

    /// <summary>
    /// Lists "DestinationTable.Col AS StagingName" for each deleted column. With none configured it
    /// returns "1", which keeps a RETURNING list that ends in this fragment valid SQL.
    /// </summary>
    public string GetOutputDeletedColumns(BulkOperationContext context) {
        if (string.IsNullOrEmpty(OutputDeletedColumns)) {
            OutputDeletedColumns = string.Join(", ", context.Operation.Config.DeletedColumns.Select(column => "DestinationTable." + column.DestinationName + " AS " + column.StagingName));
            if (string.IsNullOrEmpty(OutputDeletedColumns)) {
                OutputDeletedColumns = "1";
            }
        }
        return OutputDeletedColumns;
    }

    /// <summary>
    /// Works like GetOutputDeletedColumns but uses InsertedColumns. It also falls back to "1" when
    /// that list is empty.
    /// </summary>
    public string GetOutputInsertedColumns(BulkOperationContext context) {
        if (string.IsNullOrEmpty(OutputInsertedColumns)) {
            OutputInsertedColumns = string.Join(", ", context.Operation.Config.InsertedColumns.Select(column => "DestinationTable." + column.DestinationName + " AS " + column.StagingName));
            if (string.IsNullOrEmpty(OutputInsertedColumns)) {
                OutputInsertedColumns = "1";
            }
        }
        return OutputInsertedColumns;
    }

    /// <summary>
    /// The result is cached after the first call. Later calls get the first call's columns whatever
    /// includeDeleted and includeInserted they pass.
    /// </summary>
    public string BuildTemporaryTableCreate(BulkOperationContext context, bool includeDeleted, bool includeInserted) {
        if (string.IsNullOrEmpty(TemporaryTableCreateSql)) {
            string sql = context.Operation.Config.UseClusteredTempTable ? CreateTableWithPrimaryKeySql : CreateTempTableSql;
            List<string> columns = new List<string>();
            columns.Add("[$action] VARCHAR(100) NULL");
            columns.Add("DRALAVEL_Index INT NULL");
            // If a side is requested but has no configured columns, a single placeholder INT
            // column stands in for it.
            if (includeDeleted && context.Operation.Config.DeletedColumns != null) {
                if (context.Operation.Config.DeletedColumns.Count > 0) {
                    columns.AddRange(context.Operation.Config.DeletedColumns.Select(column => column.StagingName + " " + column.Column.Schema));
                } else {
                    columns.Add("DRALAVEL_Deleted INT NULL");
                }
            }
            if (includeInserted && context.Operation.Config.InsertedColumns != null) {
                if (context.Operation.Config.InsertedColumns.Count > 0) {
                    columns.AddRange(context.Operation.Config.InsertedColumns.Select(column => column.StagingName + " " + column.Column.Schema));
                } else {
                    columns.Add("DRALAVEL_Inserted INT NULL");
                }
            }
            // The table-name placeholders stay in the text. WrapWithOutputQuery renames them to
            // the output-table placeholders.
            sql = sql.Replace("@(Model.TemporaryTableColumnCreate)", string.Join(", ", columns));
            TemporaryTableCreateSql = sql;
        }
        return TemporaryTableCreateSql;
    }

    /// <summary>
    /// Returns the drop template with its table placeholder unresolved. The caller names the table.
    /// </summary>
    public string GetDropTemporaryTableSql(BulkOperationContext context) {
        if (string.IsNullOrEmpty(DropTemporaryTableSql)) {
            DropTemporaryTableSql = DropTableSql;
        }
        return DropTemporaryTableSql;
    }

    /// <summary>
    /// Returns the select-all template for the output table. The Build methods fill in its name.
    /// </summary>
    public string GetSelectOutputSql(BulkOperationContext context) {
        if (string.IsNullOrEmpty(SelectOutputSql)) {
            SelectOutputSql = SelectOutputTableSql;
        }
        return SelectOutputSql;
    }

    /// <summary>
    /// Joins equality tests over all primary keys with AND, and caches the result separately per
    /// action type. For keys Id and TenantId it gives "DestinationTable.Id = StagingTable.Id AND
    /// DestinationTable.TenantId = StagingTable.TenantId".
    /// </summary>
    public string GetPrimaryKeyStagingJoin(BulkOperationContext context) {
        BulkOperationActionType actionType = context.Operation.ActionType;
        // The Insert join never applies key formulas. Update, Delete, Merge and Synchronize each
        // replace the staging side with their own formula when the mapping has one.
        if (actionType == BulkOperationActionType.Insert) {
            if (string.IsNullOrEmpty(PrimaryKeyStagingJoin)) {
                PrimaryKeyStagingJoin = string.Join(" AND ", context.Operation.Config.PrimaryKeys.Select(column => "DestinationTable." + column.DestinationName + " = StagingTable." + column.StagingName));
            }
            return PrimaryKeyStagingJoin;
        }
        if (actionType == BulkOperationActionType.Update) {
            if (string.IsNullOrEmpty(PrimaryKeyUpdateJoin)) {
                PrimaryKeyUpdateJoin = string.Join(" AND ", context.Operation.Config.PrimaryKeys.Select(column => column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.FormulaPrimaryKeyUpdateValue)
                    ? "DestinationTable." + column.DestinationName + " = " + column.Mapping.FormulaPrimaryKeyUpdateValue
                    : "DestinationTable." + column.DestinationName + " = StagingTable." + column.StagingName));
            }
            return PrimaryKeyUpdateJoin;
        }
        if (actionType == BulkOperationActionType.Delete) {
            if (string.IsNullOrEmpty(PrimaryKeyDeleteJoin)) {
                PrimaryKeyDeleteJoin = string.Join(" AND ", context.Operation.Config.PrimaryKeys.Select(column => column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.FormulaPrimaryKeyDeleteValue)
                    ? "DestinationTable." + column.DestinationName + " = " + column.Mapping.FormulaPrimaryKeyDeleteValue
                    : "DestinationTable." + column.DestinationName + " = StagingTable." + column.StagingName));
            }
            return PrimaryKeyDeleteJoin;
        }
        if (actionType == BulkOperationActionType.Merge) {
            if (string.IsNullOrEmpty(PrimaryKeyMergeJoin)) {
                PrimaryKeyMergeJoin = string.Join(" AND ", context.Operation.Config.PrimaryKeys.Select(column => column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.FormulaPrimaryKeyMergeValue)
                    ? "DestinationTable." + column.DestinationName + " = " + column.Mapping.FormulaPrimaryKeyMergeValue
                    : "DestinationTable." + column.DestinationName + " = StagingTable." + column.StagingName));
            }
            return PrimaryKeyMergeJoin;
        }
        if (actionType == BulkOperationActionType.Synchronize) {
            if (string.IsNullOrEmpty(PrimaryKeySynchronizeJoin)) {
                PrimaryKeySynchronizeJoin = string.Join(" AND ", context.Operation.Config.PrimaryKeys.Select(column => column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.FormulaPrimaryKeySynchronizeValue)
                    ? "DestinationTable." + column.DestinationName + " = " + column.Mapping.FormulaPrimaryKeySynchronizeValue
                    : "DestinationTable." + column.DestinationName + " = StagingTable." + column.StagingName));
            }
            return PrimaryKeySynchronizeJoin;
        }
        // Any action type other than the five handled above has no key join and throws.
        throw new Exception("Unsupported Action!!!");
    }

    /// <summary>
    /// Builds the select list that gives the staging table its columns. Ordinary columns are copied
    /// from the destination by quoted name, and index columns become constant zeros.
    /// </summary>
    public string GetTemporaryColumnCreateList(BulkOperationContext context) {
        int typeCode = 0;
        // DRALAVEL_Index becomes an int zero. A row-index column becomes a BIGINT zero when its
        // DefaultValue parses to 1, and an int zero otherwise.
        Func<ColumnMapping2, string> selectExpression = column => {
            if (column.StagingName == "DRALAVEL_Index") {
                return "0 AS DRALAVEL_Index";
            }
            if (!column.IsRowIndex) {
                return "\"" + column.ColumnName + "\" AS " + column.StagingName;
            }
            if (column.Column.DefaultValue != null && int.TryParse(column.Column.DefaultValue.ToString(), out typeCode) && typeCode == 1) {
                return "CAST(0 as BIGINT) AS " + column.StagingName;
            }
            return "0 AS " + column.StagingName;
        };
        // Delete stages only key columns, so its list is cached apart from the list used by every
        // other action.
        if (context.Operation.ActionType == BulkOperationActionType.Delete) {
            if (string.IsNullOrEmpty(InsertColumnCreateList)) {
                InsertColumnCreateList = string.Join(", ", context.Operation.Config.KeyStagingColumns.Select(selectExpression));
            }
            return InsertColumnCreateList;
        }
        if (string.IsNullOrEmpty(ColumnCreateList)) {
            ColumnCreateList = string.Join(", ", context.Operation.Config.StagingColumns.Select(selectExpression));
        }
        return ColumnCreateList;
    }

    /// <summary>
    /// Builds the SET list from UpdateColumns after removing columns ignored for the current
    /// action's update.
    /// </summary>
    public string GetUpdateSetStagingNames(BulkOperationContext context) {
        if (string.IsNullOrEmpty(UpdateSetStagingNames)) {
            UpdateSetStagingNames = string.Join(", ", context.Operation.Config.UpdateColumns.Where(column => {
                BulkOperationActionType actionType = context.Operation.ActionType;
                if (actionType == BulkOperationActionType.Update && (column.IsIgnoredOnUpdate || column.Mapping != null && column.Mapping.IgnoreOnUpdate)) {
                    return false;
                }
                if (actionType == BulkOperationActionType.Merge && (column.IsIgnoredOnMergeUpdate || column.Mapping != null && column.Mapping.IgnoreOnMergeUpdate)) {
                    return false;
                }
                if (actionType == BulkOperationActionType.Synchronize) {
                    return !column.IsIgnoredOnSynchronizeUpdate && (column.Mapping == null || !column.Mapping.IgnoreOnSynchronizeUpdate);
                }
                return true;
            }).Select(column => {
                // An IsNull formula keeps the destination value when the staged value is null. For
                // a column Name this gives "Name = COALESCE(StagingTable.Name,
                // DestinationTable.Name)". Otherwise a FormulaUpdateValue text is used as is, or
                // else the staged column is assigned directly.
                if (column.Mapping != null && column.Mapping.FormulaType == ColumnMappingFormulaType.IsNull) {
                    return column.DestinationName + " = COALESCE(StagingTable." + column.StagingName + ", DestinationTable." + column.DestinationName + ")";
                }
                if (column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.FormulaUpdateValue)) {
                    return column.DestinationName + " = " + column.Mapping.FormulaUpdateValue;
                }
                return column.DestinationName + " = StagingTable." + column.StagingName;
            }));
        }
        return UpdateSetStagingNames;
    }

    /// <summary>
    /// The public delegate can be replaced to change how BuildMultiRowSource applies a column's
    /// DefaultValue to a parameter. Its default is ProviderParameterSetters.SetNpgsqlDbType.
    /// </summary>
    public Action<DbParameter, object> ParameterValueSetter = new Action<DbParameter, object>(ProviderParameterSetters.SetNpgsqlDbType);
}
