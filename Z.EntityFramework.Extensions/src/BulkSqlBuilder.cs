/*
 * Builds batch SQL for bulk delete, insert, update and synchronize by filling "@(Model.X)"
 * placeholders in the template constants with plain string replacement; the templates use MySQL
 * forms such as LOCK TABLES and LAST_INSERT_ID, plus two T-SQL MERGE templates. Each Append method
 * picks a template from the operation's audit, output-column and transaction settings. It then
 * fills in the table name, column lists and key joins from the cached Build helpers. Next it calls
 * ExpandStagingTable, which turns the batch's rows into a UNION ALL of parameter SELECTs and adds
 * those parameters to the command. The text is appended to the command, and an Apply method must
 * then run with the same context to fill the parameter values row by row from context.RowIndex.
 */
using System;
using System.Data.Linq;
using System.CodeDom;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Linq.Mapping;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Xml.XPath;
using Z.BulkOperations;
using Microsoft.CSharp.RuntimeBinder;

/// <summary>
/// Holds the SQL templates and per-instance caches of generated SQL fragments; no cache is keyed by
/// context, so each one reflects the first context this instance builds it from.
/// </summary>
internal class BulkSqlBuilder
{
	/// <summary>
	/// Template for a LINQ to SQL XML mapping with one Table and Type; BuildMapping fills in the
	/// table name, the entity type and the Column elements.
	/// </summary>
	internal const string MappingXmlTemplate = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n<Database Name=\"DRALAVEL_Projects\" xmlns=\"http://schemas.microsoft.com/linqtosql/mapping/2007\">\r\n\t<Table Name=\"@(Model.DestinationTableName)\" Member=\"@(Model.EntityType)\">\r\n\t\t<Type Name=\"@(Model.EntityType)\">\r\n\t\t\t@(Model.ColumnMappings)\r\n\t\t</Type>\r\n\t</Table>\r\n</Database>";
	/// <summary>
	/// Removes each destination row that matches a staging row on the key join; the staging table
	/// is the UNION ALL of parameter rows built by ExpandStagingTableValues.
	/// </summary>
	internal const string DeleteSql = "DELETE  DestinationTable\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n;";
	/// <summary>
	/// The select of old values runs before the delete because the rows are gone afterwards; both
	/// statements expand the same staging text and so bind one set of parameters.
	/// </summary>
	internal const string DeleteWithOutputSql = "SELECT StagingTable.DRALAVEL_Index, 'DELETE' AS $action, @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin);\r\n\r\nDELETE  DestinationTable\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n;";
	/// <summary>
	/// Copies staging rows into the listed columns; the WhereNotExists slot is either empty or a
	/// NOT EXISTS clause from BuildNotExistsClause.
	/// </summary>
	internal const string InsertSql = "INSERT  INTO @(Model.DestinationTableName)\r\n(@(Model.InsertColumnNames))\r\nSELECT  @(Model.InsertStagingNames)\r\nFROM    (\r\n@(Model.StagingTable)\r\n) AS StagingTable@(Model.WhereNotExists)\r\nORDER BY DRALAVEL_Index;\r\n";
	/// <summary>
	/// The trailing select reads back the rows just inserted as the identity range from
	/// LAST_INSERT_ID() up to LAST_INSERT_ID() + row_count(). For example, a first id of 100 and 3
	/// rows gives ids 100, 101 and 102. The insert is ordered by DRALAVEL_Index so that ids follow
	/// staging order.
	/// </summary>
	internal const string InsertWithOutputSql = "\r\nINSERT  INTO @(Model.DestinationTableName)\r\n(@(Model.InsertColumnNames))\r\nSELECT  @(Model.InsertStagingNames)\r\nFROM    (\r\n@(Model.StagingTable)\r\n) AS StagingTable@(Model.WhereNotExists)\r\nORDER BY DRALAVEL_Index;\r\n\r\nSELECT  @(Model.IdentityColumnName) AS DRALAVEL_Index,\r\n        'INSERT' AS $action,\r\n        @(Model.OutputInserted)\r\nFROM     @(Model.DestinationTableName) AS DestinationTable\r\nWHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()\r\n        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()\r\nORDER BY @(Model.IdentityColumnName);\r\n";
	/// <summary>
	/// Same insert and identity read-back as InsertWithOutputSql, wrapped in LOCK TABLES so no
	/// other session writes the table between the insert and the range select; MySQL requires the
	/// DestinationTable alias to be locked as its own entry. AppendInsertCommand picks it when
	/// there is no transaction.
	/// </summary>
	internal const string InsertWithLockSql = "LOCK TABLES @(Model.DestinationTableName) WRITE, @(Model.DestinationTableName) AS DestinationTable READ;\r\n\r\nINSERT  INTO @(Model.DestinationTableName)\r\n(@(Model.InsertColumnNames))\r\nSELECT  @(Model.InsertStagingNames)\r\nFROM    (\r\n@(Model.StagingTable)\r\n) AS StagingTable@(Model.WhereNotExists)\r\nORDER BY DRALAVEL_Index;\r\n\r\nSELECT  @(Model.IdentityColumnName) AS DRALAVEL_Index,\r\n        'INSERT' AS $action,\r\n        @(Model.OutputInserted)\r\nFROM     @(Model.DestinationTableName) AS DestinationTable\r\nWHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()\r\n        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()\r\nORDER BY @(Model.IdentityColumnName);\r\n\r\nUNLOCK TABLES;\r\n";
	/// <summary>
	/// Used when there are no insert columns: each "()" inserts one row made entirely of column
	/// defaults.
	/// </summary>
	internal const string InsertValuesSql = "INSERT  INTO @(Model.DestinationTableName)\r\nVALUES @(Model.EmptyValueList)\r\n;";
	/// <summary>
	/// Default-value rows followed by the identity-range read-back, chosen when output is needed
	/// inside a transaction.
	/// </summary>
	internal const string InsertValuesWithOutputSql = "\r\nINSERT  INTO @(Model.DestinationTableName)\r\nVALUES @(Model.EmptyValueList);\r\n\r\nSELECT  @(Model.IdentityColumnName) AS DRALAVEL_Index,\r\n        'INSERT' AS $action,\r\n        @(Model.OutputInserted)\r\nFROM     @(Model.DestinationTableName) AS DestinationTable\r\nWHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()\r\n        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()\r\nORDER BY @(Model.IdentityColumnName);\r\n";
	/// <summary>
	/// Locked form of InsertValuesWithOutputSql, chosen when output is needed and there is no
	/// transaction.
	/// </summary>
	internal const string InsertValuesWithLockSql = "LOCK TABLES @(Model.DestinationTableName) WRITE, @(Model.DestinationTableName) AS DestinationTable READ;\r\n\r\nINSERT  INTO @(Model.DestinationTableName)\r\nVALUES @(Model.EmptyValueList);\r\n\r\nSELECT  @(Model.IdentityColumnName) AS DRALAVEL_Index,\r\n        'INSERT' AS $action,\r\n        @(Model.OutputInserted)\r\nFROM     @(Model.DestinationTableName) AS DestinationTable\r\nWHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()\r\n        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()\r\nORDER BY @(Model.IdentityColumnName);\r\n\r\nUNLOCK TABLES;\r\n";
	/// <summary>
	/// Multi-table UPDATE that joins the staging rows on the key and assigns the SET list from
	/// BuildUpdateSetNames.
	/// </summary>
	internal const string UpdateSql = "UPDATE  @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nSET     @(Model.UpdateSetStagingNames)\r\n;";
	/// <summary>
	/// Reads the new values after the update; chosen when output columns exist without audit.
	/// </summary>
	internal const string UpdateWithOutputSql = "UPDATE  @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nSET     @(Model.UpdateSetStagingNames);\r\n\r\nSELECT StagingTable.DRALAVEL_Index, 'UPDATE' AS $action, @(Model.OutputInserted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n;";
	/// <summary>
	/// Audit variant: the first select records values before the update and the last records them
	/// after, both tagged 'UPDATE'.
	/// </summary>
	internal const string UpdateWithOutputBothSql = "SELECT StagingTable.DRALAVEL_Index, 'UPDATE' AS $action, @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin);\r\n\r\nUPDATE  @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nSET     @(Model.UpdateSetStagingNames);\r\n\r\nSELECT StagingTable.DRALAVEL_Index, 'UPDATE' AS $action, @(Model.OutputInserted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin);\r\n";
	/// <summary>
	/// Insert half of a synchronize: only staging rows with no key match in the destination are
	/// inserted, using the key join rather than the WhereNotExists slot.
	/// </summary>
	internal const string InsertNotExistsSql = "INSERT  INTO @(Model.DestinationTableName)\r\n(@(Model.InsertColumnNames))\r\nSELECT  @(Model.InsertStagingNames)\r\nFROM    (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE \r\n    @(Model.PrimaryKeyStagingJoin)\r\n);";
	/// <summary>
	/// Same as InsertNotExistsSql plus ORDER BY DRALAVEL_Index; the lock templates place it through
	/// @(Model.InsertOrderBy) so identities are assigned in staging order before the range
	/// read-back.
	/// </summary>
	internal const string InsertNotExistsOrderedSql = "INSERT  INTO @(Model.DestinationTableName)\r\n(@(Model.InsertColumnNames))\r\nSELECT  @(Model.InsertStagingNames)\r\nFROM    (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE \r\n    @(Model.PrimaryKeyStagingJoin)\r\n)\r\nORDER BY DRALAVEL_Index;";
	/// <summary>
	/// Update half of a synchronize, placed into the @(Model.Update) slot only when the SET list is
	/// not empty.
	/// </summary>
	internal const string UpdateOnlySql = "UPDATE  @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nSET     @(Model.UpdateSetStagingNames);";
	/// <summary>
	/// Synchronize without output or audit: the update then the insert, with either slot left empty
	/// when it has no columns.
	/// </summary>
	internal const string UpdateInsertTemplate = "@(Model.Update)\r\n\r\n@(Model.Insert)";
	/// <summary>
	/// The first select captures values before the update and the last select captures them after.
	/// The INSERT half of the union reads rows by identity range, so DRALAVEL_Index there holds the
	/// identity rather than the staging index.
	/// </summary>
	internal const string SynchronizeWithIdentitySql = "SELECT StagingTable.DRALAVEL_Index, 'UPDATE' AS $action, @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin);\r\n\r\n@(Model.Update)\r\n\r\n@(Model.Insert)\r\n\r\nSELECT StagingTable.DRALAVEL_Index, 'UPDATE' AS $action, @(Model.OutputInserted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nUNION ALL\r\nSELECT  @(Model.IdentityColumnName) AS DRALAVEL_Index,\r\n        'INSERT' AS $action,\r\n        @(Model.OutputInserted)\r\nFROM     @(Model.DestinationTableName) AS DestinationTable\r\nWHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()\r\n        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()\r\nORDER BY DRALAVEL_Index;\r\n";
	/// <summary>
	/// Audit synchronize without a transaction. The update and its before and after selects run
	/// unlocked, the lock covers only the ordered insert and its identity read-back, and both the
	/// table and its alias are locked WRITE.
	/// </summary>
	internal const string SynchronizeWithLockSql = "SELECT StagingTable.DRALAVEL_Index, 'UPDATE' AS $action, @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin);\r\n\r\n@(Model.Update)\r\n\r\nSELECT StagingTable.DRALAVEL_Index, 'UPDATE' AS $action, @(Model.OutputInserted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin);\r\n\r\nLOCK TABLES @(Model.DestinationTableName) WRITE, @(Model.DestinationTableName) AS DestinationTable WRITE;\r\n\r\n@(Model.InsertOrderBy)\r\n\r\nSELECT  @(Model.IdentityColumnName) AS DRALAVEL_Index,\r\n        'INSERT' AS $action,\r\n        @(Model.OutputInserted)\r\nFROM     @(Model.DestinationTableName) AS DestinationTable\r\nWHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()\r\n        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()\r\nORDER BY DRALAVEL_Index;\r\n\r\nUNLOCK TABLES;\r\n";
	/// <summary>
	/// Output-column synchronize inside a transaction: after the update and insert, one UNION ALL
	/// result returns updated rows by staging index and inserted rows by identity.
	/// </summary>
	internal const string SynchronizeUnionSql = "\r\n@(Model.Update)\r\n\r\n@(Model.Insert)\r\n\r\nSELECT StagingTable.DRALAVEL_Index, 'UPDATE' AS $action, @(Model.OutputInserted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nUNION ALL\r\nSELECT  @(Model.IdentityColumnName) AS DRALAVEL_Index,\r\n        'INSERT' AS $action,\r\n        @(Model.OutputInserted)\r\nFROM     @(Model.DestinationTableName) AS DestinationTable\r\nWHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()\r\n        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()\r\nORDER BY DRALAVEL_Index;\r\n";
	/// <summary>
	/// Output-column synchronize without a transaction; it has the same locking layout as
	/// SynchronizeWithLockSql but no before-update select.
	/// </summary>
	internal const string SynchronizeLockSql = "\r\n@(Model.Update)\r\n\r\nSELECT StagingTable.DRALAVEL_Index, 'UPDATE' AS $action, @(Model.OutputInserted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin);\r\n\r\nLOCK TABLES @(Model.DestinationTableName) WRITE, @(Model.DestinationTableName) AS DestinationTable WRITE;\r\n\r\n@(Model.InsertOrderBy)\r\n\r\nSELECT  @(Model.IdentityColumnName) AS DRALAVEL_Index,\r\n        'INSERT' AS $action,\r\n        @(Model.OutputInserted)\r\nFROM     @(Model.DestinationTableName) AS DestinationTable\r\nWHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()\r\n        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()\r\nORDER BY DRALAVEL_Index;\r\n\r\nUNLOCK TABLES;\r\n";
	/// <summary>
	/// MERGE with HOLDLOCK that has only a WHEN NOT MATCHED branch, so it inserts staging rows with
	/// no key match and leaves matched rows alone.
	/// </summary>
	internal const string MergeSql = "MERGE INTO @(Model.DestinationTableName) WITH (HOLDLOCK) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\n;";
	/// <summary>
	/// Same merge with an OUTPUT clause that returns the action, the staging index and the deleted
	/// and inserted column lists.
	/// </summary>
	internal const string MergeWithOutputSql = "MERGE INTO @(Model.DestinationTableName) WITH (HOLDLOCK) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\nOUTPUT\r\n    $action,\r\n    StagingTable.DRALAVEL_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n;";

	/// <summary>
	/// Comma-separated destination column names for inserts, built once by BuildInsertColumnNames.
	/// </summary>
	public string InsertColumnNamesCache;
	public string InsertStagingNamesCache;
	/// <summary>
	/// Select list of old values; it holds "1" when no deleted columns are configured.
	/// </summary>
	public string OutputDeletedCache;
	public string OutputInsertedCache;
	/// <summary>
	/// Each of the four join caches belongs to one action type in BuildPrimaryKeyJoin, so switching
	/// ActionType does not return another action's join.
	/// </summary>
	public string DeleteJoinCache;
	public string MergeJoinCache;
	public string JoinCache;
	public string SyncJoinCache;
	public string UnusedCache;
	public string ReservedCache;
	/// <summary>
	/// SET list built once by BuildUpdateSetNames and shared by update and synchronize.
	/// </summary>
	public string UpdateSetCache;

	/// <summary>
	/// Sets a parameter's value and provider type; the default is the MySQL setter, and
	/// ExpandStagingTableValues calls it with each column's default value when the parameter is
	/// created.
	/// </summary>
	public Action<DbParameter, object> ParameterValueSetter = new Action<DbParameter, object>(ProviderParameterSetters.SetMySqlDbType);

	/// <summary>
	/// Builds a delete batch for the context's rows, with the audit flag choosing between the plain
	/// and output templates. The key join comes from BuildPrimaryKeyJoin, which chooses by the
	/// operation's ActionType rather than by this method.
	/// </summary>
	public void AppendDeleteCommand(BulkOperationContext context, DbCommand command)
	{
		BulkOperation bulkOperation = context.Operation;
		bool isOutput = bulkOperation.CollectAudit;
		string text = isOutput ? DeleteWithOutputSql : DeleteSql;
		text = text.Replace("@(Model.DestinationTableName)", bulkOperation.Config.DestinationTableName).Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(context)).Replace("@(Model.RowNumberCondition)", bulkOperation._allowDuplicateKeys ? "AND DRALAVEL_Row_Number = 1 " : "");
		text = ExpandStagingTable(context, command, text);
		if (isOutput)
		{
			// Filled after the staging expansion; BuildOutputDeletedColumns falls back to "1" when
			// no deleted columns are configured.
			text = text.Replace("@(Model.OutputDeleted)", BuildOutputDeletedColumns(context));
		}
		command.CommandText += text;
	}
	/// <summary>
	/// Chooses among six insert templates: column insert or default-value rows, each as plain,
	/// identity read-back inside a transaction, or locked read-back without one. Output is needed
	/// when auditing or when any output column is configured.
	/// </summary>
	public void AppendInsertCommand(BulkOperationContext context, DbCommand command)
	{
		BulkOperation bulkOperation = context.Operation;
		bool hasOutput = bulkOperation.CollectAudit ? true : bulkOperation.Config.OutputColumns.Count > 0;
		bool hasTransaction = bulkOperation.Transaction != null;
		string text;
		if (bulkOperation.Config.InsertColumns.Count > 0)
		{
			text = hasOutput ? (hasTransaction ? InsertWithOutputSql : InsertWithLockSql) : InsertSql;
		}
		else
		{
			text = hasOutput ? (hasTransaction ? InsertValuesWithOutputSql : InsertValuesWithLockSql) : InsertValuesSql;
		}
		// WhereNotExists must be replaced first: the clause from BuildNotExistsClause itself
		// contains @(Model.DestinationTableName), which the next Replace fills.
		text = text.Replace("@(Model.WhereNotExists)", BuildNotExistsClause(context)).Replace("@(Model.DestinationTableName)", bulkOperation.Config.DestinationTableName).Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(context)).Replace("@(Model.InsertStagingNames)", BuildInsertStagingNames(context));
		// Runs even for the VALUES templates, which have no staging slot, so the per-row
		// parameters still exist on the command when SetRowParameters looks them up.
		text = ExpandStagingTable(context, command, text);
		if (bulkOperation.Config.InsertColumns.Count == 0)
		{
			// Rows run from EndOrdinal up to StartOrdinal inclusive, so StartOrdinal 12 and
			// EndOrdinal 10 give 3 rows and the list "(), (), ()".
			int rowCount = context.StartOrdinal - context.EndOrdinal + 1;
			StringBuilder stringBuilder = new StringBuilder();
			for (int row = 0; row < rowCount; row++)
			{
				if (row > 0)
				{
					stringBuilder.Append(", ");
				}
				stringBuilder.Append("()");
			}
			text = text.Replace("@(Model.EmptyValueList)", stringBuilder.ToString());
		}
		if (hasOutput)
		{
			// The identity column name comes from Config.Table.Identity.TypeName and serves both
			// as the returned index and as the bounds of the read-back range.
			text = text.Replace("@(Model.OutputInserted)", BuildOutputInsertedColumns(context)).Replace("@(Model.IdentityColumnName)", bulkOperation.Config.Table.Identity.TypeName);
		}
		command.CommandText += text;
	}
	/// <summary>
	/// Composes update then insert. Audit chooses the templates with a before-update select, output
	/// columns alone choose the union or lock ones, and with neither the plain UpdateInsertTemplate
	/// is used; a transaction selects the unlocked form.
	/// </summary>
	public void AppendSynchronizeCommand(BulkOperationContext context, DbCommand command)
	{
		BulkOperation bulkOperation = context.Operation;
		bool hasOutput = bulkOperation.Config.OutputColumns.Count > 0;
		bool isOutput = bulkOperation.CollectAudit;
		bool hasTransaction = bulkOperation.Transaction != null;
		string text = isOutput ? (hasTransaction ? SynchronizeWithIdentitySql : SynchronizeWithLockSql) : (hasOutput ? (hasTransaction ? SynchronizeUnionSql : SynchronizeLockSql) : UpdateInsertTemplate);
		bool noInsert = false;
		bool noUpdate = false;
		string updateSetNames = "";
		string insertStagingNames = "";
		// The update slot is filled only when there are update columns; otherwise the batch has no
		// UPDATE and noUpdate is set.
		if (bulkOperation.Config.UpdateColumns.Count > 0)
		{
			updateSetNames = BuildUpdateSetNames(context);
			if (updateSetNames.Length == 0)
			{
				text = text.Replace("@(Model.Update)", "");
				noUpdate = true;
			}
			else
			{
				text = text.Replace("@(Model.Update)", UpdateOnlySql);
			}
		}
		else
		{
			text = text.Replace("@(Model.Update)", "");
			noUpdate = true;
		}
		// Insert staging names are empty only when there is no insert column, in which case both
		// insert slots are cleared.
		insertStagingNames = BuildInsertStagingNames(context);
		if (insertStagingNames.Length == 0)
		{
			text = text.Replace("@(Model.Insert)", "").Replace("@(Model.InsertOrderBy)", "");
			noInsert = true;
		}
		else
		{
			// Both slots are replaced because only the lock templates contain
			// @(Model.InsertOrderBy) and only the others contain @(Model.Insert); Replace leaves
			// text without a slot unchanged.
			text = text.Replace("@(Model.Insert)", InsertNotExistsSql).Replace("@(Model.InsertOrderBy)", InsertNotExistsOrderedSql);
		}
		// With neither half there is nothing to run, so the batch is refused.
		if (noInsert & noUpdate)
		{
			throw new Exception("A BulkMerge requires either columns to UPDATE or column to INSERT.");
		}
		// This chain runs after the slots are filled because UpdateOnlySql and the insert
		// templates bring their own placeholders for the table, join, SET list and column lists.
		text = text.Replace("@(Model.DestinationTableName)", bulkOperation.Config.DestinationTableName).Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(context)).Replace("@(Model.UpdateSetStagingNames)", updateSetNames).Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(context)).Replace("@(Model.InsertStagingNames)", insertStagingNames).Replace("@(Model.RowNumberCondition)", bulkOperation._allowDuplicateKeys ? "AND DRALAVEL_Row_Number = 1 " : "");
		// The inserted templates reference @(Model.StagingTable) several times, and each
		// occurrence becomes the same parameter rows.
		text = ExpandStagingTable(context, command, text);
		if (hasOutput | isOutput)
		{
			text = text.Replace("@(Model.OutputDeleted)", BuildOutputDeletedColumns(context)).Replace("@(Model.OutputInserted)", BuildOutputInsertedColumns(context)).Replace("@(Model.IdentityColumnName)", bulkOperation.Config.Table.Identity.TypeName);
		}
		command.CommandText += text;
	}
	/// <summary>
	/// Single entry point used by every Append method; it delegates to the parameter-row expansion.
	/// </summary>
	public string ExpandStagingTable(BulkOperationContext context, DbCommand command, string sql)
	{
		return ExpandStagingTableValues(context, command, sql);
	}
	public string ExpandStagingTableValues(BulkOperationContext context, DbCommand command, string sql)
	{
		BulkOperation bulkOperation = context.Operation;
		// SetRowParameters must pick the same list, or parameter lookups fail.
		List<ColumnMapping2> columnMappings = bulkOperation.Config.StagingColumns;
		List<string> rowSelects = new List<string>();
		for (int j = context.EndOrdinal; j <= context.StartOrdinal; j++)
		{
			List<string> columnParameters = new List<string>();
			for (int k = 0; k < columnMappings.Count; k++)
			{
				ColumnMapping2 columnMapping = columnMappings[k];
				// The parameter name is the prefix, then the row, then "_", then the column index,
				// then the suffix. The row is absolute when _commandParameterAddRowIndex is set and relative
				// to EndOrdinal otherwise. For example, with prefix "p", EndOrdinal 10, row 12 and
				// column 3, the name is "@p2_3" in the relative case and "@p12_3" in the absolute
				// case, before the suffix is added.
				string parameterName = "@" + context.Operation._commandParameterPrefix + (context.Operation._commandParameterAddRowIndex ? j + "_" : (j - context.EndOrdinal) + "_") + k + context.Operation.CommandParameterSuffix;
				columnParameters.Add(parameterName + " AS " + columnMapping.StagingName);
				DbParameter dbParameter = command.CreateParameter();
				dbParameter.ParameterName = parameterName;
				ParameterValueSetter(dbParameter, columnMapping.Column.DefaultValue);
				dbParameter.Size = columnMapping.Column.Scale;
				command.Parameters.Add(dbParameter);
			}
			rowSelects.Add("SELECT " + string.Join(", ", columnParameters));
		}
		// Because the text is appended to CommandText, several calls can build one batch; relative
		// names restart at 0 on each call, while absolute row numbering keeps them distinct.
		string replacement = string.Join(Environment.NewLine + "UNION ALL ", rowSelects);
		sql = sql.Replace("@(Model.StagingTable)", replacement);
		return sql;
	}
	/// <summary>
	/// Matches the Append signature so it can stand in for an operation kind this builder does not
	/// handle; it always throws.
	/// </summary>
	public void ThrowUnsupported(BulkOperationContext context, DbCommand command)
	{
		throw new Exception("Unsupported");
	}
	/// <summary>
	/// Audit picks the before-and-after template, output columns alone pick the after-only one, and
	/// otherwise a bare update is used. Output slots are filled only when one of the output
	/// templates was chosen.
	/// </summary>
	public void AppendUpdateCommand(BulkOperationContext context, DbCommand command)
	{
		BulkOperation bulkOperation = context.Operation;
		bool hasOutput = bulkOperation.Config.OutputColumns.Count > 0;
		bool isOutput = bulkOperation.CollectAudit;
		string text = isOutput ? UpdateWithOutputBothSql : (hasOutput ? UpdateWithOutputSql : UpdateSql);
		text = text.Replace("@(Model.DestinationTableName)", bulkOperation.Config.DestinationTableName).Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(context)).Replace("@(Model.UpdateSetStagingNames)", BuildUpdateSetNames(context)).Replace("@(Model.RowNumberCondition)", bulkOperation._allowDuplicateKeys ? "AND DRALAVEL_Row_Number = 1 " : "");
		text = ExpandStagingTable(context, command, text);
		if (isOutput | hasOutput)
		{
			text = text.Replace("@(Model.OutputDeleted)", BuildOutputDeletedColumns(context)).Replace("@(Model.OutputInserted)", BuildOutputInsertedColumns(context));
		}
		command.CommandText += text;
	}
	/// <summary>
	/// Creates a LINQ to SQL DataContext over the operation's connection. Its mapping is XML built
	/// from the template with the destination table, the element type's full name and one Column
	/// element per staging column, linking ColumnName to Source.ToString().
	/// </summary>
	public DataContext BuildMapping(BulkOperationContext context)
	{
		BulkOperation bulkOperation = context.Operation;
		string value = MappingXmlTemplate;
		value = value.Replace("@(Model.DestinationTableName)", bulkOperation.Config.DestinationTableName).Replace("@(Model.EntityType)", bulkOperation.ElementType.FullName).Replace("@(Model.ColumnMappings)", string.Join(Environment.NewLine, bulkOperation.Config.StagingColumns.Select((column) => "<Column Name=\"" + column.ColumnName + "\" Member=\"" + column.Source.ToString() + "\" />")));
		return new DataContext(bulkOperation.connection, System.Data.Linq.Mapping.XmlMappingSource.FromXml(value));
	}
	/// <summary>
	/// The Apply methods for insert, update, delete and merge all route to the same row filler,
	/// since every template binds its rows through the same staging parameters.
	/// </summary>
	public void ApplyInsertParameters(BulkOperationContext context, DbCommand command)
	{
		ApplyParameters(context, command);
	}
	public void ApplyUpdateParameters(BulkOperationContext context, DbCommand command)
	{
		ApplyParameters(context, command);
	}
	public void ApplyDeleteParameters(BulkOperationContext context, DbCommand command)
	{
		ApplyParameters(context, command);
	}
	public void ApplyParameters(BulkOperationContext context, DbCommand command)
	{
		SetRowParameters(context, command);
	}
	/// <summary>
	/// Fills the parameters created by ExpandStagingTableValues, so it must run with the same
	/// EndOrdinal to StartOrdinal range and naming settings. It advances context.RowIndex once per
	/// row, so each call consumes exactly that many rows. Null values are sent as DBNull.
	/// </summary>
	public void SetRowParameters(BulkOperationContext context, DbCommand command)
	{
		BulkOperation bulkOperation = context.Operation;
		List<ColumnMapping2> columnMappings = bulkOperation.Config.StagingColumns;
		if (bulkOperation.ActionType == BulkOperationActionType.Synchronize)
		{
			// For synchronize, context.LockHandle holds a DataTable that collects the key values
			// of the batch, one DataRow per row, with columns named by DestinationName.
			DataTable dataTable = (DataTable)context.LockHandle;
			for (int j = context.EndOrdinal; j <= context.StartOrdinal; j++)
			{
				DataRow dataRow = dataTable.NewRow();
				dataTable.Rows.Add(dataRow);
								// Moves to the row whose values GetValue reads below.
								context.RowIndex.MoveNext();
				for (int k = 0; k < columnMappings.Count; k++)
				{
					ColumnMapping2 columnMapping = columnMappings[k];
					string parameterName = "@" + context.Operation._commandParameterPrefix + (context.Operation._commandParameterAddRowIndex ? j + "_" : (j - context.EndOrdinal) + "_") + k + context.Operation.CommandParameterSuffix;
					object value = context.RowIndex.GetValue(columnMapping.Source);
					command.Parameters[parameterName].Value = value ?? DBNull.Value;
					// Only primary key columns are copied into the DataTable row.
					if (bulkOperation.Config.PrimaryKeys.Contains(columnMapping))
					{
						dataRow[columnMapping.DestinationName] = value;
					}
				}
			}
			return;
		}
		for (int j = context.EndOrdinal; j <= context.StartOrdinal; j++)
		{
			context.RowIndex.MoveNext();
			for (int k = 0; k < columnMappings.Count; k++)
			{
				ColumnMapping2 columnMapping = columnMappings[k];
				string parameterName = "@" + context.Operation._commandParameterPrefix + (context.Operation._commandParameterAddRowIndex ? j + "_" : (j - context.EndOrdinal) + "_") + k + context.Operation.CommandParameterSuffix;
				object value = context.RowIndex.GetValue(columnMapping.Source);
				command.Parameters[parameterName].Value = value ?? DBNull.Value;
			}
		}
	}
	/// <summary>
	/// Sets the IndexStart and IndexEnd parameters to 0 and int.MaxValue, a range that covers every
	/// index. Their names follow the row parameter pattern, with EndOrdinal and "_" inserted only
	/// in absolute mode, and the parameters must already be on the command.
	/// </summary>
	public void SetIndexRangeParameters(BulkOperationContext context, DbCommand command)
	{
		string indexStartName = "@" + context.Operation._commandParameterPrefix + (context.Operation._commandParameterAddRowIndex ? context.EndOrdinal + "_" : "") + "IndexStart" + context.Operation.CommandParameterSuffix;
		string indexEndName = "@" + context.Operation._commandParameterPrefix + (context.Operation._commandParameterAddRowIndex ? context.EndOrdinal + "_" : "") + "IndexEnd" + context.Operation.CommandParameterSuffix;
		command.Parameters[indexStartName].Value = 0;
		command.Parameters[indexEndName].Value = int.MaxValue;
	}
	public void ApplyMergeParameters(BulkOperationContext context, DbCommand command)
	{
		ApplyParameters(context, command);
	}
	/// <summary>
	/// The not-exists clause is produced only with InsertIfNotExists. Otherwise an insert does not
	/// skip rows that already exist.
	/// </summary>
	public string BuildNotExistsClause(BulkOperationContext context)
	{
		if (context.Operation.InsertIfNotExists)
		{
			// Each key column is compared to its staging value, or to FormulaPrimaryKeyUpdateValue
			// when one is set, and the comparisons are joined with AND.
			string text = string.Join(" AND ", context.Operation.Config.PrimaryKeys.Select((column) =>
			{
				if (column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.FormulaPrimaryKeyUpdateValue))
				{
					return "DestinationTable." + column.DestinationName + " = " + column.Mapping.FormulaPrimaryKeyUpdateValue;
				}
				return "DestinationTable." + column.DestinationName + " = StagingTable." + column.StagingName;
			}));
			// The returned text still holds @(Model.DestinationTableName), so it must be
			// substituted before that placeholder is replaced.
			return Environment.NewLine + "WHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE " + text + ")";
		}
		return "";
	}
	/// <summary>
	/// Cached after the first non-empty result; with _insertKeepIdentity the list is
	/// AllInsertColumns, otherwise InsertColumns.
	/// </summary>
	public string BuildInsertColumnNames(BulkOperationContext context)
	{
		if (string.IsNullOrEmpty(InsertColumnNamesCache))
		{
			List<ColumnMapping2> source = (context.Operation._insertKeepIdentity ? context.Operation.Config.AllInsertColumns : context.Operation.Config.InsertColumns);
			InsertColumnNamesCache = string.Join(", ", source.Select((column) => column.DestinationName));
		}
		return InsertColumnNamesCache;
	}
	/// <summary>
	/// Uses the same column list and order as BuildInsertColumnNames, so each staging expression
	/// lines up with its destination column; a FormulaInsertValue replaces the staging reference
	/// for that column.
	/// </summary>
	public string BuildInsertStagingNames(BulkOperationContext context)
	{
		if (string.IsNullOrEmpty(InsertStagingNamesCache))
		{
			List<ColumnMapping2> source = (context.Operation._insertKeepIdentity ? context.Operation.Config.AllInsertColumns : context.Operation.Config.InsertColumns);
			InsertStagingNamesCache = string.Join(", ", source.Select((column) =>
			{
				if (column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.FormulaInsertValue))
				{
					return column.Mapping.FormulaInsertValue;
				}
				return column.StagingName;
			}));
		}
		return InsertStagingNamesCache;
	}
	/// <summary>
	/// Selects each deleted column from DestinationTable under its staging name. An empty list
	/// becomes "1", which keeps the SELECT list after the template's comma valid and also lets the
	/// cache hold.
	/// </summary>
	public string BuildOutputDeletedColumns(BulkOperationContext context)
	{
		if (string.IsNullOrEmpty(OutputDeletedCache))
		{
			OutputDeletedCache = string.Join(", ", context.Operation.Config.DeletedColumns.Select((column) => "DestinationTable." + column.DestinationName + " AS " + column.StagingName));
			if (string.IsNullOrEmpty(OutputDeletedCache))
			{
				OutputDeletedCache = "1";
			}
		}
		return OutputDeletedCache;
	}
	/// <summary>
	/// Same shape as the deleted list but over InsertedColumns; it supplies the after-update and
	/// after-insert values.
	/// </summary>
	public string BuildOutputInsertedColumns(BulkOperationContext context)
	{
		if (string.IsNullOrEmpty(OutputInsertedCache))
		{
			OutputInsertedCache = string.Join(", ", context.Operation.Config.InsertedColumns.Select((column) => "DestinationTable." + column.DestinationName + " AS " + column.StagingName));
			if (string.IsNullOrEmpty(OutputInsertedCache))
			{
				OutputInsertedCache = "1";
			}
		}
		return OutputInsertedCache;
	}
	/// <summary>
	/// Returns the key join for the operation's ActionType, each with its own cache and formula
	/// override. Keys Id and Code, with equal destination and staging names and no formulas, give
	/// "DestinationTable.Id = StagingTable.Id AND DestinationTable.Code = StagingTable.Code". Any
	/// other action type throws.
	/// </summary>
	public string BuildPrimaryKeyJoin(BulkOperationContext context)
	{
		BulkOperationActionType actionType = context.Operation.ActionType;
		if (actionType == BulkOperationActionType.Update)
		{
			if (string.IsNullOrEmpty(JoinCache))
			{
				JoinCache = string.Join(" AND ", context.Operation.Config.PrimaryKeys.Select((column) =>
				{
					if (column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.FormulaPrimaryKeyUpdateValue))
					{
						return "DestinationTable." + column.DestinationName + " = " + column.Mapping.FormulaPrimaryKeyUpdateValue;
					}
					return "DestinationTable." + column.DestinationName + " = StagingTable." + column.StagingName;
				}));
			}
			return JoinCache;
		}
		if (context.Operation.ActionType == BulkOperationActionType.Delete)
		{
			if (string.IsNullOrEmpty(DeleteJoinCache))
			{
				DeleteJoinCache = string.Join(" AND ", context.Operation.Config.PrimaryKeys.Select((column) =>
				{
					if (column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.FormulaPrimaryKeyDeleteValue))
					{
						return "DestinationTable." + column.DestinationName + " = " + column.Mapping.FormulaPrimaryKeyDeleteValue;
					}
					return "DestinationTable." + column.DestinationName + " = StagingTable." + column.StagingName;
				}));
			}
			return DeleteJoinCache;
		}
		if (context.Operation.ActionType == BulkOperationActionType.Merge)
		{
			if (string.IsNullOrEmpty(MergeJoinCache))
			{
				MergeJoinCache = string.Join(" AND ", context.Operation.Config.PrimaryKeys.Select((column) =>
				{
					if (column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.FormulaPrimaryKeyMergeValue))
					{
						return "DestinationTable." + column.DestinationName + " = " + column.Mapping.FormulaPrimaryKeyMergeValue;
					}
					return "DestinationTable." + column.DestinationName + " = StagingTable." + column.StagingName;
				}));
			}
			return MergeJoinCache;
		}
		if (context.Operation.ActionType == BulkOperationActionType.Synchronize)
		{
			if (string.IsNullOrEmpty(SyncJoinCache))
			{
				SyncJoinCache = string.Join(" AND ", context.Operation.Config.PrimaryKeys.Select((column) =>
				{
					if (column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.FormulaPrimaryKeySynchronizeValue))
					{
						return "DestinationTable." + column.DestinationName + " = " + column.Mapping.FormulaPrimaryKeySynchronizeValue;
					}
					return "DestinationTable." + column.DestinationName + " = StagingTable." + column.StagingName;
				}));
			}
			return SyncJoinCache;
		}
		throw new Exception("Unsupport Action!!!");
	}
	/// <summary>
	/// IgnoreNull is checked before FormulaUpdateValue, so it wins when both are set; IFNULL keeps
	/// the current destination value when the staging value is NULL.
	/// </summary>
	public string BuildUpdateSetNames(BulkOperationContext context)
	{
		if (string.IsNullOrEmpty(UpdateSetCache))
		{
			UpdateSetCache = string.Join(", ", context.Operation.Config.UpdateColumns.Select((column) =>
			{
				if (column.Mapping != null && column.Mapping.FormulaType == ColumnMappingFormulaType.IgnoreNull)
				{
					return "DestinationTable." + column.DestinationName + " = IFNULL(StagingTable." + column.StagingName + ", DestinationTable." + column.DestinationName + ")";
				}
				if (column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.FormulaUpdateValue))
				{
					return "DestinationTable." + column.DestinationName + " = " + column.Mapping.FormulaUpdateValue;
				}
				return "DestinationTable." + column.DestinationName + " = StagingTable." + column.StagingName;
			}));
		}
		return UpdateSetCache;
	}
}
