/*
 * Builds SQL Server command text and parameters for bulk insert, update, delete, merge and
 * synchronize operations by replacing @(Model.X) placeholders in string templates. Each Build*
 * method assembles its statement once into a Cached*Sql field. The staging source, destination
 * name and output-table names stay as placeholders in that cached text and are filled on every
 * call, because the row range changes per batch. Build* methods add typed SqlParameters to the
 * command, and the Bind* methods must run afterwards on the same command, rebuilding the same
 * names to set values. Temporary-table and cleanup builders append to CommandText, so their call
 * order sets the statement order.
 */
using System;
using System.Data.Linq;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Linq.Mapping;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using Z.BulkOperations;
using Z.BulkOperations.Internal;

/// <summary>
/// The string fields below act as per-instance memo caches and are never cleared, so whatever the
/// first context produced is reused by every later call on this instance.
/// </summary>
internal class BulkSqlBuilder4
{
    /// <summary>
    /// Wraps a statement that writes explicit values into an identity column, with
    /// IdentityInsertOff as the closing half; the destination-name placeholder is left for the
    /// final replacement each Build* method does per call.
    /// </summary>
    internal const string IdentityInsertOn = "SET IDENTITY_INSERT @(Model.DestinationTableName) ON;";
    internal const string IdentityInsertOff = "SET IDENTITY_INSERT @(Model.DestinationTableName) OFF;";
    /// <summary>
    /// LINQ to SQL external mapping document for one table and one type; GetEntityMapping fills the
    /// table name, the entity type's full name and one Column element per staging column.
    /// </summary>
    internal const string XmlMappingTemplate = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n<Database Name=\"QuaroRix\" xmlns=\"http://schemas.microsoft.com/linqtosql/mapping/2007\">\r\n\t<Table Name=\"@(Model.DestinationTableName)\" Member=\"@(Model.EntityType)\">\r\n\t\t<Type Name=\"@(Model.EntityType)\">\r\n\t\t\t@(Model.ColumnMappings)\r\n\t\t</Type>\r\n\t</Table>\r\n</Database>";
    /// <summary>
    /// A plain SELECT has no INSERTED pseudo-table, so callers rewrite "INSERTED." to
    /// "DestinationTable." before using this template. DRALAVEL_Index ties each result row back to its
    /// source row.
    /// </summary>
    internal const string InsertSelectOutputTemplate = "\r\nSELECT  @(Model.Action) AS [$action],\r\n\t\tStagingTable.DRALAVEL_Index,\r\n\t\t@(Model.Output)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n;";
    /// <summary>
    /// Deletes at most BatchSize destination rows whose key has no match among the staging rows.
    /// The doubled FROM is the T-SQL form that deletes through the DestinationTable alias, so the
    /// NOT EXISTS subquery can refer to that alias.
    /// </summary>
    internal const string DeleteNotMatchedTemplate = "DELETE TOP (@(Model.BatchSize)) FROM DestinationTable\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n;";
    /// <summary>
    /// Output form: every deleted row is reported with action 'DELETE' and index -1, and
    /// WrapWithOutputTable turns @(Model.OutputTable) into an INTO clause or removes it.
    /// </summary>
    internal const string DeleteNotMatchedOutputTemplate = "DELETE TOP (@(Model.BatchSize)) FROM DestinationTable\r\nOUTPUT\r\n    'DELETE' AS [$action],\r\n    -1 AS DRALAVEL_Index,\r\n    @(Model.OutputDeleted)\r\n@(Model.OutputTable)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n;";
    /// <summary>
    /// Subset form: the added EXISTS keeps the delete to destination rows whose subset-key columns
    /// appear in the staging rows, so destination rows outside that subset stay untouched.
    /// </summary>
    internal const string DeleteNotMatchedSubsetTemplate = "DELETE TOP (@(Model.BatchSize)) FROM DestinationTable\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\nAND EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoinSubset))\r\n;";
    internal const string DeleteNotMatchedOutputSubsetTemplate = "DELETE TOP (@(Model.BatchSize)) FROM DestinationTable\r\nOUTPUT\r\n    'DELETE' AS [$action],\r\n    -1 AS DRALAVEL_Index,\r\n    @(Model.OutputDeleted)\r\n@(Model.OutputTable)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\nAND EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoinSubset))\r\n;";
    /// <summary>
    /// Returns, without deleting, the same rows that DeleteNotMatchedTemplate would remove. It uses
    /// -1 as DRALAVEL_Index because a deleted row has no source row.
    /// </summary>
    internal const string SelectDeletedTemplate = "SELECT\r\n    'DELETE' AS [$action],\r\n    -1 AS DRALAVEL_Index,\r\n    @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n;";
    /// <summary>
    /// Subset form of SelectDeletedTemplate, with the same extra EXISTS restriction as
    /// DeleteNotMatchedSubsetTemplate.
    /// </summary>
    internal const string SelectDeletedSubsetTemplate = "SELECT\r\n    'DELETE' AS [$action],\r\n    -1 AS DRALAVEL_Index,\r\n    @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\nAND EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoinSubset))\r\n;";
    /// <summary>
    /// The row-number and concurrency placeholders become extra AND terms after WHEN MATCHED;
    /// either may be replaced with an empty string, which leaves plain WHEN MATCHED THEN.
    /// </summary>
    internal const string MergeDeleteTemplate = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\n    DELETE\r\n;";
    internal const string MergeDeleteOutputTemplate = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\n    DELETE\r\nOUTPUT\r\n    $action,\r\n    StagingTable.DRALAVEL_Index,\r\n    @(Model.OutputDeleted)\r\n@(Model.OutputTable)\r\n;";
    /// <summary>
    /// @(Model.NotMatchedAnd) sits directly after NOT MATCHED with no space, because
    /// GetRowNumberFilter returns either an empty string or text that starts with " AND".
    /// </summary>
    internal const string MergeInsertTemplate = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\n;";
    internal const string MergeInsertOutputTemplate = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\nOUTPUT\r\n    $action,\r\n    StagingTable.DRALAVEL_Index,\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n;";
    /// <summary>
    /// ON 1 = 2 never matches, so every staging row is inserted. MERGE is used instead of INSERT
    /// because only MERGE's OUTPUT may reference source columns such as StagingTable.DRALAVEL_Index.
    /// </summary>
    internal const string MergeInsertDefaultTemplate = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON 1 = 2\r\nWHEN NOT MATCHED THEN\r\n    INSERT DEFAULT VALUES\r\n;";
    internal const string MergeInsertDefaultOutputTemplate = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON 1 = 2\r\nWHEN NOT MATCHED THEN\r\n    INSERT DEFAULT VALUES\r\nOUTPUT\r\n    $action,\r\n    StagingTable.DRALAVEL_Index,\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n;";
    /// <summary>
    /// SET list comes from GetUpdateSetClause, and each entry assigns a destination column from the
    /// staging row or a formula.
    /// </summary>
    internal const string MergeUpdateTemplate = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\n;";
    /// <summary>
    /// The OUTPUT list gives deleted (old) values before inserted (new) values, after $action and
    /// the index; BuildTemporaryTableCreate lays out the output table in the same order so OUTPUT
    /// INTO lines up column by column.
    /// </summary>
    internal const string MergeUpdateOutputTemplate = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\nOUTPUT\r\n    $action,\r\n    StagingTable.DRALAVEL_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n;";
    internal const string MergeWhenTemplate = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n@Model.WhenMatched\r\n@Model.WhenNotMatched\r\n;";
    internal const string WhenMatchedUpdateClause = "WHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\nUPDATE\r\nSET     @(Model.UpdateSetStagingNames)";
    internal const string WhenNotMatchedInsertClause = "WHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\nINSERT ( @(Model.InsertColumnNames) )\r\nVALUES ( @(Model.InsertStagingNames) )";
    internal const string MergeWhenOutputTemplate = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n@Model.WhenMatched\r\n@Model.WhenNotMatched\r\nOUTPUT\r\n    $action,\r\n    StagingTable.DRALAVEL_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n;";
    internal const string MergeWhenNotMatchedTemplate = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n@Model.WhenNotMatched\r\n;";
    /// <summary>
    /// Used by BuildSynchronize when output is wanted but there are no update columns: the leading
    /// SELECT reports every staging row that already has a destination row as 'UPDATE' with current
    /// destination values, then the MERGE only inserts unmatched rows and outputs them.
    /// </summary>
    internal const string UpdateSelectMergeTemplate = "\r\nSELECT \r\n    'UPDATE' AS [$action],\r\n    StagingTable.DRALAVEL_Index,\r\n    @(Model.OutputInsertedSelect)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin);\r\n\r\nMERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n@Model.WhenNotMatched\r\nOUTPUT\r\n    $action,\r\n    StagingTable.DRALAVEL_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n;";
    /// <summary>
    /// After replacement the table variable is named "@" followed by the temporary table name;
    /// SELECT * INTO then creates the temporary table with the variable's column layout and no
    /// rows.
    /// </summary>
    internal const string TemporaryTableVariableTemplate = "DECLARE @@(Model.TemporaryTableName) TABLE ( @(Model.TemporaryTableColumnCreate) ); SELECT * INTO @(Model.TemporaryTableName) FROM @@(Model.TemporaryTableName);";
    /// <summary>
    /// TOP 0 copies the selected columns' types from the destination without copying any rows.
    /// </summary>
    internal const string TemporaryTableSelectIntoTemplate = "SELECT TOP 0 @(Model.TemporaryColumnNames) INTO @(Model.TemporaryTableName) FROM @(Model.DestinationTableName);";
    internal const string CreateTemporaryTableTemplate = "CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) );";
    /// <summary>
    /// Adds a clustered primary key on DRALAVEL_Index; the constraint name uses
    /// TemporaryTableNamePK, which callers set to the table name with dots removed.
    /// </summary>
    internal const string CreateTemporaryTablePkTemplate = "CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) CONSTRAINT PK_@(Model.TemporaryTableNamePK) PRIMARY KEY CLUSTERED ( DRALAVEL_Index ASC) );";
    internal const string SelectOutputTableTemplate = "SELECT * FROM @(Model.OutputTableName);";
    internal const string DropTemporaryTableTemplate = "DROP TABLE @(Model.TemporaryTableName);";
    internal const string DeleteTemporaryTableTemplate = "DELETE FROM @(Model.TemporaryTableName);";
    /// <summary>
    /// Both bounds are inclusive and are parameters, set by BindIndexParameters for one batch or by
    /// BindFullRangeParameters for the whole table.
    /// </summary>
    internal const string SelectIndexRangeTemplate = "SELECT * FROM @(Model.TemporaryTableName)\r\nWHERE DRALAVEL_Index >= @(Model.IndexStart) AND DRALAVEL_Index <= @(Model.IndexEnd)";
    /// <summary>
    /// Numbers the rows of each key in descending DRALAVEL_Index order, so the last row given for a key
    /// gets ZZZ_Row_Number 1. Conditions on "ZZZ_Row_Number = 1" then apply only that row.
    /// </summary>
    internal const string RowNumberStagingTemplate = "SELECT *, ROW_NUMBER() OVER ( PARTITION BY @(Model.PrimaryKeysName) ORDER BY DRALAVEL_Index DESC ) AS ZZZ_Row_Number FROM \r\n(@(Model.StagingTableTemplate))  AS StagingTable\r\n";
    /// <summary>
    /// Joins the output table (A) back to the destination (B), so full inserted values can be read
    /// when the OUTPUT clause only carried the SelectOutputColumns.
    /// </summary>
    internal const string SelectInsertedJoinTemplate = "SELECT *, @(Model.OutputInserted) FROM @(Model.OutputTableName) AS A\r\nINNER JOIN @(Model.DestinationTableName) AS B ON  @(Model.PrimaryKeyStagingJoin)\r\n;";
    /// <summary>
    /// Reads destination values for the staging rows as they stand when this SELECT runs;
    /// WrapWithOutputTable places it before the modifying statement, so these are the values before
    /// the change.
    /// </summary>
    internal const string SelectDeletedJoinTemplate = "SELECT 'DELETE' AS [$action], *, @(Model.OutputDeleted) FROM (\r\n@(Model.StagingTable)\r\n) AS A\r\nINNER JOIN @(Model.DestinationTableName) AS B ON  @(Model.PrimaryKeyStagingJoin)\r\n;";

    /// <summary>
    /// Memoized SQL fragments, filled by the Build* and Get* methods on first use and returned as
    /// they are afterwards.
    /// </summary>
    public string CachedInsertSql;
    public string CachedMergeInsertSql;
    public string CachedSynchronizeSql;
    public string CachedMergeUpdateSql;
    public string InsertColumnNamesCache;
    public string InsertStagingNamesCache;
    public string DeletedOutputCache;
    public string InsertedOutputCache;
    public string TemporaryTableCreateCache;
    public string DropTableCache;
    public string OutputSelectCache;
    public string DeletedJoinSelectCache;
    public string PrimaryKeyJoinCache;
    public string DeleteKeyCache;
    public string MergeKeyCache;
    public string UpdateKeyCache;
    public string SynchronizeKeyCache;
    public string DeleteSubsetKeyCache;
    public string TemporaryColumnNamesCache;
    public string TemporaryColumnDefinitionsCache;
    public string UpdateSetCache;
    public string ConcurrencyConditionCache;

    public void BuildInsert(BulkOperationContext context, DbCommand command)
    {
        // The template work runs once per instance; later calls only rebuild the staging source,
        // its parameters and the per-call names below.
        if (string.IsNullOrEmpty(CachedInsertSql))
        {
            BulkOperation bulkOperation = context.Operation;
            // Output is also needed when concurrency is checked, not only for auditing.
            bool useOutput = bulkOperation.CollectAudit || bulkOperation.Config.CheckConcurrency;

            // In read-only mode the destination is not changed; the SELECT template reports the
            // destination rows that join to the staging rows.
            if (bulkOperation._isReadOnly)
            {
                if (useOutput)
                {
                    CachedInsertSql = InsertSelectOutputTemplate.Replace("@(Model.Action)", "'INSERT'").Replace("@(Model.Output)", GetInsertedOutputList(context)).Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyJoin(context)).Replace("INSERTED.", "DestinationTable.");
                }
                else
                {
                    throw new Exception("Oops! A general error has occurred. Please report the issue including the stack trace to our support team: support@vendor.example");
                }
            }
            else
            {
                string mergeSql = useOutput ? MergeDeleteOutputTemplate : MergeDeleteTemplate;
                mergeSql = mergeSql
                    .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyJoin(context))
                    .Replace("@(Model.ConcurrencyCondition)", GetConcurrencyCondition(context))
                    .Replace("@(Model.RowNumberCondition)", bulkOperation._allowDuplicateKeys ? "AND ZZZ_Row_Number = 1 " : "");

                if (useOutput)
                {
                    mergeSql = mergeSql.Replace("@(Model.OutputDeleted)", GetDeletedOutputList(context));
                    // useDeleted only: the output table gets the deleted-value columns and no
                    // inserted-value columns.
                    mergeSql = WrapWithOutputTable(context, mergeSql, true, false, false);
                }

                CachedInsertSql = mergeSql;
            }
        }

        // Runs on every call, because the staging source and its parameters depend on the current
        // row range. The output table is BaseTableName plus "z", and its key-constraint suffix
        // drops dots: a base name "A.B" gives table "A.Bz" and suffix "ABz".
        command.CommandText = BuildStagingSource(context, command, CachedInsertSql)
            .Replace("@(Model.DestinationTableName)", context.Operation.Config.DestinationTableName)
            .Replace("@(Model.OutputTableName)", context.BaseTableName + "z")
            .Replace("@(Model.OutputTableNamePK)", context.BaseTableName.Replace(".", "") + "z");
    }

    public void BuildMergeInsert(BulkOperationContext context, DbCommand command)
    {
        if (string.IsNullOrEmpty(CachedMergeInsertSql))
        {
            BulkOperation bulkOperation = context.Operation;
            bool useOutput = bulkOperation.CollectAudit || bulkOperation.Config.OutputColumns.Count > 0;

            if (bulkOperation._isReadOnly)
            {
                // With no output wanted, the select list is the literal 1, so the statement still
                // returns one row per matched key.
                CachedMergeInsertSql = InsertSelectOutputTemplate.Replace("@(Model.Action)", "'INSERT'").Replace("@(Model.Output)", useOutput ? GetInsertedOutputList(context) : "1").Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyJoin(context)).Replace("INSERTED.", "DestinationTable.");
            }
            else
            {
                string mergeSql;
                // With no insert columns a row can only be inserted with DEFAULT VALUES; those
                // templates have no column-list placeholders, so the column-name replacements
                // below leave them unchanged.
                if (bulkOperation.Config.InsertColumns.Count > 0)
                {
                    mergeSql = useOutput ? MergeInsertOutputTemplate : MergeInsertTemplate;
                }
                else
                {
                    mergeSql = useOutput ? MergeInsertDefaultOutputTemplate : MergeInsertDefaultTemplate;
                }

                // Without _insertIfNotExists the join becomes 1 = 2, so every staging row is
                // unmatched and inserted; with it, only rows whose key is absent from the
                // destination are inserted.
                mergeSql = mergeSql.Replace("@(Model.InsertColumnNames)", GetInsertColumnNames(context)).Replace("@(Model.PrimaryKeyStagingJoin)", !bulkOperation._insertIfNotExists ? "1 = 2" : GetPrimaryKeyJoin(context)).Replace("@(Model.InsertStagingNames)", GetInsertStagingNames(context)).Replace("@(Model.NotMatchedAnd)", GetRowNumberFilter(context));

                if (useOutput)
                {
                    mergeSql = mergeSql.Replace("@(Model.OutputInserted)", GetInsertedOutputList(context));
                    // Only inserted values are written to the output table for this statement.
                    mergeSql = WrapWithOutputTable(context, mergeSql, false, true, false);
                }

                // Add identity insert
                if (context.Operation._insertKeepIdentity && context.Operation.Config.Table.Identity != null)
                {
                    // Keeping identity values also makes GetInsertColumnNames and
                    // GetInsertStagingNames use AllInsertColumns, so the inserted column list and
                    // the IDENTITY_INSERT bracket go together.
                    mergeSql = IdentityInsertOn + Environment.NewLine + mergeSql + Environment.NewLine + IdentityInsertOff;
                }

                CachedMergeInsertSql = mergeSql;
            }
        }

        command.CommandText = BuildStagingSource(context, command, CachedMergeInsertSql)
            .Replace("@(Model.DestinationTableName)", context.Operation.Config.DestinationTableName)
            .Replace("@(Model.OutputTableName)", context.BaseTableName + "z")
            .Replace("@(Model.OutputTableNamePK)", context.BaseTableName.Replace(".", "") + "z");
    }

    public void BuildSynchronize(BulkOperationContext context, DbCommand command)
    {
        if (string.IsNullOrEmpty(CachedSynchronizeSql))
        {
            BulkOperation bulkOperation = context.Operation;
            bool useOutput = bulkOperation.CollectAudit || bulkOperation.Config.OutputColumns.Count > 0;

            if (bulkOperation._isReadOnly)
            {
                // Read-only synchronize changes nothing and reports matched destination rows with
                // the action label 'INSERT'.
                CachedSynchronizeSql = InsertSelectOutputTemplate.Replace("@(Model.Action)", "'INSERT'").Replace("@(Model.Output)", useOutput ? GetInsertedOutputList(context) : "1").Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyJoin(context)).Replace("INSERTED.", "DestinationTable.");
            }
            else
            {
                string mergeSql;
                // These flags record which MERGE clauses were dropped, so the statement can be
                // rejected below when it would have no action at all.
                bool noInsert = false;
                bool noUpdate = false;
                bool noWhenMatched = false;
                bool useUpdateSelect = false;

                // Update columns exist: the template with both clause placeholders is used, with
                // or without OUTPUT.
                if (bulkOperation.Config.UpdateColumns.Count > 0)
                {
                    mergeSql = useOutput ? MergeWhenOutputTemplate : MergeWhenTemplate;
                }
                else
                {
                    // No update columns: there is no WHEN MATCHED placeholder to fill, and with
                    // output the SELECT-then-MERGE template still reports the matched rows.
                    useUpdateSelect = useOutput;
                    mergeSql = useOutput ? UpdateSelectMergeTemplate : MergeWhenNotMatchedTemplate;
                    noWhenMatched = true;
                }

                if (!noWhenMatched)
                {
                    string updateSetStagingNames = GetUpdateSetClause(context);
                    // An update list emptied by the ignore filters drops the WHEN MATCHED clause
                    // rather than emitting an empty SET.
                    if (updateSetStagingNames.Length == 0)
                    {
                        mergeSql = mergeSql.Replace("@Model.WhenMatched", "");
                        noUpdate = true;
                    }
                    else
                    {
                        // The clause text goes in first so the following replacements reach the
                        // placeholders it contains; the concurrency terms and the row-number term
                        // follow WHEN MATCHED as AND conditions.
                        mergeSql = mergeSql.Replace("@Model.WhenMatched", WhenMatchedUpdateClause).Replace("@(Model.ConcurrencyCondition)", GetConcurrencyCondition(context)).Replace("@(Model.UpdateSetStagingNames)", updateSetStagingNames).Replace("@(Model.RowNumberCondition)", bulkOperation._allowDuplicateKeys ? "AND ZZZ_Row_Number = 1 " : "");
                    }
                }

                string insertStagingNames = GetInsertStagingNames(context);
                // An empty insert list drops the WHEN NOT MATCHED clause; this happens when every
                // insert column is filtered out by the ignore flags.
                if (insertStagingNames.Length == 0)
                {
                    mergeSql = mergeSql.Replace("@Model.WhenNotMatched", "");
                    noInsert = true;
                }
                else
                {
                    mergeSql = mergeSql.Replace("@Model.WhenNotMatched", WhenNotMatchedInsertClause).Replace("@(Model.InsertStagingNames)", insertStagingNames).Replace("@(Model.InsertColumnNames)", GetInsertColumnNames(context)).Replace("@(Model.NotMatchedAnd)", GetRowNumberFilter(context));
                }

                // At least one clause must remain. For example, update columns that are all
                // ignored together with an empty insert list leave a MERGE without an action, so
                // the operation stops here.
                if (noInsert && (noUpdate || noWhenMatched))
                {
                    throw new Exception("A BulkMerge requires either columns to UPDATE or column to INSERT.");
                }

                // Replace changes every occurrence, which covers both the leading SELECT and the
                // MERGE in UpdateSelectMergeTemplate.
                mergeSql = mergeSql.Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyJoin(context));

                if (useOutput)
                {
                    mergeSql = mergeSql.Replace("@(Model.OutputDeleted)", GetDeletedOutputList(context)).Replace("@(Model.OutputInserted)", GetInsertedOutputList(context));

                    if (useUpdateSelect)
                    {
                        // The leading SELECT has no INSERTED pseudo-table, so the inserted-column
                        // list is rewritten to read the same columns from DestinationTable.
                        mergeSql = mergeSql.Replace("@(Model.OutputInsertedSelect)", GetInsertedOutputList(context).Replace("INSERTED.", "DestinationTable."));
                    }

                    mergeSql = WrapWithOutputTable(context, mergeSql, true, true, false);
                }

                // Add identity insert
                if (((context.Operation.ActionType == BulkOperationActionType.Merge && context.Operation._mergeKeepIdentity) || (context.Operation.ActionType == BulkOperationActionType.Synchronize && context.Operation._synchronizeKeepIdentity)) && context.Operation.Config.Table.Identity != null)
                {
                    mergeSql = IdentityInsertOn + Environment.NewLine + mergeSql + Environment.NewLine + IdentityInsertOff;
                }

                CachedSynchronizeSql = mergeSql;
            }
        }

        command.CommandText = BuildStagingSource(context, command, CachedSynchronizeSql)
            .Replace("@(Model.DestinationTableName)", context.Operation.Config.DestinationTableName)
            .Replace("@(Model.OutputTableName)", context.BaseTableName + "z")
            .Replace("@(Model.OutputTableNamePK)", context.BaseTableName.Replace(".", "") + "z");
    }

    /// <summary>
    /// Decides where OUTPUT rows go and adds the statements around the query for that: a join-back
    /// output table, a full output temporary table, or no table at all. Output-table names stay as
    /// placeholders for the caller to resolve.
    /// </summary>
    public string WrapWithOutputTable(BulkOperationContext context, string query, bool useDeleted, bool useInserted, bool outputTemporaryTable = false)
    {
        BulkOperation bulkOperation = context.Operation;

        // Output keys only, joined back to the destination
        if (bulkOperation.Config.HasSelectOutput && !outputTemporaryTable)
        {
            // The output table reuses the temporary-table definition with its name placeholders
            // renamed, so it has the $action, index, deleted and inserted columns in OUTPUT order.
            string outputCommandTemporaryTableCreate = BuildTemporaryTableCreate(context, useDeleted, useInserted)
                .Replace("@(Model.TemporaryTableName)", "@(Model.OutputTableName)")
                .Replace("@(Model.TemporaryTableNamePK)", "@(Model.OutputTableNamePK)");

            string outputCommandDeletedSelect = "";
            // Actions that change or remove existing rows also get a SELECT of prior values; it is
            // placed before the query, so it reads the rows before they change.
            if (bulkOperation.ActionType == BulkOperationActionType.Update || bulkOperation.ActionType == BulkOperationActionType.Merge || bulkOperation.ActionType == BulkOperationActionType.Delete || bulkOperation.ActionType == BulkOperationActionType.Synchronize)
            {
                outputCommandDeletedSelect = GetDeletedJoinSelect(context) + Environment.NewLine;
            }

            string outputCommandInsertedSelect = "";
            // A delete leaves no destination rows to join back to, so it gets no inserted-value
            // select.
            if (bulkOperation.ActionType != BulkOperationActionType.Delete)
            {
                outputCommandInsertedSelect = GetInsertedJoinSelect(context) + Environment.NewLine;
            }

            string outputCommandTemporaryTableCleanUp = GetDropTableStatement(context).Replace("@(Model.TemporaryTableName)", "@(Model.OutputTableName)");
            // Resulting order: create output table, pre-change select, the modifying query writing
            // OUTPUT INTO the table, join-back select, drop table.
            query = outputCommandTemporaryTableCreate + Environment.NewLine + outputCommandDeletedSelect + query + Environment.NewLine + outputCommandInsertedSelect + outputCommandTemporaryTableCleanUp;
            query = query.Replace("@(Model.OutputTable)", "INTO @(Model.OutputTableName)");
        }
        // Temporary Table
        else if ((bulkOperation.Config.UseOutputTableForInsert && (bulkOperation.ActionType == BulkOperationActionType.Insert || bulkOperation.ActionType == BulkOperationActionType.Merge))
            || (bulkOperation.Config.UseOutputTableForUpdate && (bulkOperation.ActionType == BulkOperationActionType.Update || bulkOperation.ActionType == BulkOperationActionType.Merge))
            || (bulkOperation.Config.UseOutputTableForDelete && bulkOperation.ActionType == BulkOperationActionType.Delete))
        {
            // Full output values go into a temporary table that is read back with SELECT * and
            // dropped within the same batch.
            string outputCommandTemporaryTableCreate = BuildTemporaryTableCreate(context, useDeleted, useInserted)
                .Replace("@(Model.TemporaryTableName)", "@(Model.OutputTableName)")
                .Replace("@(Model.TemporaryTableNamePK)", "@(Model.OutputTableNamePK)");
            string outputTemporaryTableResult = GetOutputTableSelect(context);
            string outputCommandTemporaryTableCleanUp = GetDropTableStatement(context).Replace("@(Model.TemporaryTableName)", "@(Model.OutputTableName)");
            query = outputCommandTemporaryTableCreate + Environment.NewLine + query + Environment.NewLine + outputTemporaryTableResult + Environment.NewLine + outputCommandTemporaryTableCleanUp;
            query = query.Replace("@(Model.OutputTable)", "INTO @(Model.OutputTableName)");
        }
        // No Temporary Table
        else
        {
            // With no INTO clause the OUTPUT rows come back directly as a result set of the
            // statement.
            query = query.Replace("@(Model.OutputTable)", "");
        }

        return query;
    }

    /// <summary>
    /// ActionKind.Bulk inlines the batch as parameter rows; any other kind reads an index range
    /// from the temporary table named by BaseTableName, which must exist and hold the rows when the
    /// command runs.
    /// </summary>
    public string BuildStagingSource(BulkOperationContext context, DbCommand command, string query)
    {
        if (context.Kind == ActionKind.Bulk)
        {
            query = BuildStagingUnionSql(context, command, query);
        }
        else
        {
            query = BuildIndexRangeSource(context, command, query);
        }

        return query;
    }

    public string BuildStagingUnionSql(BulkOperationContext context, DbCommand command, string query)
    {
        BulkOperation bulkOperation = context.Operation;
        // A delete only needs the key columns to match rows, so it stages fewer values per row.
        List<ColumnMapping2> columns = context.Operation.ActionType == BulkOperationActionType.Delete ? bulkOperation.Config.KeyStagingColumns : bulkOperation.Config.StagingColumns;

        List<string> selects = new List<string>();
        // One SELECT per row from EndOrdinal to StartOrdinal inclusive; for example End 10, Start
        // 12 and 2 columns give 3 SELECTs and 6 parameters.
        for (int index = context.EndOrdinal; index <= context.StartOrdinal; index++)
        {
            List<string> values = new List<string>();
            for (int i = 0; i < columns.Count; i++)
            {
                ColumnMapping2 column = columns[i];
                // The name is prefix, row, "_", column position and suffix. With
                // _commandParameterAddRowIndex the row is absolute, so names stay distinct across batches in
                // one command. Otherwise it is relative: row 12 with End 10 gives "2_", so column
                // 3 becomes "...2_3...". BindEntityValues builds the same name and must stay
                // identical.
                string parameterName = "@" + context.Operation._commandParameterPrefix + (context.Operation._commandParameterAddRowIndex ? index + "_" : (index - context.EndOrdinal) + "_") + i + context.Operation.CommandParameterSuffix;
                // Each value is aliased to its staging name, which the templates reference as
                // StagingTable columns.
                values.Add(parameterName + " AS " + column.StagingName);

                // The parameter is created here without a value; BindEntityValues sets the value
                // later, looking it up by the same name.
                SqlParameter parameter = new SqlParameter(parameterName, (SqlDbType)column.Column.DefaultValue, column.Column.Scale);
                parameter.Precision = Convert.ToByte(column.Column.MaxLength);
                parameter.Scale = Convert.ToByte(column.Column.Position);

                // UDT parameters need a type name: text containing "sqlgeometry" or
                // "sqlgeography", compared in lower case, maps to Geometry or Geography, and any
                // other text is used as given.
                if ((SqlDbType)column.Column.DefaultValue == SqlDbType.Udt)
                {
                    if (CoreExtensions.ToLower_InvariantCulture_Core(column.Column.Collation).Contains("sqlgeometry"))
                    {
                        parameter.UdtTypeName = "Geometry";
                    }
                    else if (CoreExtensions.ToLower_InvariantCulture_Core(column.Column.Collation).Contains("sqlgeography"))
                    {
                        parameter.UdtTypeName = "Geography";
                    }
                    else
                    {
                        parameter.UdtTypeName = column.Column.Collation;
                    }
                }

                command.Parameters.Add(parameter);
            }

            string select = "SELECT " + string.Join(", ", values);
            selects.Add(select);
        }

        // UNION ALL keeps identical rows, so every input row remains a separate source row for the
        // statement.
        string stagingTable = string.Join(Environment.NewLine + "UNION ALL ", selects);

        // With duplicate keys allowed, the union is wrapped so each row carries ZZZ_Row_Number for
        // the row-number conditions; without primary keys there is nothing to partition by, so no
        // wrap is made.
        if (context.Operation._allowDuplicateKeys && context.Operation.Config.PrimaryKeys.Count > 0)
        {
            stagingTable = RowNumberStagingTemplate.Replace("@(Model.StagingTableTemplate)", stagingTable).Replace("@(Model.PrimaryKeysName)", string.Join(",", context.Operation.Config.PrimaryKeys.Select(c => c.StagingName)));
        }

        // Replace fills every @(Model.StagingTable), so templates that use the source twice share
        // one set of parameters.
        query = query.Replace("@(Model.StagingTable)", stagingTable);
        return query;
    }

    public string BuildIndexRangeSource(BulkOperationContext context, DbCommand command, string query)
    {
        // Unlike the row parameters, no row part is added unless _commandParameterAddRowIndex is set.
        // BindIndexParameters and BindFullRangeParameters rebuild exactly this name.
        string indexStartName = "@" + context.Operation._commandParameterPrefix + (context.Operation._commandParameterAddRowIndex ? context.EndOrdinal + "_" : "") + "IndexStart" + context.Operation.CommandParameterSuffix;
        string indexEndName = "@" + context.Operation._commandParameterPrefix + (context.Operation._commandParameterAddRowIndex ? context.EndOrdinal + "_" : "") + "IndexEnd" + context.Operation.CommandParameterSuffix;

        string stagingTable = SelectIndexRangeTemplate;

        if (context.Operation._allowDuplicateKeys && context.Operation.Config.PrimaryKeys.Count > 0)
        {
            stagingTable = RowNumberStagingTemplate.Replace("@(Model.StagingTableTemplate)", stagingTable).Replace("@(Model.PrimaryKeysName)", string.Join(",", context.Operation.Config.PrimaryKeys.Select(c => c.StagingName)));
        }

        // @(Model.TemporaryTableName) here names the staging temporary table (BaseTableName) that
        // SelectIndexRangeTemplate reads from.
        query = query.Replace("@(Model.StagingTable)", stagingTable).Replace("@(Model.TemporaryTableName)", context.BaseTableName).Replace("@(Model.IndexStart)", indexStartName).Replace("@(Model.IndexEnd)", indexEndName);

        // Both bounds are Int parameters added without values; BindIndexParameters or
        // BindFullRangeParameters sets them before execution.
        command.Parameters.Add(new SqlParameter(indexStartName, SqlDbType.Int));
        command.Parameters.Add(new SqlParameter(indexEndName, SqlDbType.Int));

        return query;
    }

    /// <summary>
    /// Appends to the existing command text a SELECT of the destination rows that a not-matched
    /// delete would remove, with no row actually deleted.
    /// </summary>
    public void BuildDeleteNotMatched(BulkOperationContext context, DbCommand command)
    {
        BulkOperation bulkOperation = context.Operation;
        bool hasSubsetKeys = bulkOperation.Config.ColumnMappingsSynchronizeDeleteKeys.Count > 0;

        // Subset keys switch to the form that also requires the row's subset keys to appear in the
        // staging rows.
        string sql = hasSubsetKeys ? SelectDeletedSubsetTemplate : SelectDeletedTemplate;
        sql = sql.Replace("@(Model.DestinationTableName)", bulkOperation.Config.DestinationTableName).Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyJoin(context)).Replace("@(Model.BatchSize)", bulkOperation.Config.BatchSize.ToString());

        if (hasSubsetKeys)
        {
            sql = sql.Replace("@(Model.PrimaryKeyStagingJoinSubset)", GetDeleteSubsetJoin(context));
        }

        // The staging source is added after the key joins, since the join text refers to the
        // StagingTable alias that the source supplies.
        sql = BuildStagingSource(context, command, sql);

        // The columns read from DestinationTable, because a plain SELECT has no DELETED
        // pseudo-table; when no deleted columns are configured, the literal 1 keeps the select
        // list valid.
        command.CommandText += sql.Replace("@(Model.OutputDeleted)", GetDeletedColumnList(context));
    }

    public void BuildDeleteTop(BulkOperationContext context, DbCommand command)
    {
        BulkOperation bulkOperation = context.Operation;
        // In join-back mode the delete gets no OUTPUT list, so its rows are not captured here.
        bool useOutput = bulkOperation.CollectAudit && !bulkOperation.Config.HasSelectOutput;
        bool hasSubsetKeys = bulkOperation.Config.ColumnMappingsSynchronizeDeleteKeys.Count > 0;

        // The template is picked on two choices, subset keys and output, which gives four forms.
        string sql = hasSubsetKeys
            ? (useOutput ? DeleteNotMatchedOutputSubsetTemplate : DeleteNotMatchedSubsetTemplate)
            : (useOutput ? DeleteNotMatchedOutputTemplate : DeleteNotMatchedTemplate);

        sql = sql.Replace("@(Model.DestinationTableName)", bulkOperation.Config.DestinationTableName).Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyJoin(context)).Replace("@(Model.BatchSize)", bulkOperation.Config.BatchSize.ToString());

        if (hasSubsetKeys)
        {
            sql = sql.Replace("@(Model.PrimaryKeyStagingJoinSubset)", GetDeleteSubsetJoin(context));
        }

        sql = BuildStagingSource(context, command, sql);

        if (useOutput)
        {
            sql = sql.Replace("@(Model.OutputDeleted)", GetDeletedOutputList(context));
            // outputTemporaryTable true skips the join-back branch of WrapWithOutputTable, so the
            // OUTPUT rows go to a full output table or straight to the caller.
            sql = WrapWithOutputTable(context, sql, true, false, true);
        }

        // Appended, so this delete runs after whatever statements the command already holds.
        command.CommandText += sql;
    }

    public void BuildTemporaryTable(BulkOperationContext context, DbCommand command)
    {
        // With encrypted columns the table is created by SELECT TOP 0 INTO from the destination,
        // so the column types come from the destination rather than from declared schemas.
        if (context.Operation.HasColumnEncrypted)
        {
            string selectInto = TemporaryTableSelectIntoTemplate
                .Replace("@(Model.TemporaryTableName)", context.BaseTableName)
                .Replace("@(Model.TemporaryColumnNames)", GetTemporaryColumnNames(context))
                .Replace("@(Model.DestinationTableName)", context.Operation.Config.DestinationTableName);

            command.CommandText += selectInto;
            return;
        }

        string createTemporaryTable;
        // Precedence: a clustered key on DRALAVEL_Index first, then a plain CREATE TABLE, and a table
        // variable only when neither applies.
        if (context.Operation.Config.UseClusteredTempTable)
        {
            createTemporaryTable = CreateTemporaryTablePkTemplate;
        }
        else if (!context.Operation.Config.UseTableVariable)
        {
            createTemporaryTable = CreateTemporaryTableTemplate;
        }
        else
        {
            createTemporaryTable = TemporaryTableVariableTemplate;
        }

        // The PK name drops dots so the constraint name forms one identifier; for example "A.B"
        // gives PK_AB.
        createTemporaryTable = createTemporaryTable
            .Replace("@(Model.TemporaryTableName)", context.BaseTableName)
            .Replace("@(Model.TemporaryTableNamePK)", context.BaseTableName.Replace(".", ""))
            .Replace("@(Model.TemporaryTableColumnCreate)", GetTemporaryColumnDefinitions(context));

        command.CommandText += createTemporaryTable;
    }

    public void BuildTemporaryCleanup(BulkOperationContext context, DbCommand command)
    {
        bool hasNoNameSpecified = string.IsNullOrEmpty(context.Operation.TemporaryTableName);
        // A table named by the operation is only emptied, so it remains for reuse; a table with no
        // name given is dropped.
        string cleanup = hasNoNameSpecified ? DropTemporaryTableTemplate : DeleteTemporaryTableTemplate;
        cleanup = cleanup.Replace("@(Model.TemporaryTableName)", context.BaseTableName);
        command.CommandText += cleanup;
    }

    public void BuildMergeUpdate(BulkOperationContext context, DbCommand command)
    {
        if (string.IsNullOrEmpty(CachedMergeUpdateSql))
        {
            BulkOperation bulkOperation = context.Operation;
            bool useOutput = bulkOperation.CollectAudit || bulkOperation.Config.OutputColumns.Count > 0;

            if (bulkOperation._isReadOnly)
            {
                // Read-only update changes nothing; the label 'INSERT' and the output list are
                // carried over unchanged from the select-only template.
                CachedMergeUpdateSql = InsertSelectOutputTemplate.Replace("@(Model.Action)", "'INSERT'").Replace("@(Model.Output)", useOutput ? GetInsertedOutputList(context) : "1").Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyJoin(context)).Replace("INSERTED.", "DestinationTable.");
            }
            else
            {
                string mergeSql = useOutput ? MergeUpdateOutputTemplate : MergeUpdateTemplate;
                // The key join, concurrency terms and SET list come from cached helpers, so ignore
                // flags and formulas are resolved only once.
                mergeSql = mergeSql
                    .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyJoin(context))
                    .Replace("@(Model.ConcurrencyCondition)", GetConcurrencyCondition(context))
                    .Replace("@(Model.UpdateSetStagingNames)", GetUpdateSetClause(context))
                    .Replace("@(Model.RowNumberCondition)", bulkOperation._allowDuplicateKeys ? "AND ZZZ_Row_Number = 1 " : "");

                if (useOutput)
                {
                    mergeSql = mergeSql.Replace("@(Model.OutputDeleted)", GetDeletedOutputList(context)).Replace("@(Model.OutputInserted)", GetInsertedOutputList(context));
                    // Old values come before new values, matching the column order of the output
                    // table.
                    mergeSql = WrapWithOutputTable(context, mergeSql, true, true, false);
                }

                CachedMergeUpdateSql = mergeSql;
            }
        }

        command.CommandText = BuildStagingSource(context, command, CachedMergeUpdateSql)
            .Replace("@(Model.DestinationTableName)", context.Operation.Config.DestinationTableName)
            .Replace("@(Model.OutputTableName)", context.BaseTableName + "z")
            .Replace("@(Model.OutputTableNamePK)", context.BaseTableName.Replace(".", "") + "z");
    }

    public DataContext GetEntityMapping(BulkOperationContext context)
    {
        BulkOperation bulkOperation = context.Operation;

        // Each staging column maps its ColumnName to the member given by Source.ToString(), and
        // the entity type is named by its full name.
        string mapping = XmlMappingTemplate
            .Replace("@(Model.DestinationTableName)", bulkOperation.Config.DestinationTableName)
            .Replace("@(Model.EntityType)", bulkOperation.ElementType.FullName)
            .Replace("@(Model.ColumnMappings)", string.Join(Environment.NewLine, bulkOperation.Config.StagingColumns.Select(c => "<Column Name=\"" + c.ColumnName + "\" Member=\"" + c.Source.ToString() + "\" />")));

        // The DataContext uses the operation's connection together with the mapping built above
        // instead of attribute mappings.
        return new DataContext(bulkOperation.connection, XmlMappingSource.FromXml(mapping));
    }

    /// <summary>
    /// Insert, merge and synchronize all bind the same way, since their parameters follow one
    /// naming scheme.
    /// </summary>
    public void BindInsertParameters(BulkOperationContext context, DbCommand command)
    {
        BindParameters(context, command);
    }

    public void BindMergeParameters(BulkOperationContext context, DbCommand command)
    {
        BindParameters(context, command);
    }

    public void BindSyncParameters(BulkOperationContext context, DbCommand command)
    {
        BindParameters(context, command);
    }

    /// <summary>
    /// Must run after the matching Build* call on the same command, because values are set on
    /// parameters looked up by name and not created here.
    /// </summary>
    public void BindParameters(BulkOperationContext context, DbCommand command)
    {
        if (context.Kind == ActionKind.Bulk)
        {
            BindEntityValues(context, command);
            return;
        }

        BindIndexParameters(context, command);
    }

    public void BindEntityValues(BulkOperationContext context, DbCommand command)
    {
        BulkOperation bulkOperation = context.Operation;
        List<ColumnMapping2> columns = context.Operation.ActionType == BulkOperationActionType.Delete ? bulkOperation.Config.KeyStagingColumns : bulkOperation.Config.StagingColumns;

        for (int index = context.EndOrdinal; index <= context.StartOrdinal; index++)
        {
            // RowIndex moves one record per row, so records must be read in the same order as the
            // loop in BuildStagingUnionSql; with End 10, row 12 gets the record from the third
            // MoveNext.
            context.RowIndex.MoveNext();

            for (int i = 0; i < columns.Count; i++)
            {
                ColumnMapping2 column = columns[i];
                // This name must equal the one BuildStagingUnionSql built, or the indexer lookup
                // on Parameters finds no parameter.
                string parameterName = "@" + context.Operation._commandParameterPrefix + (context.Operation._commandParameterAddRowIndex ? index + "_" : (index - context.EndOrdinal) + "_") + i + context.Operation.CommandParameterSuffix;
                object value = context.RowIndex.GetValue(column.Source);
                // A null value is sent as DBNull.Value so that the staging column receives SQL
                // NULL.
                command.Parameters[parameterName].Value = value ?? DBNull.Value;
            }
        }
    }

    public void BindIndexParameters(BulkOperationContext context, DbCommand command)
    {
        string indexStartName = "@" + context.Operation._commandParameterPrefix + (context.Operation._commandParameterAddRowIndex ? context.EndOrdinal + "_" : "") + "IndexStart" + context.Operation.CommandParameterSuffix;
        string indexEndName = "@" + context.Operation._commandParameterPrefix + (context.Operation._commandParameterAddRowIndex ? context.EndOrdinal + "_" : "") + "IndexEnd" + context.Operation.CommandParameterSuffix;

        // EndOrdinal is the lower bound and StartOrdinal the upper; End 10 and Start 19 select
        // DRALAVEL_Index 10 through 19, which is ten rows.
        command.Parameters[indexStartName].Value = context.EndOrdinal;
        command.Parameters[indexEndName].Value = context.StartOrdinal;
    }

    public void BindFullRangeParameters(BulkOperationContext context, DbCommand command)
    {
        string indexStartName = "@" + context.Operation._commandParameterPrefix + (context.Operation._commandParameterAddRowIndex ? context.EndOrdinal + "_" : "") + "IndexStart" + context.Operation.CommandParameterSuffix;
        string indexEndName = "@" + context.Operation._commandParameterPrefix + (context.Operation._commandParameterAddRowIndex ? context.EndOrdinal + "_" : "") + "IndexEnd" + context.Operation.CommandParameterSuffix;

        // 0 to int.MaxValue covers every non-negative DRALAVEL_Index, so the whole staging table is the
        // source.
        command.Parameters[indexStartName].Value = 0;
        command.Parameters[indexEndName].Value = int.MaxValue;
    }

    public void BindAllParameters(BulkOperationContext context, DbCommand command)
    {
        BindParameters(context, command);
    }

    public string GetConcurrencyCondition(BulkOperationContext context)
    {
        // Built once per instance, so the concurrency and match terms of the first call's action
        // type apply to every later call.
        if (string.IsNullOrEmpty(ConcurrencyConditionCache))
        {
            // Concurrency
            ConcurrencyConditionCache = string.Join(" AND ", context.Operation.Config.ConcurrencyColumns.Select(c => "(DestinationTable." + c.DestinationName + " = StagingTable." + c.StagingName + " OR (DestinationTable." + c.DestinationName + " IS NULL AND StagingTable." + c.StagingName + " IS NULL))"));

            // A leading AND lets the result follow WHEN MATCHED and the row-number term directly;
            // with no concurrency columns the text stays empty, unless the action-specific terms
            // below add to it.
            if (!string.IsNullOrEmpty(ConcurrencyConditionCache))
            {
                ConcurrencyConditionCache = " AND " + ConcurrencyConditionCache;
            }

            // Update adds only its matched formula; merge adds match columns, changed columns and
            // its own formula; other actions get the concurrency columns alone.
            if (context.Operation.ActionType == BulkOperationActionType.Update)
            {
                if (!string.IsNullOrEmpty(context.Operation._updateMatchedAndFormula))
                {
                    // _updateMatchedAndFormula is inserted as a raw SQL condition.
                    ConcurrencyConditionCache = ConcurrencyConditionCache + " AND " + context.Operation._updateMatchedAndFormula;
                }
            }
            else if (context.Operation.ActionType == BulkOperationActionType.Merge)
            {
                // All match columns must be equal, with two NULLs counted as equal, for a matched
                // row to be acted on.
                if (context.Operation.Config.MergeMatchColumns.Count > 0)
                {
                    ConcurrencyConditionCache = ConcurrencyConditionCache + " AND " + string.Join(" AND ", context.Operation.Config.MergeMatchColumns.Select(c => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} = StagingTable.{1})", c.DestinationName, c.StagingName)));
                }

                // Changed columns are ORed in one group, so a matched row is acted on only if at
                // least one differs, with NULL against non-NULL counted as a difference; columns A
                // and B give AND ((A differs) OR (B differs)).
                if (context.Operation.Config.MergeChangedColumns.Count > 0)
                {
                    ConcurrencyConditionCache = ConcurrencyConditionCache + " AND (" + string.Join(" OR ", context.Operation.Config.MergeChangedColumns.Select(c => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NOT NULL) OR (DestinationTable.{0} IS NOT NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} <> StagingTable.{1})", c.DestinationName, c.StagingName))) + ")";
                }

                if (!string.IsNullOrEmpty(context.Operation._mergeMatchedAndFormula))
                {
                    // _mergeMatchedAndFormula is inserted as a raw SQL condition.
                    ConcurrencyConditionCache = ConcurrencyConditionCache + " AND " + context.Operation._mergeMatchedAndFormula;
                }
            }
        }

        return ConcurrencyConditionCache;
    }

    public string GetInsertColumnNames(BulkOperationContext context)
    {
        if (string.IsNullOrEmpty(InsertColumnNamesCache))
        {
            // Applies the per-action ignore flags, checked on the column and on its mapping;
            // Update and Delete skip these checks and keep every column.
            Func<ColumnMapping2, bool> isInsertColumn = c =>
            {
                if (context.Operation.ActionType == BulkOperationActionType.Insert)
                {
                    if (c.IsIgnoredOnInsert)
                        return false;
                    if (c.Mapping != null && c.Mapping.IgnoreOnInsert)
                        return false;
                }
                if (context.Operation.ActionType == BulkOperationActionType.Merge && (c.IsIgnoredOnMergeInsert || c.Mapping != null && c.Mapping.IgnoreOnMergeInsert))
                    return false;
                if (context.Operation.ActionType == BulkOperationActionType.Synchronize)
                {
                    if (c.IsIgnoredOnSynchronizeInsert)
                        return false;
                    return c.Mapping == null || !c.Mapping.IgnoreOnSynchronizeInsert;
                }

                return true;
            };

            // When identity values are kept, AllInsertColumns is used instead of InsertColumns, so
            // the identity column can be written explicitly.
            if ((context.Operation.ActionType == BulkOperationActionType.Merge && context.Operation._mergeKeepIdentity) || (context.Operation.ActionType == BulkOperationActionType.Synchronize && context.Operation._synchronizeKeepIdentity) || (context.Operation.ActionType == BulkOperationActionType.Insert && context.Operation._insertKeepIdentity))
            {
                // Only destination names, comma-separated, for the INSERT column list.
                InsertColumnNamesCache = string.Join(", ", context.Operation.Config.AllInsertColumns.Where(isInsertColumn).Select(c => c.DestinationName));
            }
            else
            {
                InsertColumnNamesCache = string.Join(", ", context.Operation.Config.InsertColumns.Where(isInsertColumn).Select(c => c.DestinationName));
            }
        }

        return InsertColumnNamesCache;
    }

    public string GetInsertStagingNames(BulkOperationContext context)
    {
        if (string.IsNullOrEmpty(InsertStagingNamesCache))
        {
            List<ColumnMapping2> columns;
            if ((context.Operation.ActionType == BulkOperationActionType.Merge && context.Operation._mergeKeepIdentity) || (context.Operation.ActionType == BulkOperationActionType.Synchronize && context.Operation._synchronizeKeepIdentity) || (context.Operation.ActionType == BulkOperationActionType.Insert && context.Operation._insertKeepIdentity))
            {
                columns = context.Operation.Config.AllInsertColumns;
            }
            else
            {
                columns = context.Operation.Config.InsertColumns;
            }

            // The filter and the column source must stay identical to GetInsertColumnNames,
            // because INSERT and VALUES pair by position and a mismatch shifts values into the
            // wrong columns. A mapping's FormulaInsertValue takes the place of the staging column
            // reference.
            InsertStagingNamesCache = string.Join(", ", columns.Where(c =>
            {
                if (context.Operation.ActionType == BulkOperationActionType.Insert)
                {
                    if (c.IsIgnoredOnInsert)
                        return false;
                    if (c.Mapping != null && c.Mapping.IgnoreOnInsert)
                        return false;
                }
                if (context.Operation.ActionType == BulkOperationActionType.Merge && (c.IsIgnoredOnMergeInsert || c.Mapping != null && c.Mapping.IgnoreOnMergeInsert))
                    return false;
                if (context.Operation.ActionType == BulkOperationActionType.Synchronize)
                {
                    if (c.IsIgnoredOnSynchronizeInsert)
                        return false;
                    return c.Mapping == null || !c.Mapping.IgnoreOnSynchronizeInsert;
                }

                return true;
            }).Select(c => c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaInsertValue) ? c.Mapping.FormulaInsertValue : c.StagingName));
        }

        return InsertStagingNamesCache;
    }

    public string GetDeletedColumnList(BulkOperationContext context)
    {
        // Not memoized: the shared DeletedOutputCache field is overwritten on every call,
        // including by GetDeletedOutputList.
        DeletedOutputCache = string.Join(", ", context.Operation.Config.DeletedColumns.Select(c => "DestinationTable." + c.DestinationName + " AS " + c.StagingName));

        if (string.IsNullOrEmpty(DeletedOutputCache))
        {
            DeletedOutputCache = "1";
        }

        return DeletedOutputCache;
    }

    public string GetDeletedOutputList(BulkOperationContext context)
    {
        // In join-back mode the deleted part of OUTPUT is the single literal 1, which fills the
        // ZZZ_Deleted column; the prior values come from GetDeletedJoinSelect.
        if (context.Operation.Config.HasSelectOutput)
        {
            DeletedOutputCache = "1";
        }
        else
        {
            // DELETED values are aliased to staging names so they line up with the output-table
            // columns of the same names.
            DeletedOutputCache = string.Join(", ", context.Operation.Config.DeletedColumns.Select(c => "DELETED." + c.DestinationName + " AS " + c.StagingName));
        }

        // An empty list becomes 1, so the OUTPUT clause keeps a value where the output table has
        // ZZZ_Deleted.
        if (string.IsNullOrEmpty(DeletedOutputCache))
        {
            DeletedOutputCache = "1";
        }

        return DeletedOutputCache;
    }

    public string GetDeletedJoinSelect(BulkOperationContext context)
    {
        if (string.IsNullOrEmpty(DeletedJoinSelectCache))
        {
            // B is the destination and A the staging source in SelectDeletedJoinTemplate, so prior
            // values are read from B.
            string outputDeleted = string.Join(", ", context.Operation.Config.DeletedColumns.Select(c => "B." + c.DestinationName + " AS " + c.StagingName));
            string primaryKeyJoin;

            // Composite keys compare each part NULL-safely, since plain equality never matches
            // NULL; a single key uses plain equality. A merge key formula takes the place of the
            // staging side.
            if (context.Operation.Config.PrimaryKeys.Count > 1)
            {
                primaryKeyJoin = string.Join(" AND ", context.Operation.Config.PrimaryKeys.Select(c => c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaPrimaryKeyMergeValue)
                    ? "B." + c.DestinationName + " = " + c.Mapping.FormulaPrimaryKeyMergeValue
                    : "(B." + c.DestinationName + " = A." + c.StagingName + " OR (B." + c.DestinationName + " IS NULL AND A." + c.StagingName + " IS NULL))"));
            }
            else
            {
                primaryKeyJoin = string.Join(" AND ", context.Operation.Config.PrimaryKeys.Select(c => c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaPrimaryKeyMergeValue)
                    ? "B." + c.DestinationName + " = " + c.Mapping.FormulaPrimaryKeyMergeValue
                    : "B." + c.DestinationName + " = A." + c.StagingName));
            }

            if (string.IsNullOrEmpty(outputDeleted))
            {
                outputDeleted = "1";
            }

            // The result is cached with the key join of this first call.
            DeletedJoinSelectCache = SelectDeletedJoinTemplate.Replace("@(Model.OutputDeleted)", outputDeleted).Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyJoin);
        }

        return DeletedJoinSelectCache;
    }

    public string GetInsertedJoinSelect(BulkOperationContext context)
    {
        if (string.IsNullOrEmpty(OutputSelectCache))
        {
            string outputInserted = string.Join(", ", context.Operation.Config.InsertedColumns.Select(c => "B." + c.DestinationName + " AS " + c.StagingName));
            // Joins on the SelectOutputColumns by TypeName on both sides; these are the columns
            // that GetInsertedOutputList writes to the output table in join-back mode.
            string primaryKeyJoin = string.Join(" AND ", context.Operation.Config.SelectOutputColumns.Select(c => "A." + c.TypeName + " = " + "B." + c.TypeName));

            OutputSelectCache = SelectInsertedJoinTemplate.Replace("@(Model.OutputInserted)", outputInserted).Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyJoin);
        }

        return OutputSelectCache;
    }

    public string GetInsertedOutputList(BulkOperationContext context)
    {
        if (string.IsNullOrEmpty(InsertedOutputCache))
        {
            // Join-back mode outputs only the SelectOutputColumns, unaliased, matching their
            // output-table columns; otherwise every inserted column is aliased to its staging
            // name.
            if (context.Operation.Config.HasSelectOutput)
            {
                InsertedOutputCache = string.Join(", ", context.Operation.Config.SelectOutputColumns.Select(c => "INSERTED." + c.TypeName));
            }
            else
            {
                InsertedOutputCache = string.Join(", ", context.Operation.Config.InsertedColumns.Select(c => "INSERTED." + c.DestinationName + " AS " + c.StagingName));
            }

            // An empty list becomes 1 so the OUTPUT clause keeps a value where the output table
            // has ZZZ_Inserted.
            if (string.IsNullOrEmpty(InsertedOutputCache))
            {
                InsertedOutputCache = "1";
            }
        }

        return InsertedOutputCache;
    }

    public string BuildTemporaryTableCreate(BulkOperationContext context, bool useDeleted, bool useInserted)
    {
        if (string.IsNullOrEmpty(TemporaryTableCreateCache))
        {
            // The clustered choice follows UseClusteredTempTable only; the table-variable option
            // of BuildTemporaryTable does not apply to output tables.
            string createTemporaryTable = context.Operation.Config.UseClusteredTempTable ? CreateTemporaryTablePkTemplate : CreateTemporaryTableTemplate;

            List<string> columnNames = new List<string>();
            // The first two columns line up with "$action, StagingTable.DRALAVEL_Index" at the head of
            // every OUTPUT list. The remaining columns must follow the same order as the output
            // lists.
            columnNames.Add("[$action] VARCHAR(100) NULL");
            columnNames.Add("DRALAVEL_Index INT NULL");

            // Deleted part: one INT placeholder column in join-back mode or when no deleted
            // columns exist, matching the literal 1 from GetDeletedOutputList; otherwise one
            // column per deleted column with its schema.
            if (useDeleted && context.Operation.Config.DeletedColumns != null)
            {
                if (context.Operation.Config.HasSelectOutput)
                {
                    columnNames.Add("ZZZ_Deleted INT NULL");
                }
                else if (context.Operation.Config.DeletedColumns.Count > 0)
                {
                    columnNames.AddRange(context.Operation.Config.DeletedColumns.Select(c => c.StagingName + " " + c.Column.Schema));
                }
                else
                {
                    columnNames.Add("ZZZ_Deleted INT NULL");
                }
            }

            // Inserted part, in the same way: SelectOutputColumns in join-back mode, one column
            // per inserted column otherwise, or the ZZZ_Inserted placeholder that receives the
            // literal 1.
            if (useInserted && context.Operation.Config.InsertedColumns != null)
            {
                if (context.Operation.Config.HasSelectOutput)
                {
                    columnNames.AddRange(context.Operation.Config.SelectOutputColumns.Select(c => c.TypeName + " " + c.Schema));
                }
                else if (context.Operation.Config.InsertedColumns.Count > 0)
                {
                    columnNames.AddRange(context.Operation.Config.InsertedColumns.Select(c => c.StagingName + " " + c.Column.Schema));
                }
                else
                {
                    columnNames.Add("ZZZ_Inserted INT NULL");
                }
            }

            // The table name placeholders are left in, so WrapWithOutputTable can rename them to
            // the output-table placeholders.
            createTemporaryTable = createTemporaryTable.Replace("@(Model.TemporaryTableColumnCreate)", string.Join(", ", columnNames));
            TemporaryTableCreateCache = createTemporaryTable;
        }

        return TemporaryTableCreateCache;
    }

    public string GetDropTableStatement(BulkOperationContext context)
    {
        if (string.IsNullOrEmpty(DropTableCache))
        {
            // Only a template is cached; the caller renames the table placeholder to the table it
            // drops.
            DropTableCache = DropTemporaryTableTemplate;
        }

        return DropTableCache;
    }

    public string GetOutputTableSelect(BulkOperationContext context)
    {
        if (string.IsNullOrEmpty(OutputSelectCache))
        {
            // Returns every output-table row, including $action and DRALAVEL_Index, for the caller
            // to read as a result set.
            OutputSelectCache = SelectOutputTableTemplate;
        }

        return OutputSelectCache;
    }

    public string GetPrimaryKeyJoin(BulkOperationContext context)
    {
        // Each action type has its own cache field, since key formulas and extra conditions differ
        // per action.
        BulkOperationActionType actionType = context.Operation.ActionType;

        if (actionType == BulkOperationActionType.Insert)
        {
            if (string.IsNullOrEmpty(PrimaryKeyJoinCache))
            {
                // Insert ignores key formulas. Keys A and B give "(DT.A = ST.A OR (DT.A IS NULL
                // AND ST.A IS NULL)) AND (same for B)", with DestinationTable and StagingTable
                // written out; one key gives "DestinationTable.A = StagingTable.A".
                if (context.Operation.Config.PrimaryKeys.Count > 1)
                    PrimaryKeyJoinCache = string.Join(" AND ", context.Operation.Config.PrimaryKeys.Select(c => "(DestinationTable." + c.DestinationName + " = StagingTable." + c.StagingName + " OR (DestinationTable." + c.DestinationName + " IS NULL AND StagingTable." + c.StagingName + " IS NULL))"));
                else
                    PrimaryKeyJoinCache = string.Join(" AND ", context.Operation.Config.PrimaryKeys.Select(c => "DestinationTable." + c.DestinationName + " = StagingTable." + c.StagingName));
            }

            return PrimaryKeyJoinCache;
        }

        if (context.Operation.ActionType == BulkOperationActionType.Update)
        {
            if (string.IsNullOrEmpty(UpdateKeyCache))
            {
                // An update key formula takes the place of the staging side of that key's
                // comparison.
                if (context.Operation.Config.PrimaryKeys.Count > 1)
                    UpdateKeyCache = string.Join(" AND ", context.Operation.Config.PrimaryKeys.Select(c => c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaPrimaryKeyUpdateValue)
                        ? "DestinationTable." + c.DestinationName + " = " + c.Mapping.FormulaPrimaryKeyUpdateValue
                        : "(DestinationTable." + c.DestinationName + " = StagingTable." + c.StagingName + " OR (DestinationTable." + c.DestinationName + " IS NULL AND StagingTable." + c.StagingName + " IS NULL))"));
                else
                    UpdateKeyCache = string.Join(" AND ", context.Operation.Config.PrimaryKeys.Select(c => c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaPrimaryKeyUpdateValue)
                        ? "DestinationTable." + c.DestinationName + " = " + c.Mapping.FormulaPrimaryKeyUpdateValue
                        : "DestinationTable." + c.DestinationName + " = StagingTable." + c.StagingName));

                // UpdatePrimaryKeyAndFormula is appended as raw SQL to the key join, which narrows
                // the rows matched for update.
                if (!string.IsNullOrEmpty(context.Operation.UpdatePrimaryKeyAndFormula))
                {
                    UpdateKeyCache = UpdateKeyCache + " AND " + context.Operation.UpdatePrimaryKeyAndFormula;
                }
            }

            return UpdateKeyCache;
        }

        if (context.Operation.ActionType == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(DeleteKeyCache))
            {
                // Same shape as the update join, using the delete key formula.
                if (context.Operation.Config.PrimaryKeys.Count > 1)
                    DeleteKeyCache = string.Join(" AND ", context.Operation.Config.PrimaryKeys.Select(c => c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaPrimaryKeyDeleteValue)
                        ? "DestinationTable." + c.DestinationName + " = " + c.Mapping.FormulaPrimaryKeyDeleteValue
                        : "(DestinationTable." + c.DestinationName + " = StagingTable." + c.StagingName + " OR (DestinationTable." + c.DestinationName + " IS NULL AND StagingTable." + c.StagingName + " IS NULL))"));
                else
                    DeleteKeyCache = string.Join(" AND ", context.Operation.Config.PrimaryKeys.Select(c => c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaPrimaryKeyDeleteValue)
                        ? "DestinationTable." + c.DestinationName + " = " + c.Mapping.FormulaPrimaryKeyDeleteValue
                        : "DestinationTable." + c.DestinationName + " = StagingTable." + c.StagingName));
            }

            return DeleteKeyCache;
        }

        if (context.Operation.ActionType == BulkOperationActionType.Merge)
        {
            if (string.IsNullOrEmpty(MergeKeyCache))
            {
                // Same shape again, using the merge key formula.
                if (context.Operation.Config.PrimaryKeys.Count > 1)
                    MergeKeyCache = string.Join(" AND ", context.Operation.Config.PrimaryKeys.Select(c => c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaPrimaryKeyMergeValue)
                        ? "DestinationTable." + c.DestinationName + " = " + c.Mapping.FormulaPrimaryKeyMergeValue
                        : "(DestinationTable." + c.DestinationName + " = StagingTable." + c.StagingName + " OR (DestinationTable." + c.DestinationName + " IS NULL AND StagingTable." + c.StagingName + " IS NULL))"));
                else
                    MergeKeyCache = string.Join(" AND ", context.Operation.Config.PrimaryKeys.Select(c => c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaPrimaryKeyMergeValue)
                        ? "DestinationTable." + c.DestinationName + " = " + c.Mapping.FormulaPrimaryKeyMergeValue
                        : "DestinationTable." + c.DestinationName + " = StagingTable." + c.StagingName));
            }

            return MergeKeyCache;
        }

        if (context.Operation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (string.IsNullOrEmpty(SynchronizeKeyCache))
            {
                // Synchronize uses its own key formula; GetDeleteSubsetJoin applies that formula
                // to the subset keys as well.
                if (context.Operation.Config.PrimaryKeys.Count > 1)
                    SynchronizeKeyCache = string.Join(" AND ", context.Operation.Config.PrimaryKeys.Select(c => c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaPrimaryKeySynchronizeValue)
                        ? "DestinationTable." + c.DestinationName + " = " + c.Mapping.FormulaPrimaryKeySynchronizeValue
                        : "(DestinationTable." + c.DestinationName + " = StagingTable." + c.StagingName + " OR (DestinationTable." + c.DestinationName + " IS NULL AND StagingTable." + c.StagingName + " IS NULL))"));
                else
                    SynchronizeKeyCache = string.Join(" AND ", context.Operation.Config.PrimaryKeys.Select(c => c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaPrimaryKeySynchronizeValue)
                        ? "DestinationTable." + c.DestinationName + " = " + c.Mapping.FormulaPrimaryKeySynchronizeValue
                        : "DestinationTable." + c.DestinationName + " = StagingTable." + c.StagingName));
            }

            return SynchronizeKeyCache;
        }

        // Any other action type has no key join, so building a statement for it stops here.
        throw new Exception("Unsupported Action!!!");
    }

    public string GetDeleteSubsetJoin(BulkOperationContext context)
    {
        // Only synchronize has subset delete keys, so any other action type is rejected.
        if (context.Operation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (string.IsNullOrEmpty(DeleteSubsetKeyCache))
            {
                // Same NULL-safe rule as the key joins: NULL-safe comparisons when there are
                // several subset keys, plain equality for one.
                if (context.Operation.Config.ColumnMappingsSynchronizeDeleteKeys.Count > 1)
                    DeleteSubsetKeyCache = string.Join(" AND ", context.Operation.Config.ColumnMappingsSynchronizeDeleteKeys.Select(c => c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaPrimaryKeySynchronizeValue)
                        ? "DestinationTable." + c.DestinationName + " = " + c.Mapping.FormulaPrimaryKeySynchronizeValue
                        : "(DestinationTable." + c.DestinationName + " = StagingTable." + c.StagingName + " OR (DestinationTable." + c.DestinationName + " IS NULL AND StagingTable." + c.StagingName + " IS NULL))"));
                else
                    DeleteSubsetKeyCache = string.Join(" AND ", context.Operation.Config.ColumnMappingsSynchronizeDeleteKeys.Select(c => c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaPrimaryKeySynchronizeValue)
                        ? "DestinationTable." + c.DestinationName + " = " + c.Mapping.FormulaPrimaryKeySynchronizeValue
                        : "DestinationTable." + c.DestinationName + " = StagingTable." + c.StagingName));
            }

            return DeleteSubsetKeyCache;
        }

        throw new Exception("Unsupported Action!!!");
    }

    /// <summary>
    /// Builds the select list for SELECT TOP 0 INTO, where each expression only sets the type of
    /// its temporary column, because no rows are copied.
    /// </summary>
    public string GetTemporaryColumnNames(BulkOperationContext context)
    {
        if (context.Operation.ActionType == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(TemporaryColumnNamesCache))
            {
                TemporaryColumnNamesCache = string.Join(", ", context.Operation.Config.KeyStagingColumns.Select(c =>
                {
                    // The row-index column has no destination column; an integer literal gives it
                    // an INT type.
                    if (c.IsRowIndex)
                        return "0 AS " + c.StagingName;
                    if (c.Column != null && c.Column.IsNullable)
                        return "CONVERT(INT, 1) AS " + c.StagingName;
                    // Other columns take the destination column's own type under the staging name.
                    return c.DestinationName + " AS " + c.StagingName;
                }));
            }

            return TemporaryColumnNamesCache;
        }

        if (string.IsNullOrEmpty(TemporaryColumnDefinitionsCache))
        {
            TemporaryColumnDefinitionsCache = string.Join(", ", context.Operation.Config.StagingColumns.Select(c =>
            {
                if (c.IsRowIndex)
                    return "1 AS " + c.StagingName;
                if (c.Column != null && c.Column.IsNullable)
                    return "CONVERT(INT, 1) AS " + c.StagingName;
                return c.DestinationName + " AS " + c.StagingName;
            }));
        }

        return TemporaryColumnDefinitionsCache;
    }

    public string GetTemporaryColumnDefinitions(BulkOperationContext context)
    {
        if (context.Operation.ActionType == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(TemporaryColumnNamesCache))
            {
                // Each definition is the staging name followed by Column.Schema; a schema of "INT
                // NULL" on staging name S_Id gives "S_Id INT NULL".
                TemporaryColumnNamesCache = string.Join(", ", context.Operation.Config.KeyStagingColumns.Select(c => c.StagingName + " " + c.Column.Schema));
            }

            return TemporaryColumnNamesCache;
        }

        if (string.IsNullOrEmpty(TemporaryColumnDefinitionsCache))
        {
            // Non-delete actions define every staging column, in StagingColumns order, which is
            // the order BuildStagingUnionSql stages values in.
            TemporaryColumnDefinitionsCache = string.Join(", ", context.Operation.Config.StagingColumns.Select(c => c.StagingName + " " + c.Column.Schema));
        }

        return TemporaryColumnDefinitionsCache;
    }

    public string GetRowNumberFilter(BulkOperationContext context)
    {
        // The filter is used only with duplicate keys allowed, since only then does the staging
        // source carry ZZZ_Row_Number.
        if (!context.Operation._allowDuplicateKeys)
        {
            return "";
        }

        if (context.Operation.Config.PrimaryKeys.Count <= 0)
        {
            return "";
        }

        // Same column choice as GetInsertColumnNames, so the check below looks at the columns
        // actually inserted.
        List<ColumnMapping2> columns = (context.Operation.ActionType == BulkOperationActionType.Merge && context.Operation._mergeKeepIdentity) || (context.Operation.ActionType == BulkOperationActionType.Synchronize && context.Operation._synchronizeKeepIdentity) || (context.Operation.ActionType == BulkOperationActionType.Insert && context.Operation._insertKeepIdentity)
            ? context.Operation.Config.AllInsertColumns
            : context.Operation.Config.InsertColumns;

        // The filter is added only when every primary key column is itself inserted; otherwise the
        // result is empty and every unmatched row is inserted.
        if (!context.Operation.Config.PrimaryKeys.All(key => columns.Exists(c => key.Column == c.Column)))
        {
            return "";
        }

        // Inserts only the last row given per key, or rows whose keys are all NULL. Rows at index
        // 0 and 1 with key 5 number 2 and 1, so only index 1 is inserted; NULL-key rows share one
        // partition, but the IS NULL branch lets all of them through.
        StringBuilder sb = new StringBuilder();
        sb.AppendLine(" AND (ZZZ_Row_Number = 1 OR (");
        sb.AppendLine(string.Join(" AND ", context.Operation.Config.PrimaryKeys.Select(c => "StagingTable." + c.StagingName + " IS NULL")));
        sb.AppendLine("))");
        return sb.ToString();
    }

    public string GetUpdateSetClause(BulkOperationContext context)
    {
        if (string.IsNullOrEmpty(UpdateSetCache))
        {
            // Ignore flags per action, on the column and on its mapping, as in the insert filters;
            // Insert and Delete skip them.
            UpdateSetCache = string.Join(", ", context.Operation.Config.UpdateColumns.Where(c =>
            {
                if (context.Operation.ActionType == BulkOperationActionType.Update)
                {
                    if (c.IsIgnoredOnUpdate)
                        return false;
                    if (c.Mapping != null && c.Mapping.IgnoreOnUpdate)
                        return false;
                }
                if (context.Operation.ActionType == BulkOperationActionType.Merge && (c.IsIgnoredOnMergeUpdate || c.Mapping != null && c.Mapping.IgnoreOnMergeUpdate))
                    return false;
                if (context.Operation.ActionType == BulkOperationActionType.Synchronize)
                {
                    if (c.IsIgnoredOnSynchronizeUpdate)
                        return false;
                    return c.Mapping == null || !c.Mapping.IgnoreOnSynchronizeUpdate;
                }

                return true;
            }).Select(c =>
            {
                // First match wins: mapping coalesce, then merge-wide coalesce, then column
                // coalesce (all keep the destination value when staging is NULL), then
                // destination-first coalesce, then a formula, then plain assignment. For Name it
                // gives "Name = ISNULL(StagingTable.S_Name, DestinationTable.Name)".
                if (c.Mapping != null && c.Mapping.FormulaType == ColumnMappingFormulaType.MergeUpdateUseCoalesce)
                    return c.DestinationName + " = ISNULL(StagingTable." + c.StagingName + ", DestinationTable." + c.DestinationName + ")";
                if (context.Operation.ActionType == BulkOperationActionType.Merge && context.Operation.OnMergeUpdateUseCoalesce)
                    return c.DestinationName + " = ISNULL(StagingTable." + c.StagingName + ", DestinationTable." + c.DestinationName + ")";
                if (c.CoalesceOnMergeUpdate)
                    return c.DestinationName + " = ISNULL(StagingTable." + c.StagingName + ", DestinationTable." + c.DestinationName + ")";
                // Destination first: a non-NULL destination value is kept and only a NULL one is
                // filled from staging.
                if (c.CoalesceDestinationOnMergeUpdate)
                    return c.DestinationName + " = ISNULL(DestinationTable." + c.DestinationName + ", StagingTable." + c.StagingName + ")";
                if (c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaUpdateValue))
                    return c.DestinationName + " = " + c.Mapping.FormulaUpdateValue;

                return c.DestinationName + " = StagingTable." + c.StagingName;
            }));
        }

        return UpdateSetCache;
    }
}
