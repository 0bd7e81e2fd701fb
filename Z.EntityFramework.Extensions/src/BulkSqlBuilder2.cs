/*
 * Builds colon-parameter SQL commands with array binding for bulk delete, insert, upsert and
 * update, then fills their parameters with one array per column for a batch of rows. Each Prepare
 * method renames the shared column mappings to P_<index>, builds its SQL from a template once and
 * caches it in a field, and creates named input parameters plus optional output parameters. The
 * Bind methods then look those parameters up by name and fill them from the rows between the
 * context's ordinals, setting Config.BatchCount. Later steps read that count:
 * BindArrayOutputParameters sizes its arrays from it, and CommandExecutor.ExecuteBatch uses it for
 * array execution. A Prepare call must therefore come before the matching Bind call on the same
 * command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Z.BulkOperations;
using Z.BulkOperations.Internal;
using System.Data.Common;
using System.Reflection;
using System.Data;

internal class BulkSqlBuilder2
{
    /// <summary>
    /// Called for every parameter this class creates, with either a column's DefaultValue or
    /// ParameterDbType as the second argument; assign a different setter to change how parameter
    /// types are set.
    /// </summary>
    public Action<DbParameter, object> BindParameterAction = ProviderParameterSetters.SetOracleDataAccessDbType;

    /// <summary>
    /// Templates hold literal @(Model.Name) tokens that are swapped in with string.Replace;
    /// @(Model.DestinationTableName) is left in the cached text and replaced on every Prepare call.
    /// </summary>
    internal const string DeleteByKeyTemplate = "DELETE FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin)";
    internal const string InsertReturningTemplate = "INSERT  INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames)) VALUES(@(Model.ParameterNames)) RETURNING @(Model.ReturningName)";
    internal const string InsertTemplate = "INSERT  INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames)) VALUES(@(Model.ParameterNames))";
    internal const string InsertDefaultReturningTemplate = "INSERT  INTO @(Model.DestinationTableName) (@(Model.FirstColumn)) VALUES (default) RETURNING @(Model.ReturningName)";
    internal const string InsertDefaultTemplate = "INSERT  INTO @(Model.DestinationTableName) (@(Model.FirstColumn)) VALUES (default)";
    internal const string UpdateReturningTemplate = "UPDATE @(Model.DestinationTableName) SET @(Model.UpdateSetNameAndParameter) WHERE @(Model.PrimaryKeyStagingJoin) RETURNING @(Model.ReturningName)";
    internal const string UpdateTemplate = "UPDATE @(Model.DestinationTableName) SET @(Model.UpdateSetNameAndParameter) WHERE @(Model.PrimaryKeyStagingJoin)";

    internal const string UpdateReturningWithInsertTemplate = "UPDATE @(Model.DestinationTableName) SET @(Model.UpdateSetNameAndParameter) WHERE @(Model.PrimaryKeyStagingJoin) RETURNING @(Model.ReturningName)\r\n--INSERT  INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames)) VALUES(@(Model.ParameterNames)) RETURNING @(Model.ReturningName)";
    internal const string UpdateWithInsertTemplate = "UPDATE @(Model.DestinationTableName) SET @(Model.UpdateSetNameAndParameter) WHERE @(Model.PrimaryKeyStagingJoin) RETURNING @(Model.ReturningName)\r\n--INSERT  INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames)) VALUES(@(Model.ParameterNames))";

    /// <summary>
    /// Each Prepare method fills its own field on the first call, when the field is null or empty,
    /// and reuses the text afterwards, so the text follows the mappings seen on that first call.
    /// </summary>
    public string DeleteCommandText;
    public string InsertCommandText;
    public string UpsertCommandText;
    public string UpdateCommandText;
    public string MergeCommandText;
    public string SynchronizeCommandText;
    public string SynchronizeUpdateCommandText;
    public string SynchronizeInsertCommandText;

    /// <summary>
    /// Turns the batch's rows into column-wise arrays, so each parameter holds one value per row
    /// for array execution.
    /// </summary>
    public void BindArrayParameters(BulkOperationContext context, DbCommand command, List<ColumnMapping2> columns)
    {
        // DRALAVEL_INDEX never gets a parameter in BindParameters, so looking it up by name here would
        // fail.
        columns = columns.Where(c => c.StagingName != "DRALAVEL_INDEX").ToList();

        // One list per column, filled in row order, so the same position in every list refers to
        // the same row.
        Dictionary<ColumnMapping2, List<object>> values = new Dictionary<ColumnMapping2, List<object>>();

        foreach (var mapping in columns)
        {
            values.Add(mapping, new List<object>());
        }

        int i = 0;

        // Walks ordinals EndOrdinal through StartOrdinal inclusive; for example EndOrdinal 10 and
        // StartOrdinal 14 give 5 rows and i = 5, while EndOrdinal greater than StartOrdinal gives
        // no rows and BatchCount 0.
        for (int j = context.EndOrdinal; j <= context.StartOrdinal; j++)
        {
            // Moves to the row of this ordinal.
            context.RowIndex.MoveNext();

            foreach (ColumnMapping2 property in columns)
            {
                object value = context.RowIndex.GetValue(property.Source);

                // DBNull from the source becomes a plain null inside the array.
                if (value == DBNull.Value)
                {
                    values[property].Add(null);
                }
                else
                {
                    values[property].Add(value);
                }
            }

            i++;
        }

        foreach (ColumnMapping2 property in columns)
        {
            // Looks up the parameter that BindParameters created during the matching Prepare call,
            // so Prepare must run first on this command.
            string parameterName = ParameterNamePrefix + property.StagingName;

            // Binding Each By Indexed Position
            command.Parameters[parameterName].Value = values[property].ToArray();
        }

        // BatchCount is read by BindArrayOutputParameters to size the output arrays and by
        // CommandExecutor.ExecuteBatch to choose array execution.
        context.Operation.Config.BatchCount = i;
    }

    /// <summary>
    /// Used for the names of parameters that are created and looked up; the SQL fragments below
    /// write ':' directly, so both agree only while this stays ":".
    /// </summary>
    public string ParameterNamePrefix = ":";
    public int ParameterDbType = 112;
    public string ParameterNameOutput = "ZZZOUTPUT_";

    public string ParameterNameIsUpdated = "ZZZ_IS_UPDATED";

    /// <summary>
    /// Creates one named input parameter per column, ':' plus its staging name, and turns on
    /// binding by name for the command.
    /// </summary>
    public void BindParameters(BulkOperationContext context, DbCommand command, List<ColumnMapping2> columns)
    {
        ProviderType provider = context.Operation.Provider;

        // For these providers the command is a wrapper, so the parameters go on the inner command
        // that CommandHelper returns.
        if (provider == ProviderType.HibernatingRhinosAppenderOracle || provider == ProviderType.HibernatingRhinosAppenderOracleManaged || provider == ProviderType.HibernatingRhinosAppenderOracleDevArt)
        {
            command = CommandHelper.GetInnerCommand(command);
        }

        // A custom provider can supply its own bind-by-name setter; otherwise reflection needs the
        // command type to expose BindByName or PassParametersByName.
        if (context.Operation.CustomProvider != null && context.Operation.CustomProvider.SetBindByName != null)
        {
            context.Operation.CustomProvider.SetBindByName.Invoke(command, true);
        }
        else
        {
            // With binding by name, the parameter order does not have to follow the order of the
            // names in the SQL text.
            PropertyInfo bindByName = command.GetType().GetPropertyCore("BindByName") ?? command.GetType().GetPropertyCore("PassParametersByName");
            bindByName.SetValue(command, true, null);
        }

        foreach (ColumnMapping2 property in columns)
        {
            // This leaves the method entirely, so any columns listed after DRALAVEL_INDEX get no
            // parameter.
            if (property.StagingName == "DRALAVEL_INDEX")
            {
                return;
            }

            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = ParameterNamePrefix + property.StagingName;
            // The column's Scale is used as the parameter Size, and its DefaultValue is passed to
            // BindParameterAction.
            parameter.Size = property.Column.Scale;
            BindParameterAction(parameter, property.Column.DefaultValue);
            command.Parameters.Add(parameter);
        }
    }

    /// <summary>
    /// Adds one output parameter per output column, named :ZZZOUTPUT_0, :ZZZOUTPUT_1 and so on,
    /// matching the INTO list that ReturningClause writes.
    /// </summary>
    public void AddOutputParameters(BulkOperationContext context, DbCommand command, bool isBulkAddOrMerge = false)
    {
        for (int i = 0; i < context.Operation.Config.OutputColumns.Count; i++)
        {
            ColumnMapping2 property = context.Operation.Config.OutputColumns[i];

            DbParameter parameter = command.CreateParameter();
            string parameterName = ParameterNameOutput + i;

            parameter.ParameterName = ParameterNamePrefix + parameterName;
            parameter.Size = property.Column.Scale;

            parameter.Direction = ParameterDirection.Output;

            BindParameterAction(parameter, property.Column.DefaultValue);

            command.Parameters.Add(parameter);
        }

        // Merge and upsert also receive :ZZZ_IS_UPDATED, the target for the extra '1' that
        // ReturningClause adds when isMerge is true.
        if (isBulkAddOrMerge)
        {
            string parameterName = ParameterNameIsUpdated;
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = ParameterNamePrefix + parameterName;
            parameter.Direction = ParameterDirection.Output;
            BindParameterAction(parameter, ParameterDbType);
            command.Parameters.Add(parameter);
        }
    }

    public void PrepareDeleteCommand(BulkOperationContext context, DbCommand command)
    {
        // Renames every column except DRALAVEL_INDEX to P_<index in AllColumns>, e.g. the column at
        // index 3 becomes P_3. This gives short parameter names that stay unique across update and
        // key columns, and it must happen before the SQL text and parameters are built.
        for (int i = 0; i < context.Operation.Config.AllMappings.Count; i++)
        {
            if (context.Operation.Config.AllMappings[i].StagingName != "DRALAVEL_INDEX")
            {
                context.Operation.Config.AllMappings[i].StagingName = "P_" + i;
            }
        }

        // The WHERE clause is built once from the primary keys; only those keys get parameters,
        // since the DELETE references nothing else.
        if (string.IsNullOrEmpty(DeleteCommandText))
        {
            string sql = DeleteByKeyTemplate;

            sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", PrimaryKeyStagingJoin(context));

            DeleteCommandText = sql;
        }

        BindParameters(context, command, context.Operation.Config.PrimaryKeys);

        // The table name is substituted on every call, so the cached text can serve any
        // DestinationTableName.
        command.CommandText = DeleteCommandText.Replace("@(Model.DestinationTableName)", context.Operation.Config.DestinationTableName);
    }

    public void PrepareInsertCommand(BulkOperationContext context, DbCommand command)
    {
        // Same P_<index> renaming as in PrepareDeleteCommand, so the cached SQL and the new
        // parameter names agree.
        for (int i = 0; i < context.Operation.Config.AllMappings.Count; i++)
        {
            if (context.Operation.Config.AllMappings[i].StagingName != "DRALAVEL_INDEX")
            {
                context.Operation.Config.AllMappings[i].StagingName = "P_" + i;
            }
        }

        if (string.IsNullOrEmpty(InsertCommandText))
        {
            BulkOperation operation = context.Operation;
            // A RETURNING clause is needed when audit data is collected or any output column is
            // requested.
            bool executeIncludeType = operation.CollectAudit || operation.Config.OutputColumns.Count > 0;

            string sql;

            // With no insert columns, the default-values form inserts a single row using the
            // identity column, or else the first table column.
            if (operation.Config.InsertColumns.Count > 0)
            {
                sql = executeIncludeType ? InsertReturningTemplate : InsertTemplate;
            }
            else
            {
                sql = executeIncludeType ? InsertDefaultReturningTemplate : InsertDefaultTemplate;
                // For example, with no insert columns and no outputs the text becomes INSERT INTO
                // T (X) VALUES (default), where X is that column's TypeName.
                ColumnInfo firstColumn = context.Operation.Config.Table.Identity ?? context.Operation.Config.Table.Columns[0];
                sql = sql.Replace("@(Model.FirstColumn)", firstColumn.TypeName);
            }

            // Both lists are filtered by IsInsertColumn in the same order, so names and parameters
            // line up; in the default-values templates these tokens do not occur and the calls
            // change nothing.
            sql = sql.Replace("@(Model.InsertColumnNames)", InsertColumnNames(context)).Replace("@(Model.ParameterNames)", ParameterNames(context));

            if (executeIncludeType)
            {
                sql = sql.Replace("@(Model.ReturningName)", ReturningClause(context, false));
            }

            InsertCommandText = sql;
        }

        // Parameters are created for every insert column, including ones IsInsertColumn filters
        // out of the SQL.
        BindParameters(context, command, context.Operation.Config.InsertColumns);
        AddOutputParameters(context, command, false);

        command.CommandText = InsertCommandText.Replace("@(Model.DestinationTableName)", context.Operation.Config.DestinationTableName);
    }

    public void PrepareUpsertCommand(BulkOperationContext context, DbCommand command)
    {
        // Same P_<index> renaming as in PrepareDeleteCommand; it must run before the SQL text and
        // parameters are built.
        for (int i = 0; i < context.Operation.Config.AllMappings.Count; i++)
        {
            if (context.Operation.Config.AllMappings[i].StagingName != "DRALAVEL_INDEX")
            {
                context.Operation.Config.AllMappings[i].StagingName = "P_" + i;
            }
        }

        if (string.IsNullOrEmpty(UpsertCommandText))
        {
            bool executeIncludeType = context.Operation.CollectAudit || context.Operation.Config.OutputColumns.Count > 0;

            string sql = executeIncludeType ? UpdateReturningWithInsertTemplate : UpdateWithInsertTemplate;

            sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", PrimaryKeyStagingJoin(context));
            sql = sql.Replace("@(Model.UpdateSetNameAndParameter)", UpdateSetNameAndParameter(context));
            sql = sql.Replace("@(Model.InsertColumnNames)", InsertColumnNames(context)).Replace("@(Model.ParameterNames)", ParameterNames(context));
            // Both branches pass isMerge = true, so the clause ends with the extra '1 INTO
            // :ZZZ_IS_UPDATED' pair, matching the parameter that AddOutputParameters adds below.
            if (executeIncludeType)
            {
                sql = sql.Replace("@(Model.ReturningName)", ReturningClause(context, true)).Replace("@(Model.ArrayBindingInitialize)", ArrayBindingInitialize(context));
            }
            else
            {
                sql = sql.Replace("@(Model.ReturningName)", ReturningClause(context, true));
            }

            UpsertCommandText = sql;
        }

        // Update columns and primary keys each go through BindParameters, and :ZZZ_IS_UPDATED is
        // added as an output.
        BindParameters(context, command, context.Operation.Config.UpdateColumns);
        BindParameters(context, command, context.Operation.Config.PrimaryKeys);
        AddOutputParameters(context, command, true);

        command.CommandText = UpsertCommandText.Replace("@(Model.DestinationTableName)", context.Operation.Config.DestinationTableName);
    }

    public void PrepareUpdateCommand(BulkOperationContext context, DbCommand command)
    {
        // Same P_<index> renaming as in PrepareDeleteCommand, so the SET and WHERE parameter names
        // match the parameters created below.
        for (int i = 0; i < context.Operation.Config.AllMappings.Count; i++)
        {
            if (context.Operation.Config.AllMappings[i].StagingName != "DRALAVEL_INDEX")
            {
                context.Operation.Config.AllMappings[i].StagingName = "P_" + i;
            }
        }

        if (string.IsNullOrEmpty(UpdateCommandText))
        {
            BulkOperation operation = context.Operation;
            // Same rule as for insert: the RETURNING form is used only when audit data is
            // collected or output columns exist.
            bool executeIncludeType = operation.CollectAudit || operation.Config.OutputColumns.Count > 0;

            string sql = executeIncludeType ? UpdateReturningTemplate : UpdateTemplate;

            sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", PrimaryKeyStagingJoin(context));
            sql = sql.Replace("@(Model.UpdateSetNameAndParameter)", UpdateSetNameAndParameter(context));
            if (executeIncludeType)
            {
                sql = sql.Replace("@(Model.ReturningName)", ReturningClause(context, false)).Replace("@(Model.ArrayBindingInitialize)", ArrayBindingInitialize(context));
            }

            UpdateCommandText = sql;
        }

        // Both update columns and keys get parameters, since the SET list uses the first and the
        // WHERE clause the second.
        BindParameters(context, command, context.Operation.Config.UpdateColumns);
        BindParameters(context, command, context.Operation.Config.PrimaryKeys);
        AddOutputParameters(context, command, false);

        command.CommandText = UpdateCommandText.Replace("@(Model.DestinationTableName)", context.Operation.Config.DestinationTableName);
    }

    /// <summary>
    /// Gives every output parameter an array of BatchCount DBNull slots, so the provider can write
    /// one returned value per row; BindArrayParameters must have set BatchCount first.
    /// </summary>
    public void BindArrayOutputParameters(BulkOperationContext context, DbCommand command, bool isBulkAddOrMerge = false)
    {
        for (int i = 0; i < context.Operation.Config.OutputColumns.Count; i++)
        {
            string parameterName = ParameterNamePrefix + ParameterNameOutput + i;
            DbParameter parameter = command.Parameters[parameterName];

            // ArrayBindSize is set only when the provider's parameter type has that property,
            // found by reflection.
            PropertyInfo arrayBindSize = parameter.GetType().GetPropertyCore("ArrayBindSize");

            if (arrayBindSize != null)
            {
                // ToArray runs at once, so the captured i is the current column; for example
                // BatchCount 3 and Scale 22 give {22, 22, 22}.
                arrayBindSize.SetValue(parameter, Enumerable.Range(0, context.Operation.Config.BatchCount).Select(n => context.Operation.Config.OutputColumns[i].Column.Scale).ToArray(), null);
            }

            var value = new object[context.Operation.Config.BatchCount];

            for (int j = 0; j < value.Length; j++)
            {
                value[j] = DBNull.Value;
            }

            // Direction switches from Output to InputOutput now that the parameter carries a value
            // array.
            parameter.Direction = ParameterDirection.InputOutput;

            command.Parameters[parameterName].Value = value;
        }

        // The :ZZZ_IS_UPDATED parameter gets the same BatchCount-long DBNull array, one slot per
        // row.
        if (isBulkAddOrMerge)
        {
            string parameterName = ParameterNameIsUpdated;

            var isUpdatedParameter = command.Parameters[ParameterNamePrefix + parameterName];
            isUpdatedParameter.Direction = ParameterDirection.InputOutput;

            var value = new object[context.Operation.Config.BatchCount];

            for (int j = 0; j < value.Length; j++)
            {
                value[j] = DBNull.Value;
            }

            isUpdatedParameter.Value = value;
        }
    }

    /// <summary>
    /// Delete needs only the key arrays, matching the key parameters that PrepareDeleteCommand
    /// created.
    /// </summary>
    public void BindDeleteArrayParameters(BulkOperationContext context, DbCommand command)
    {
        BindArrayParameters(context, command, context.Operation.Config.PrimaryKeys);
    }

    public void BindInsertArrayParameters(BulkOperationContext context, DbCommand command)
    {
        BindArrayParameters(context, command, context.Operation.Config.InsertColumns);
        BindArrayOutputParameters(context, command, false);
    }

    public void BindMergeArrayParameters(BulkOperationContext context, DbCommand command)
    {
        // Union drops duplicate mappings and keeps update columns first, so a key that is also an
        // update column is bound once.
        List<ColumnMapping2> columns = context.Operation.Config.UpdateColumns.Union(context.Operation.Config.PrimaryKeys).ToList();

        BindArrayParameters(context, command, columns);

        BindArrayOutputParameters(context, command, true);
    }

    public void BindUpsertArrayParameters(BulkOperationContext context, DbCommand command)
    {
        // Same column set as merge, with :ZZZ_IS_UPDATED also sized for the batch.
        List<ColumnMapping2> columns = context.Operation.Config.UpdateColumns.Union(context.Operation.Config.PrimaryKeys).ToList();

        BindArrayParameters(context, command, columns);

        BindArrayOutputParameters(context, command, true);
    }

    /// <summary>
    /// For output columns ID and VERSION this returns "ID, VERSION INTO :ZZZOUTPUT_0,
    /// :ZZZOUTPUT_1"; with isMerge it returns "ID, VERSION, 1 INTO :ZZZOUTPUT_0, :ZZZOUTPUT_1,
    /// :ZZZ_IS_UPDATED".
    /// </summary>
    public string ReturningClause(BulkOperationContext context, bool isMerge = false)
    {
        List<ColumnMapping2> outputColumns = context.Operation.Config.OutputColumns;

        List<String> insert = outputColumns.Select(p => p.ColumnName).ToList();

        List<String> into = outputColumns.Select((p, i) => ":" + ParameterNameOutput + i).ToList();

        if (isMerge)
        {
            insert.Add("1");
            into.Add(":" + ParameterNameIsUpdated);
        }

        var pk = "INTO " + string.Join(", ", into);
        return string.Join(", ", insert) + " " + pk;
    }

    /// <summary>
    /// For each output column whose DefaultValue converts to 107, emits ":ZZZOUTPUT_i := 0;"; any
    /// other column contributes an empty string, and the results are joined with newlines.
    /// </summary>
    public string ArrayBindingInitialize(BulkOperationContext context)
    {
        List<String> defaultValueKeyStatements = context.Operation.Config.OutputColumns.Select((p, i) =>
                 Convert.ToInt32(p.Column.DefaultValue) == 107 ? ":" + ParameterNameOutput + i + " := 0;" : "").ToList();

        return string.Join(Environment.NewLine, defaultValueKeyStatements);
    }

    /// <summary>
    /// For example, insert columns NAME and PRICE give "NAME, PRICE", while ParameterNames gives
    /// ":P_1, :P_3" in the same order.
    /// </summary>
    public string InsertColumnNames(BulkOperationContext context)
    {
        IEnumerable<String> insertColumnNames = context.Operation.Config.InsertColumns
            .Where(p => IsInsertColumn(context, p))
            .Select(p => p.ColumnName);

        return string.Join(", ", insertColumnNames);
    }

    public string ParameterNames(BulkOperationContext context)
    {
        IEnumerable<String> insertParameters = context.Operation.Config.InsertColumns.Where(p => IsInsertColumn(context, p)).Select(p => ":" + p.StagingName);
        return string.Join(", ", insertParameters);
    }

    /// <summary>
    /// For example, keys ID (P_0) and TENANT (P_2) give "ID = :P_0 AND TENANT = :P_2"; no keys give
    /// an empty string.
    /// </summary>
    public string PrimaryKeyStagingJoin(BulkOperationContext context)
    {
        IEnumerable<String> conditions = context.Operation.Config.PrimaryKeys.Select(p => p.ColumnName + " = :" + p.StagingName);
        return string.Join(" AND ", conditions);
    }

    /// <summary>
    /// Joins kept update columns as "NAME = :P_1, PRICE = :P_3"; the filter depends on the
    /// operation's ActionType.
    /// </summary>
    public string UpdateSetNameAndParameter(BulkOperationContext context)
    {
        IEnumerable<String> conditions = context.Operation.Config.UpdateColumns.Where(p => IsUpdateColumn(context, p)).Select(p => p.ColumnName + " = :" + p.StagingName);
        return string.Join(", ", conditions);
    }

    /// <summary>
    /// Only Insert, Merge and Synchronize have ignore flags checked here; any other action type
    /// keeps every column.
    /// </summary>
    static bool IsInsertColumn(BulkOperationContext context, ColumnMapping2 column)
    {
        BulkOperationActionType actionType = context.Operation.ActionType;

        if (actionType == BulkOperationActionType.Insert && (column.IsIgnoredOnInsert || column.Mapping != null && column.Mapping.IgnoreOnInsert))
        {
            return false;
        }

        if (actionType == BulkOperationActionType.Merge && (column.IsIgnoredOnMergeInsert || column.Mapping != null && column.Mapping.IgnoreOnMergeInsert))
        {
            return false;
        }

        // For Synchronize the decision is final here: the column is kept unless a flag on the
        // column or on its mapping excludes it.
        if (actionType == BulkOperationActionType.Synchronize)
        {
            if (column.IsIgnoredOnSynchronizeInsert)
            {
                return false;
            }

            return column.Mapping == null || !column.Mapping.IgnoreOnSynchronizeInsert;
        }

        return true;
    }

    /// <summary>
    /// Mirrors IsInsertColumn for the update side: only Update, Merge and Synchronize check ignore
    /// flags, and any other action type keeps every column.
    /// </summary>
    static bool IsUpdateColumn(BulkOperationContext context, ColumnMapping2 column)
    {
        BulkOperationActionType actionType = context.Operation.ActionType;

        if (actionType == BulkOperationActionType.Update && (column.IsIgnoredOnUpdate || column.Mapping != null && column.Mapping.IgnoreOnUpdate))
        {
            return false;
        }

        if (actionType == BulkOperationActionType.Merge && (column.IsIgnoredOnMergeUpdate || column.Mapping != null && column.Mapping.IgnoreOnMergeUpdate))
        {
            return false;
        }

        if (actionType == BulkOperationActionType.Synchronize)
        {
            if (column.IsIgnoredOnSynchronizeUpdate)
            {
                return false;
            }

            return column.Mapping == null || !column.Mapping.IgnoreOnSynchronizeUpdate;
        }

        return true;
    }
}
