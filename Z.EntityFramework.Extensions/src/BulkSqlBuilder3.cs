/*
 * Generates SQLite batch commands for bulk delete, insert, merge and update. Each Build method
 * turns a template into command text with one statement block per row from EndOrdinal through
 * StartOrdinal and creates that block's parameters. The matching Assign method then walks
 * context.RowIndex and fills those parameters by name. The table name and column lists are filled
 * once and kept in a Cached*Sql field, so the loop only replaces per-row placeholders such as the
 * key condition and the row-index parameter. Build and Assign must share the same ordinal range,
 * flags and column lists, because both derive parameter names with one formula. When audit or
 * output columns are on, extra SELECT statements tagged with $action and DRALAVEL_Index return
 * before and after images of each row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using Z.BulkOperations;

/// <summary>
/// Holds cached SQL for one configuration. Each Cached*Sql field is filled on the first Build call
/// and rebuilt only while empty, so later changes to the operation's config, flags or output
/// settings do not reach the command text while the cache is set.
/// </summary>
internal class BulkSqlBuilder3
{
    #region Constant

    /// <summary>
    /// Placeholders are written as @(Model.Name) and filled by plain string Replace, so any
    /// placeholder left unreplaced reaches the SQL as written. This SELECT reads current values
    /// before a change and tags them 'Deleted'; the Update and Merge builds reuse it as their
    /// before-image.
    /// </summary>
    internal const string DeleteOutputTemplate = "SELECT @(Model.DRALAVEL_Index) AS DRALAVEL_Index, \'Deleted\' AS \"$action\", @(Model.PreOutput) FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";
    /// <summary>
    /// Reads the row back by key after an UPDATE, so PostOutput shows the new values tagged
    /// 'Inserted'.
    /// </summary>
    internal const string InsertOutputTemplate = "SELECT @(Model.DRALAVEL_Index) AS DRALAVEL_Index, \'Inserted\' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";
    /// <summary>
    /// Used only for a plain insert with the bare-identity condition. last_insert_rowid() is
    /// SQLite's rowid of the latest insert on the connection, and PostOutputList supplies a bare
    /// staging name as its alias.
    /// </summary>
    internal const string IdentityOutputTemplate = "SELECT @(Model.DRALAVEL_Index) AS DRALAVEL_Index, \'Inserted\' AS \"$action\", last_insert_rowid() AS @(Model.PostOutput);";
    /// <summary>
    /// Reads the just-inserted row back by ROWID, so any list of output columns can be returned,
    /// not only the rowid value.
    /// </summary>
    internal const string RowIdOutputTemplate = "SELECT @(Model.DRALAVEL_Index) AS DRALAVEL_Index, \'Inserted\' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE ROWID = last_insert_rowid();";
    /// <summary>
    /// For insert-if-not-exists, the key match finds the row whether it already existed or was just
    /// added. changes() = 1 together with the ROWID test also catches the row this block inserted.
    /// </summary>
    internal const string MergeRowIdOutputTemplate = "SELECT @(Model.DRALAVEL_Index) AS DRALAVEL_Index, \'Inserted\' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE (@(Model.PrimaryKeyStagingJoinMerge)) OR (changes() = 1 AND ROWID = last_insert_rowid());";
    /// <summary>
    /// Same read-back for merge, but keyed by PrimaryKeyStagingJoin, the key condition the merge
    /// UPDATE and INSERT also use.
    /// </summary>
    internal const string JoinRowIdOutputTemplate = "SELECT @(Model.DRALAVEL_Index) AS DRALAVEL_Index, \'Inserted\' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE (@(Model.PrimaryKeyStagingJoin)) OR (changes() = 1 AND ROWID = last_insert_rowid());";

    internal const string InsertTemplate = "INSERT INTO @(Model.DestinationTableName) ( @(Model.InsertColumnNames) ) VALUES ( @(Model.InsertStagingNames) );";
    /// <summary>
    /// A SELECT without FROM yields one row. NOT EXISTS drops that row when a row with the same key
    /// is already in the table, so the INSERT adds zero or one row.
    /// </summary>
    internal const string InsertIfNotExistsTemplate = "INSERT INTO @(Model.DestinationTableName) ( @(Model.InsertColumnNames) ) SELECT @(Model.InsertStagingNames)\r\nWHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoinMerge));";
    /// <summary>
    /// Chosen when there are no insert columns. It has no InsertStagingNames placeholder, so the
    /// per-row replacement leaves it unchanged.
    /// </summary>
    internal const string InsertDefaultValuesTemplate = "INSERT INTO @(Model.DestinationTableName) DEFAULT VALUES;";
    /// <summary>
    /// The SET list and key condition are both per-row placeholders, filled inside the row loop of
    /// BuildUpdateCommand.
    /// </summary>
    internal const string UpdateTemplate = "UPDATE @(Model.DestinationTableName) SET @(Model.UpdateSetStagingNames) WHERE @(Model.PrimaryKeyStagingJoin);";
    internal const string DeleteTemplate = "DELETE FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";
    /// <summary>
    /// The UPDATE runs first and the guarded INSERT second. An existing key is updated and then
    /// blocks the insert; a missing key updates nothing and is inserted. Both statements use
    /// PrimaryKeyStagingJoin, unlike InsertIfNotExistsTemplate.
    /// </summary>
    internal const string UpdateInsertTemplate = "\r\nUPDATE @(Model.DestinationTableName) SET @(Model.UpdateSetStagingNames) WHERE @(Model.PrimaryKeyStagingJoin);\r\nINSERT INTO @(Model.DestinationTableName) ( @(Model.InsertColumnNames) ) SELECT @(Model.InsertStagingNames)\r\nWHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin));\r\n";

    #endregion


    #region Cache

    /// <summary>
    /// Use for <c>Delete</c>
    /// </summary>
    public string CachedDeleteSql;

    /// <summary>
    /// Use for <c>Insert</c>
    /// </summary>
    public string CachedInsertSql;

    /// <summary>
    /// Use for <c>Merge</c>
    /// </summary>
    public string CachedMergeSql;

    /// <summary>
    /// Use for <c>Update</c>
    /// </summary>
    public string CachedUpdateSql;

    /// <summary>
    /// Comma list of target column names filled by InsertColumnList. An empty list joins to an
    /// empty string, so it is recomputed on each call.
    /// </summary>
    public string CachedInsertColumns;
    public string CachedSourceColumns;
    /// <summary>
    /// Aliased DeletedColumns list, or "1", filled by OutputAliasList.
    /// </summary>
    public string CachedOutputAliases;
    /// <summary>
    /// PostOutputList rewrites this on each call. In the bare-identity case it returns early and
    /// leaves the field untouched.
    /// </summary>
    public string CachedPostOutputList;
    public string SpareCache1;
    public string SpareCache2;
    public string SpareCache3;
    /// <summary>
    /// MatchCondition keeps one cached condition per action type, in this field and the four
    /// condition fields after it.
    /// </summary>
    public string CachedJoinCondition;
    public string CachedDeleteCondition;
    public string CachedMergeCondition;
    public string CachedUpdateCondition;
    public string CachedSyncCondition;
    public string SpareCache4;
    public string SpareCache5;
    /// <summary>
    /// SET list built by UpdateSetClause, with UpdateIfNotNull and formula columns expanded.
    /// </summary>
    public string CachedUpdateSetClause;

    #endregion


    public void BuildDeleteCommand(BulkOperationContext context, DbCommand command)
    {
        var operation = context.Operation;

        // The command was never initialized
        if (string.IsNullOrEmpty(CachedDeleteSql))
        {
            var isPreOutput = operation.CollectAudit;
            var isPostOutput = operation.Config.OutputColumns.Count > 0;

            string sqlDelete;
            // The SELECT goes before the DELETE so that it still finds the row.
            if (isPreOutput)
                sqlDelete = DeleteOutputTemplate + DeleteTemplate;
            else
                sqlDelete = DeleteTemplate;

            // The table name is inserted as given, so it must already be valid SQL text, quoted if
            // needed.
            sqlDelete = sqlDelete.Replace("@(Model.DestinationTableName)", operation.Config.DestinationTableName);

            if (isPreOutput)
                sqlDelete = sqlDelete.Replace("@(Model.PreOutput)", OutputAliasList(context));
            else if (isPostOutput)
                sqlDelete = sqlDelete.Replace("@(Model.PostOutput)", PostOutputList(context));

            CachedDeleteSql = sqlDelete;
        }


        // With EndOrdinal 10 and StartOrdinal 12 this emits 3 blocks, and the row-index parameters
        // are @DRALAVEL_Index_0 to @DRALAVEL_Index_2.
        var sqlTemp = new StringBuilder();

        // Prepare a new loop
        for (int i = context.EndOrdinal; i <= context.StartOrdinal; i++)
        {
            // PrimaryKey
            var primaryKeys = operation.Config.PrimaryKeys;
            // Rebuilt for each row, since the condition names that row's own key parameters.
            var primaryKeyStagingJoinList = new List<string>();

            for (var j = 0; j < primaryKeys.Count; j++)
            {
                var pk = primaryKeys[j];
                // The name is prefix, _commandParameterPrefix, row token, "_", key position and
                // CommandParameterSuffix. The row token is the absolute ordinal when
                // _commandParameterAddRowIndex is set and is relative to EndOrdinal otherwise. For example,
                // i = 12 with EndOrdinal 10 and j = 1 gives the token "2_1", or "12_1" when the
                // flag is set.
                var parameterNameValue = "@pk_" + operation._commandParameterPrefix + (operation._commandParameterAddRowIndex ? i.ToString() : (i - context.EndOrdinal).ToString()) + "_" + j + operation.CommandParameterSuffix;

                var parameterValue = command.CreateParameter();
                parameterValue.ParameterName = parameterNameValue;
                // The DbType is cast from Column.DefaultValue. Size is set only when Column.Scale
                // is nonzero, so a zero Scale keeps the provider's default. The other Build loops
                // set types the same way.
                parameterValue.DbType = (DbType)pk.Column.DefaultValue;
                if (pk.Column.Scale != 0)
                    parameterValue.Size = pk.Column.Scale;
                command.Parameters.Add(parameterValue);

                // ColumnName goes on the left and this row's parameter on the right. A composite
                // key then joins as Id = @pk_0_0 AND Code = @pk_0_1.
                primaryKeyStagingJoinList.Add(pk.ColumnName + " = " + parameterNameValue);
            }

            var primaryKeyStagingJoin = string.Join(" AND ", primaryKeyStagingJoinList);


            // BulkColumnOrdinal
            var parameterValueBulkIndex = command.CreateParameter();
            // This name is always relative to EndOrdinal, whatever _commandParameterAddRowIndex says. The
            // Assign methods look it up by that same name and store the absolute ordinal i in it.
            parameterValueBulkIndex.ParameterName = "@DRALAVEL_Index_" + (i - context.EndOrdinal);
            // Typed Int32 because the Assign methods store the int ordinal i in it.
            parameterValueBulkIndex.DbType = DbType.Int32;
            command.Parameters.Add(parameterValueBulkIndex);


            // Other
            sqlTemp.AppendLine(CachedDeleteSql.Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyStagingJoin).Replace("@(Model.DRALAVEL_Index)", parameterValueBulkIndex.ParameterName));
        }

        // The whole batch becomes one CommandText, one block per line, replacing any earlier text.
        // Parameters are only added here, never cleared.
        command.CommandText = sqlTemp.ToString();
    }

    /// <summary>
    /// Builds one INSERT block per row. Each block gets value parameters for the insertable
    /// columns, key parameters when _insertIfNotExists is set, and a row-index parameter. When
    /// audit or output columns are on, an appended SELECT reads back the inserted row.
    /// </summary>
    public void BuildInsertCommand(BulkOperationContext context, DbCommand command)
    {
        var operation = context.Operation;

        // The command was never initialized
        if (string.IsNullOrEmpty(CachedInsertSql))
        {
            var isPreOutput = operation.CollectAudit;
            var isPostOutput = operation.Config.OutputColumns.Count > 0;

            // Template choice: _insertIfNotExists wins, then a plain INSERT when
            // Config.InsertColumns is non-empty, else DEFAULT VALUES.
            var tempSqlInsert = operation._insertIfNotExists
                                    ? InsertIfNotExistsTemplate
                                    : operation.Config.InsertColumns.Count > 0
                                        ? InsertTemplate
                                        : InsertDefaultValuesTemplate;

            // Bare-identity case: exactly one InsertedColumns entry, and its Column.IsNullable is
            // true. PostOutputList tests the same condition, so IdentityOutputTemplate here and
            // the bare staging name returned there go together.
            var isIdentity = operation.Config.InsertedColumns.Count == 1 && operation.Config.InsertedColumns[0].Column.IsNullable;

            // Without output, the INSERT stands alone. With output, insert-if-not-exists takes the
            // key-or-ROWID read-back, and a plain insert takes the identity or ROWID one.
            var sqlInsert = isPreOutput || isPostOutput
                ? operation._insertIfNotExists
                    ? tempSqlInsert + MergeRowIdOutputTemplate
                    : tempSqlInsert + (isIdentity ? IdentityOutputTemplate : RowIdOutputTemplate)
                : tempSqlInsert;


            // Fills the column list and table name once. The values list, the Merge key join and
            // the index stay as placeholders for the row loop.
            sqlInsert = sqlInsert.Replace("@(Model.InsertColumnNames)", InsertColumnList(context)).Replace("@(Model.PrimaryKeyStagingJoin)", !operation._insertIfNotExists ? "1 = 2" : MatchCondition(context)).Replace("@(Model.DestinationTableName)", operation.Config.DestinationTableName);

            if (isPreOutput)
                sqlInsert = sqlInsert.Replace("@(Model.PostOutput)", PostOutputList(context)).Replace("@(Model.IdentityColumn)", operation.Config.Table.Identity.Name);
            else if (isPostOutput)
                sqlInsert = sqlInsert.Replace("@(Model.PostOutput)", PostOutputList(context));

            CachedInsertSql = sqlInsert;
        }


        var sqlTemp = new StringBuilder();

        // Prepare a new loop
        for (int i = context.EndOrdinal; i <= context.StartOrdinal; i++)
        {
            var sqlParameterParameterValueList = new List<string>();
            // Stays empty unless _insertIfNotExists is set. Only InsertIfNotExistsTemplate and
            // MergeRowIdOutputTemplate use the placeholder it fills.
            string sqlParameterPrimaryKeyJoin = "";

            // BulkMapping
            var insertColumns = InsertableColumns(operation);
            // InsertableColumns is evaluated again for each row, while the column names were fixed
            // in CachedInsertColumns at the first build. The two line up only while it returns the
            // same list.
            for (var j = 0; j < insertColumns.Count; j++)
            {
                var colMap = insertColumns[j];
                // Must match AssignInsertParameters exactly, because Assign finds the parameter by
                // this name. With an empty prefix and suffix and the flag off, batch row 1 and
                // column 2 give @1_2.
                var parameterNameValue = "@" + operation._commandParameterPrefix + (operation._commandParameterAddRowIndex ? i.ToString() : (i - context.EndOrdinal).ToString()) + "_" + j + operation.CommandParameterSuffix;

                var parameterValue = command.CreateParameter();
                parameterValue.ParameterName = parameterNameValue;
                parameterValue.DbType = (DbType)colMap.Column.DefaultValue;
                if (colMap.Column.Scale != 0)
                    parameterValue.Size = colMap.Column.Scale;
                command.Parameters.Add(parameterValue);

                // Values are listed in InsertableColumns order, the same order InsertColumnList
                // used for the column names.
                sqlParameterParameterValueList.Add(parameterNameValue);
            }


            // PrimaryKey
            if (operation._insertIfNotExists)
            {
                var sqlParameterParameterValueListMerge = new List<string>();
                var primaryKeys = operation.Config.PrimaryKeys;

                for (var j = 0; j < primaryKeys.Count; j++)
                {
                    var colMap = primaryKeys[j];
                    // Key parameters carry the pk_ mark, so they cannot collide with the value
                    // parameters of the same row.
                    var parameterNameValue = "@pk_" + operation._commandParameterPrefix + (operation._commandParameterAddRowIndex ? i.ToString() : (i - context.EndOrdinal).ToString()) + "_" + j + operation.CommandParameterSuffix;

                    var parameterValue = command.CreateParameter();
                    parameterValue.ParameterName = parameterNameValue;
                    parameterValue.DbType = (DbType)colMap.Column.DefaultValue;
                    if (colMap.Column.Scale != 0)
                        parameterValue.Size = colMap.Column.Scale;
                    command.Parameters.Add(parameterValue);

                    sqlParameterParameterValueListMerge.Add(colMap.ColumnName + " = " + parameterNameValue);
                }

                sqlParameterPrimaryKeyJoin = string.Join(" AND ", sqlParameterParameterValueListMerge);
            }

            // BulkOperationColumnOrdinal
            var parameterValueBulkIndex = command.CreateParameter();
            parameterValueBulkIndex.ParameterName = "@DRALAVEL_Index_" + (i - context.EndOrdinal);
            parameterValueBulkIndex.DbType = DbType.Int32;
            command.Parameters.Add(parameterValueBulkIndex);

            // string
            string sqlParameterInsert = string.Join(", ", sqlParameterParameterValueList);

            // Other
            sqlTemp.AppendLine(CachedInsertSql.Replace("@(Model.InsertStagingNames)", sqlParameterInsert).Replace("@(Model.PrimaryKeyStagingJoinMerge)", sqlParameterPrimaryKeyJoin).Replace("@(Model.DRALAVEL_Index)", parameterValueBulkIndex.ParameterName));
        }

        command.CommandText = sqlTemp.ToString();
    }


    public void BuildMergeCommand(BulkOperationContext context, DbCommand command)
    {
        var operation = context.Operation;

        // The command was never initialized
        if (string.IsNullOrEmpty(CachedMergeSql))
        {
            var isPreOutput = operation.CollectAudit;
            var isPostOutput = operation.Config.OutputColumns.Count > 0;

            string sqlMerge;
            // With audit, the before-image SELECT comes first and the read-back last. For a new
            // key the 'Deleted' SELECT returns no row, and the 'Inserted' one returns the added
            // row.
            if (isPreOutput)
                sqlMerge = DeleteOutputTemplate + UpdateInsertTemplate + JoinRowIdOutputTemplate;
            else if (isPostOutput)
                sqlMerge = UpdateInsertTemplate + JoinRowIdOutputTemplate;
            else
                sqlMerge = UpdateInsertTemplate;

            if (isPreOutput)
                sqlMerge = sqlMerge.Replace("@(Model.PreOutput)", OutputAliasList(context)).Replace("@(Model.PostOutput)", PostOutputList(context));
            else if (isPostOutput)
                sqlMerge = sqlMerge.Replace("@(Model.PostOutput)", PostOutputList(context));

            // The table name and column list are fixed here; the values, SET list, key join and
            // index are filled per row.
            sqlMerge = sqlMerge.Replace("@(Model.InsertColumnNames)", InsertColumnList(context)).Replace("@(Model.DestinationTableName)", operation.Config.DestinationTableName);

            CachedMergeSql = sqlMerge;
        }


        var sqlTemp = new StringBuilder();

        // Prepare a new loop
        for (int i = context.EndOrdinal; i <= context.StartOrdinal; i++)
        {
            var sqlParameterParameterValueList = new List<string>();
            var sqlParameterUpdateStagingList = new List<string>();
            var sqlParameterPrimaryKeyList = new List<string>();
            string sqlParameterPrimaryKeyJoin;

            // BulkMapping
            var insertColumns = InsertableColumns(operation);
            for (var j = 0; j < insertColumns.Count; j++)
            {
                var colMap = insertColumns[j];
                // With an empty prefix and suffix and the flag off, batch row 0 and column 1 give
                // @i_0_1.
                var parameterNameValue = "@i_" + operation._commandParameterPrefix + (operation._commandParameterAddRowIndex ? i.ToString() : (i - context.EndOrdinal).ToString()) + "_" + j + operation.CommandParameterSuffix;

                var parameterValue = command.CreateParameter();
                parameterValue.ParameterName = parameterNameValue;
                parameterValue.DbType = (DbType)colMap.Column.DefaultValue;
                if (colMap.Column.Scale != 0)
                    parameterValue.Size = colMap.Column.Scale;
                command.Parameters.Add(parameterValue);

                sqlParameterParameterValueList.Add(parameterNameValue);
            }

            string sqlParameterInsert = string.Join(", ", sqlParameterParameterValueList);


            // BulkMapping
            var updateColumns = operation.Config.UpdateColumns;
            for (var j = 0; j < updateColumns.Count; j++)
            {
                var colMap = updateColumns[j];
                // The same position gives @u_0_1, distinct from the insert parameter for that
                // column.
                var parameterNameValue = "@u_" + operation._commandParameterPrefix + (operation._commandParameterAddRowIndex ? i.ToString() : (i - context.EndOrdinal).ToString()) + "_" + j + operation.CommandParameterSuffix;

                var parameterValue = command.CreateParameter();
                parameterValue.ParameterName = parameterNameValue;
                parameterValue.DbType = (DbType)colMap.Column.DefaultValue;
                if (colMap.Column.Scale != 0)
                    parameterValue.Size = colMap.Column.Scale;
                command.Parameters.Add(parameterValue);

                // SET entries here are plain column = parameter; the UpdateIfNotNull CASE form is
                // built only in BuildUpdateCommand.
                sqlParameterUpdateStagingList.Add(colMap.ColumnName + " = " + parameterNameValue);
            }

            string sqlParameterUpdate = string.Join(", ", sqlParameterUpdateStagingList);


            // PrimaryKey
            var primaryKeys = operation.Config.PrimaryKeys;
            for (var j = 0; j < primaryKeys.Count; j++)
            {
                var colMap = primaryKeys[j];
                var parameterNameValue = "@pk_" + operation._commandParameterPrefix + (operation._commandParameterAddRowIndex ? i.ToString() : (i - context.EndOrdinal).ToString()) + "_" + j + operation.CommandParameterSuffix;

                var parameterValue = command.CreateParameter();
                parameterValue.ParameterName = parameterNameValue;
                parameterValue.DbType = (DbType)colMap.Column.DefaultValue;
                if (colMap.Column.Scale != 0)
                    parameterValue.Size = colMap.Column.Scale;
                command.Parameters.Add(parameterValue);

                sqlParameterPrimaryKeyList.Add(colMap.ColumnName + " = " + parameterNameValue);
            }

            sqlParameterPrimaryKeyJoin = string.Join(" AND ", sqlParameterPrimaryKeyList);


            // BulkColumnOrdinal
            var parameterValueBulkIndex = command.CreateParameter();
            parameterValueBulkIndex.ParameterName = "@DRALAVEL_Index_" + (i - context.EndOrdinal);
            parameterValueBulkIndex.DbType = DbType.Int32;
            command.Parameters.Add(parameterValueBulkIndex);


            // Replace changes every occurrence, so PrimaryKeyStagingJoin is filled in each
            // statement of the block that uses it: the before-image, UPDATE, NOT EXISTS and
            // read-back.
            sqlTemp.AppendLine(CachedMergeSql.Replace("@(Model.InsertStagingNames)", sqlParameterInsert).Replace("@(Model.UpdateSetStagingNames)", sqlParameterUpdate).Replace("@(Model.PrimaryKeyStagingJoin)", sqlParameterPrimaryKeyJoin).Replace("@(Model.DRALAVEL_Index)", parameterValueBulkIndex.ParameterName));
        }

        command.CommandText = sqlTemp.ToString();
    }

    /// <summary>
    /// Builds one UPDATE block per row, keyed by the primary key. With audit on, the block is
    /// framed by before- and after-image SELECTs; with only output columns set, it is followed by
    /// the after-image.
    /// </summary>
    public void BuildUpdateCommand(BulkOperationContext context, DbCommand command)
    {
        var operation = context.Operation;

        // The command was never initialized
        if (string.IsNullOrEmpty(CachedUpdateSql))
        {
            var isPreOutput = operation.CollectAudit;
            var isPostOutput = operation.Config.OutputColumns.Count > 0;

            string sqlUpdate;
            if (isPreOutput)
                sqlUpdate = DeleteOutputTemplate + UpdateTemplate + InsertOutputTemplate;
            else if (isPostOutput)
                sqlUpdate = UpdateTemplate + InsertOutputTemplate;
            else
                sqlUpdate = UpdateTemplate;

            sqlUpdate = sqlUpdate.Replace("@(Model.DestinationTableName)", operation.Config.DestinationTableName);

            if (isPreOutput)
                sqlUpdate = sqlUpdate.Replace("@(Model.PreOutput)", OutputAliasList(context)).Replace("@(Model.PostOutput)", PostOutputList(context));
            else if (isPostOutput)
                sqlUpdate = sqlUpdate.Replace("@(Model.PostOutput)", PostOutputList(context));

            CachedUpdateSql = sqlUpdate;
        }


        var sqlTemp = new StringBuilder();

        // Prepare a new loop
        for (int i = context.EndOrdinal; i <= context.StartOrdinal; i++)
        {
            var sqlParameterUpdateStagingList = new List<string>();
            var sqlParameterPrimaryKeyList = new List<string>();
            string sqlParameterPrimaryKeyJoin;


            // UpdateableColumns
            var updateColumns = operation.Config.UpdateColumns;
            for (var j = 0; j < updateColumns.Count; j++)
            {
                var colMap = updateColumns[j];
                // Update value parameters use the bare @ form with no letter mark, as the insert
                // ones do. AssignUpdateParameters rebuilds them with this exact formula.
                var parameterNameValue = "@" + operation._commandParameterPrefix + (operation._commandParameterAddRowIndex ? i.ToString() : (i - context.EndOrdinal).ToString()) + "_" + j + operation.CommandParameterSuffix;

                var parameterValue = command.CreateParameter();
                parameterValue.ParameterName = parameterNameValue;
                parameterValue.DbType = (DbType)colMap.Column.DefaultValue;
                if (colMap.Column.Scale != 0)
                    parameterValue.Size = colMap.Column.Scale;
                command.Parameters.Add(parameterValue);

                // For UpdateIfNotNull, a null value keeps the current column. With parameter @0_0
                // the entry reads Col = CASE WHEN @0_0 IS NULL THEN Col ELSE @0_0 END.
                if (colMap.Mapping != null && colMap.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
                    sqlParameterUpdateStagingList.Add(colMap.ColumnName + " = CASE WHEN " + parameterNameValue + " IS NULL THEN " + colMap.ColumnName + " ELSE " + parameterNameValue + " END");
                else
                    sqlParameterUpdateStagingList.Add(colMap.ColumnName + " = " + parameterNameValue);
            }

            string sqlParameterUpdate = string.Join(", ", sqlParameterUpdateStagingList);


            // PrimaryKey
            var primaryKeys = operation.Config.PrimaryKeys;
            for (int j = 0; j < primaryKeys.Count; j++)
            {
                var colMap = primaryKeys[j];
                var parameterNameValue = "@pk_" + operation._commandParameterPrefix + (operation._commandParameterAddRowIndex ? i.ToString() : (i - context.EndOrdinal).ToString()) + "_" + j + operation.CommandParameterSuffix;

                var parameterValue = command.CreateParameter();
                parameterValue.ParameterName = parameterNameValue;
                parameterValue.DbType = (DbType)colMap.Column.DefaultValue;
                if (colMap.Column.Scale != 0)
                    parameterValue.Size = colMap.Column.Scale;
                command.Parameters.Add(parameterValue);

                sqlParameterPrimaryKeyList.Add(colMap.ColumnName + " = " + parameterNameValue);
            }

            sqlParameterPrimaryKeyJoin = string.Join(" AND ", sqlParameterPrimaryKeyList);


            // BulkColumnOrdinal
            var parameterValueBulkIndex = command.CreateParameter();
            parameterValueBulkIndex.ParameterName = "@DRALAVEL_Index_" + (i - context.EndOrdinal);
            parameterValueBulkIndex.DbType = DbType.Int32;
            command.Parameters.Add(parameterValueBulkIndex);


            // Other
            sqlTemp.AppendLine(CachedUpdateSql.Replace("@(Model.UpdateSetStagingNames)", sqlParameterUpdate).Replace("@(Model.PrimaryKeyStagingJoin)", sqlParameterPrimaryKeyJoin).Replace("@(Model.DRALAVEL_Index)", parameterValueBulkIndex.ParameterName));
        }

        command.CommandText = sqlTemp.ToString();
    }


    /// <summary>
    /// Fills the parameters BuildDeleteCommand created. It must run after that Build call with the
    /// same EndOrdinal, StartOrdinal, prefix, suffix and row-index flag, because each lookup by
    /// name expects that parameter to exist.
    /// </summary>
    public void AssignDeleteParameters(BulkOperationContext context, DbCommand command)
    {
        var operation = context.Operation;
        var primaryKeys = operation.Config.PrimaryKeys;

        // Prepare a new loop
        for (int i = context.EndOrdinal; i <= context.StartOrdinal; i++)
        {
            // Advanced once per ordinal, so RowIndex must sit just before the batch's first row on
            // entry; it ends on the batch's last row.
            context.RowIndex.MoveNext();

            // PrimaryKey
            for (int j = 0; j < primaryKeys.Count; j++)
            {
                var pk = primaryKeys[j];
                var parameterNameValue = "@pk_" + operation._commandParameterPrefix + (operation._commandParameterAddRowIndex ? i.ToString() : (i - context.EndOrdinal).ToString()) + "_" + j + operation.CommandParameterSuffix;
                var pkValue = context.RowIndex.GetValue(pk.Source);
                // A null source value becomes DBNull.Value, which ADO.NET sends as SQL NULL.
                command.Parameters[parameterNameValue].Value = pkValue ?? DBNull.Value;
            }

            // BulkColumnOrdinal
            command.Parameters["@DRALAVEL_Index_" + (i - context.EndOrdinal)].Value = i;
        }
    }

    /// <summary>
    /// Fills the value parameters in InsertableColumns order and, only with _insertIfNotExists, the
    /// key parameters. The index parameter is set before the early continue, so every row gets it.
    /// </summary>
    public void AssignInsertParameters(BulkOperationContext context, DbCommand command)
    {
        var operation = context.Operation;
        var originalValues = InsertableColumns(operation);
        var primaryKeys = operation.Config.PrimaryKeys;

        // Prepare a new loop
        for (int i = context.EndOrdinal; i <= context.StartOrdinal; i++)
        {
            context.RowIndex.MoveNext();

            // BulkMapping
            for (int j = 0; j < originalValues.Count; j++)
            {
                var colMap = originalValues[j];
                var parameterNameValue = "@" + operation._commandParameterPrefix + (operation._commandParameterAddRowIndex ? i.ToString() : (i - context.EndOrdinal).ToString()) + "_" + j + operation.CommandParameterSuffix;
                var objValue = context.RowIndex.GetValue(colMap.Source);
                command.Parameters[parameterNameValue].Value = objValue ?? DBNull.Value;
            }

            // BulkColumnOrdinal
            command.Parameters["@DRALAVEL_Index_" + (i - context.EndOrdinal)].Value = i;

            // Key parameters exist only when BuildInsertCommand created them under
            // _insertIfNotExists, so the lookup is skipped otherwise.
            if (!operation._insertIfNotExists)
                continue;

            // PrimaryKey
            for (int j = 0; j < primaryKeys.Count; j++)
            {
                var pk = primaryKeys[j];
                var parameterNameValue = "@pk_" + operation._commandParameterPrefix + (operation._commandParameterAddRowIndex ? i.ToString() : (i - context.EndOrdinal).ToString()) + "_" + j + operation.CommandParameterSuffix;
                var pkValue = context.RowIndex.GetValue(pk.Source);
                command.Parameters[parameterNameValue].Value = pkValue ?? DBNull.Value;
            }
        }
    }

    public void AssignMergeParameters(BulkOperationContext context, DbCommand command)
    {
        var operation = context.Operation;
        var originalValues = InsertableColumns(operation);
        var updatedValues = operation.Config.UpdateColumns;
        var primaryKeys = operation.Config.PrimaryKeys;

        // Prepare a new loop
        for (int i = context.EndOrdinal; i <= context.StartOrdinal; i++)
        {
            context.RowIndex.MoveNext();

            // BulkMapping
            for (int j = 0; j < originalValues.Count; j++)
            {
                var colMap = originalValues[j];
                var parameterNameValue = "@i_" + operation._commandParameterPrefix + (operation._commandParameterAddRowIndex ? i.ToString() : (i - context.EndOrdinal).ToString()) + "_" + j + operation.CommandParameterSuffix;
                var objValue = context.RowIndex.GetValue(colMap.Source);
                command.Parameters[parameterNameValue].Value = objValue ?? DBNull.Value;
            }

            // BulkMapping
            for (int j = 0; j < updatedValues.Count; j++)
            {
                var colMap = updatedValues[j];
                var parameterNameValue = "@u_" + operation._commandParameterPrefix + (operation._commandParameterAddRowIndex ? i.ToString() : (i - context.EndOrdinal).ToString()) + "_" + j + operation.CommandParameterSuffix;
                var objValue = context.RowIndex.GetValue(colMap.Source);
                command.Parameters[parameterNameValue].Value = objValue ?? DBNull.Value;
            }

            // PrimaryKey; a synchronize records the keys in the reference table that
            // PrepareSynchronize made, so that SynchronizeAfter deletes only the rows missing here.
            var reference = operation.ActionType == BulkOperationActionType.Synchronize ? ((DataTable)context.LockHandle).NewRow() : null;
            for (int j = 0; j < primaryKeys.Count; j++)
            {
                var pk = primaryKeys[j];
                var parameterNameValue = "@pk_" + operation._commandParameterPrefix + (operation._commandParameterAddRowIndex ? i.ToString() : (i - context.EndOrdinal).ToString()) + "_" + j + operation.CommandParameterSuffix;
                var pkValue = context.RowIndex.GetValue(pk.Source);
                command.Parameters[parameterNameValue].Value = pkValue ?? DBNull.Value;
                // Key values are stored under DestinationName, so the DataTable needs a column
                // with each such name.
                if (reference != null)
                    reference[pk.DestinationName] = pkValue ?? DBNull.Value;
            }

            // The row is added only after every key column is set; NewRow by itself does not
            // attach it to the table.
            if (reference != null)
                reference.Table.Rows.Add(reference);

            // BulkColumnOrdinal
            command.Parameters["@DRALAVEL_Index_" + (i - context.EndOrdinal)].Value = i;
        }
    }

    public void AssignUpdateParameters(BulkOperationContext context, DbCommand command)
    {
        var operation = context.Operation;
        var updatedValues = operation.Config.UpdateColumns;
        var primaryKeys = operation.Config.PrimaryKeys;

        // Prepare a new loop
        for (int i = context.EndOrdinal; i <= context.StartOrdinal; i++)
        {
            context.RowIndex.MoveNext();

            // UpdateableColumns
            for (int j = 0; j < updatedValues.Count; j++)
            {
                var colMap = updatedValues[j];
                var parameterNameValue = "@" + operation._commandParameterPrefix + (operation._commandParameterAddRowIndex ? i.ToString() : (i - context.EndOrdinal).ToString()) + "_" + j + operation.CommandParameterSuffix;
                var objValue = context.RowIndex.GetValue(colMap.Source);
                command.Parameters[parameterNameValue].Value = objValue ?? DBNull.Value;
            }

            // PrimaryKey
            for (int j = 0; j < primaryKeys.Count; j++)
            {
                var pk = primaryKeys[j];
                var parameterNameValue = "@pk_" + operation._commandParameterPrefix + (operation._commandParameterAddRowIndex ? i.ToString() : (i - context.EndOrdinal).ToString()) + "_" + j + operation.CommandParameterSuffix;
                var pkValue = context.RowIndex.GetValue(pk.Source);
                command.Parameters[parameterNameValue].Value = pkValue ?? DBNull.Value;
            }

            // BulkColumnOrdinal
            command.Parameters["@DRALAVEL_Index_" + (i - context.EndOrdinal)].Value = i;
        }
    }

    /// <summary>
    /// The columns an INSERT writes: all insertable ones (the key too) when the operation keeps its
    /// identity, else the insert columns. The column list and the value parameters both take them,
    /// so their order matches.
    /// </summary>
    private static List<ColumnMapping2> InsertableColumns(BulkOperation operation)
    {
        // Each action reads its own keep-identity flag: Merge reads _mergeKeepIdentity,
        // Synchronize reads _synchronizeKeepIdentity and Insert reads _insertKeepIdentity. Delete
        // and Update always get false.
        var keepIdentity = (operation.ActionType == BulkOperationActionType.Merge && operation._mergeKeepIdentity)
                           || (operation.ActionType == BulkOperationActionType.Synchronize && operation._synchronizeKeepIdentity)
                           || (operation.ActionType == BulkOperationActionType.Insert && operation._insertKeepIdentity);

        // For example, an Insert with _insertKeepIdentity set gets AllInsertColumns, while a Merge
        // with only _insertKeepIdentity set gets InsertColumns.
        return keepIdentity ? operation.Config.AllInsertColumns : operation.Config.InsertColumns;
    }

    /// <summary>
    /// Join of the target column names used in the INSERT column list.
    /// </summary>
    public string InsertColumnList(BulkOperationContext context)
    {
        // Cached on the first non-empty result. InsertableColumns depends on the action type, so
        // the cached list fits only the action it was built for.
        if (string.IsNullOrEmpty(CachedInsertColumns))
        {
            CachedInsertColumns = string.Join(", ", InsertableColumns(context.Operation).Select(x => x.ColumnName));
        }

        return CachedInsertColumns;
    }

    /// <summary>
    /// Lists, in InsertableColumns order, each column's FormulaInsertValue when it has one and its
    /// StagingName otherwise. It is cached the same way as InsertColumnList.
    /// </summary>
    public string SourceColumnList(BulkOperationContext context)
    {
        if (string.IsNullOrEmpty(CachedSourceColumns))
        {
            CachedSourceColumns = string.Join(", ",
                                              InsertableColumns(context.Operation).Select(
                                                  x =>
                                                  x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.FormulaInsertValue) ? x.Mapping.FormulaInsertValue : x.StagingName));
        }

        return CachedSourceColumns;
    }

    public string OutputAliasList(BulkOperationContext context)
    {
        if (string.IsNullOrEmpty(CachedOutputAliases))
        {
            // Each DeletedColumns entry becomes Column AS Staging for the before-image SELECT.
            CachedOutputAliases = string.Join(", ", context.Operation.Config.DeletedColumns.Select(x => x.ColumnName + " AS " + x.StagingName));

            // Falls back to "1" so the SELECT list stays valid when DeletedColumns is empty. This
            // non-empty value is then cached.
            if (string.IsNullOrEmpty(CachedOutputAliases))
                CachedOutputAliases = "1";
        }

        return CachedOutputAliases;
    }

    /// <summary>
    /// Returns the after-image SELECT list. In the plain-insert identity case it is a bare staging
    /// name that follows last_insert_rowid() AS; otherwise it is Column AS Staging for each
    /// InsertedColumns entry.
    /// </summary>
    public string PostOutputList(BulkOperationContext context)
    {
        var operation = context.Operation;
        var postOutputColumns = operation.Config.InsertedColumns;

        var isIdentity = postOutputColumns.Count == 1 && postOutputColumns[0].Column.IsNullable;
        var isInsertIdentity = operation.ActionType == BulkOperationActionType.Insert && isIdentity;

        // For example, an Insert with one nullable inserted column whose staging name is S and
        // _insertIfNotExists off returns S, and IdentityOutputTemplate then reads
        // last_insert_rowid() AS S.
        if (isInsertIdentity && !operation._insertIfNotExists)
        {
            return postOutputColumns[0].StagingName;
        }

        CachedPostOutputList = string.Join(", ", postOutputColumns.Select(x => x.ColumnName + " AS " + x.StagingName));

        // The same "1" fallback keeps the SELECT list valid when there are no inserted columns.
        if (string.IsNullOrEmpty(CachedPostOutputList))
            CachedPostOutputList = "1";

        return CachedPostOutputList;
    }

    /// <summary>
    /// Builds DestinationTable.col = StagingTable.staging for each key column, joined with AND. The
    /// text fits only SQL that aliases the two tables by those names. Every handled action except
    /// Insert lets a per-column formula replace the staging side, and each action keeps its own
    /// cache.
    /// </summary>
    public string MatchCondition(BulkOperationContext context)
    {
        var operation = context.Operation;
        var primaryKeys = operation.Config.PrimaryKeys;

        if (operation.ActionType == BulkOperationActionType.Insert)
        {
            if (string.IsNullOrEmpty(CachedJoinCondition))
            {
                CachedJoinCondition = string.Join(" AND ", primaryKeys.Select(x => "DestinationTable." + x.ColumnName + " = StagingTable." + x.StagingName));
            }

            return CachedJoinCondition;
        }

        if (operation.ActionType == BulkOperationActionType.Update)
        {
            if (string.IsNullOrEmpty(CachedUpdateCondition))
            {
                // A FormulaPrimaryKeyUpdateValue replaces the staging side as given, for example
                // DestinationTable.Id = followed by the formula text.
                CachedUpdateCondition = string.Join(" AND ", primaryKeys.Select(x => x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.FormulaPrimaryKeyUpdateValue)
                                                                                     ? "DestinationTable." + x.ColumnName + " = " + x.Mapping.FormulaPrimaryKeyUpdateValue
                                                                                     : "DestinationTable." + x.ColumnName + " = StagingTable." + x.StagingName));
            }

            return CachedUpdateCondition;
        }

        if (operation.ActionType == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(CachedDeleteCondition))
            {
                CachedDeleteCondition = string.Join(" AND ", primaryKeys.Select(x => x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.FormulaPrimaryKeyDeleteValue)
                                                                                     ? "DestinationTable." + x.ColumnName + " = " + x.Mapping.FormulaPrimaryKeyDeleteValue
                                                                                     : "DestinationTable." + x.ColumnName + " = StagingTable." + x.StagingName));
            }

            return CachedDeleteCondition;
        }

        if (operation.ActionType == BulkOperationActionType.Merge)
        {
            if (string.IsNullOrEmpty(CachedMergeCondition))
            {
                CachedMergeCondition = string.Join(" AND ", primaryKeys.Select(x => x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.FormulaPrimaryKeyMergeValue)
                                                                                    ? "DestinationTable." + x.ColumnName + " = " + x.Mapping.FormulaPrimaryKeyMergeValue
                                                                                    : "DestinationTable." + x.ColumnName + " = StagingTable." + x.StagingName));
            }

            return CachedMergeCondition;
        }

        if (operation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (string.IsNullOrEmpty(CachedSyncCondition))
            {
                CachedSyncCondition = string.Join(" AND ", primaryKeys.Select(x => x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.FormulaPrimaryKeySynchronizeValue)
                                                                                   ? "DestinationTable." + x.ColumnName + " = " + x.Mapping.FormulaPrimaryKeySynchronizeValue
                                                                                   : "DestinationTable." + x.ColumnName + " = StagingTable." + x.StagingName));
            }

            return CachedSyncCondition;
        }

        // Reached for any ActionType other than the five handled above.
        throw new Exception("Unsupported Action!!!");
    }

    /// <summary>
    /// Builds the SET list against DestinationTable and StagingTable aliases. UpdateIfNotNull is
    /// tested first, so it wins over a formula: ISNULL keeps the destination value when the staging
    /// one is NULL. Otherwise FormulaUpdateValue is used when present, and the plain staging column
    /// when not. The result is cached after the first non-empty build.
    /// </summary>
    public string UpdateSetClause(BulkOperationContext context)
    {
        if (string.IsNullOrEmpty(CachedUpdateSetClause))
        {
            CachedUpdateSetClause = string.Join(", ", context.Operation.Config.UpdateColumns.Select(x =>
                x.Mapping != null && x.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull
                    ? x.ColumnName + " = ISNULL(StagingTable." + x.StagingName + ", DestinationTable." + x.ColumnName + ")"
                    : x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.FormulaUpdateValue)
                        ? x.ColumnName + " = " + x.Mapping.FormulaUpdateValue
                        : x.ColumnName + " = StagingTable." + x.StagingName));
        }

        return CachedUpdateSetClause;
    }
}
