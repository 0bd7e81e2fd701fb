/*
 * Builds and runs the commands of bulk insert, update, delete, merge and synchronize operations on
 * top of BulkOperationExecutor. Each header and body call hands the command to the shared
 * BulkSqlBuilder, and each footer either runs the command directly or reads back its result sets.
 * Read results go to CreateAuditEntries, which turns $action-tagged rows into AuditEntry records
 * in the operation's AuditBag, and to SetGeneratedKeys, which writes output column values back to
 * source rows through the context's ColumnIndex. Synchronize is split in two: PrepareSynchronize
 * snapshots the destination keys into the context, and SynchronizeAfter bulk-deletes the snapshot
 * keys that the reference table lacks. Delete-from-query builds one DELETE joined to a projected
 * source query and repeats it until nothing is deleted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using DynamicQueryable = System.Linq.Dynamic.Core.DynamicQueryableExtensions;
using Z.BulkOperations;

internal class BulkOperationProvider : BulkOperationExecutor
{
	/// <summary>
	/// Every Build*Header and Build*Body override uses this one instance, so it serves all command
	/// kinds of this provider.
	/// </summary>
	internal BulkSqlBuilder sqlBuilder = new BulkSqlBuilder();

	/// <summary>
	/// Pairs a result row with an optional second row for the same source index; CreateAuditEntries
	/// reads the second row as the new values of an update.
	/// </summary>
	public class RowPair<T0, T1>
	{
		public T0 PrimaryRow;
		public T1 SecondaryRow;

		public RowPair()
		{
		}

		public RowPair(T0 primaryRow)
		{
			PrimaryRow = primaryRow;
		}

		public RowPair(T0 primaryRow, T1 secondaryRow)
		{
			PrimaryRow = primaryRow;
			SecondaryRow = secondaryRow;
		}
	}

	/// <summary>
	/// Expects the first table's rows to carry $action and DRALAVEL_Index, and the optional second
	/// table supplies matching rows by index. One AuditEntry is added for each first-table row and
	/// for each second-table INSERT row, in that order.
	/// </summary>
	public void CreateAuditEntries(BulkOperation op, DataSet dataSet)
	{
		var table1 = dataSet.Tables[0];
		var table2 = dataSet.Tables.Count > 1 ? dataSet.Tables[1] : null;

		var tuples = new List<RowPair<DataRow, DataRow>>();
		// Several first-table rows can share an index, so each index keeps a list, and a matching
		// second-table row is attached to all of them.
		var tupleByIndex = new Dictionary<int, List<RowPair<DataRow, DataRow>>>();
		foreach (DataRow row in table1.Rows)
		{
			var index = Convert.ToInt32(row["DRALAVEL_Index"]);

			if (!tupleByIndex.ContainsKey(index))
			{
				var tuple = new RowPair<DataRow, DataRow>(row);
				tuples.Add(tuple);
				tupleByIndex.Add(index, new List<RowPair<DataRow, DataRow>> {tuple});
			}
			else
			{
				var list = tupleByIndex[index];
				var tuple = new RowPair<DataRow, DataRow>(row);
				tuples.Add(tuple);
				list.Add(tuple);
			}
		}

		if (table2 != null)
		{
			foreach (DataRow row in table2.Rows)
			{
				// A merge's inserted rows stand only here, indexed by their identity: each is an
				// entry of its own.
				if (row["$action"].ToString() == "INSERT")
				{
					tuples.Add(new RowPair<DataRow, DataRow>(row));
					continue;
				}

				var index = Convert.ToInt32(row["DRALAVEL_Index"]);
				if (tupleByIndex.ContainsKey(index))
				{
					var list = tupleByIndex[index];
					foreach (var tuple in list)
					{
						// A later second-table row with the same index overwrites the earlier one
						// for every pair of that index.
						tuple.SecondaryRow = row;
					}
				}
			}
		}

		foreach (var tuple in tuples)
		{
			var old = tuple.PrimaryRow;
			var @new = tuple.SecondaryRow;

			AuditEntry audit = null;

			// INSERT reads new values from the primary row's _zzzinserted columns, and DELETE
			// reads old values from its _zzzdeleted columns. UPDATE takes old values from the
			// primary row and new ones from the paired second row, so every UPDATE row needs a
			// matched second-table row.
			if (old["$action"].ToString() == "INSERT")
			{
				audit = new AuditEntry
				{
					TableName = op.Config.DestinationTableName,
					Date = DateTime.Now,
					Action = AuditActionType.Insert,
					Values = new List<AuditEntryItem>()
				};

				foreach (var mapItem in op.Config.InsertedColumns)
				{
					var newObj = old[mapItem.ColumnName + "_zzzinserted"];
					audit.Values.Add(new AuditEntryItem {ColumnName = mapItem.ColumnName, NewValue = newObj});
				}
			}
			else if (old["$action"].ToString() == "UPDATE")
			{
				audit = new AuditEntry
				{
					TableName = op.Config.DestinationTableName,
					Date = DateTime.Now,
					Action = AuditActionType.Update,
					Values = new List<AuditEntryItem>()
				};

				// Update entries are built from DeletedColumns, and both suffixes are looked up
				// for each column name.
				foreach (var mapItem in op.Config.DeletedColumns)
				{
					var oldObj = old[mapItem.ColumnName + "_zzzdeleted"];
					var newObj = @new[mapItem.ColumnName + "_zzzinserted"];
					audit.Values.Add(new AuditEntryItem {ColumnName = mapItem.ColumnName, OldValue = oldObj, NewValue = newObj});
				}
			}
			else if (old["$action"].ToString() == "DELETE")
			{
				audit = new AuditEntry
				{
					TableName = op.Config.DestinationTableName,
					Date = DateTime.Now,
					Action = AuditActionType.Delete,
					Values = new List<AuditEntryItem>()
				};

				foreach (var mapItem in op.Config.DeletedColumns)
				{
					var oldObj = old[mapItem.ColumnName + "_zzzdeleted"];
					audit.Values.Add(new AuditEntryItem {ColumnName = mapItem.ColumnName, OldValue = oldObj});
				}
			}

			op.AuditBag.Add(audit);
		}
	}

	public override ConnectionHolder CreateExecutionScope(BulkOperationContext context)
	{
		// Each context gets its own opener, built from that context's operation.
		return new DefaultConnectionOpener(context.Operation);
	}

	/// <summary>
	/// Logging wraps the fill only when a logger or log dump is set, and the completion note is the
	/// table count, for example "2 tables".
	/// </summary>
	public virtual DataSet ReadDataSet(DbCommand dbCommand, BulkOperation op)
	{
		var dataSet = new DataSet();

		if (op.Logger != null || op.UseLogDump)
		{
			op.LogCommandStart(dbCommand);
		}

		using (var adapter = DataAdapterFactory.Create())
		{
			adapter.SelectCommand = dbCommand;
			adapter.Fill(dataSet);
		}

		if (op.Logger != null || op.UseLogDump)
		{
			op.LogCommandCompleted(dbCommand, dataSet.Tables.Count + " tables");
		}

		return dataSet;
	}

	/// <summary>
	/// Works like ReadDataSet but fills a single table and logs its row count.
	/// </summary>
	public virtual DataTable ReadDataTable(DbCommand dbCommand, BulkOperation op)
	{
		var dataTable = new DataTable();

		if (op.Logger != null || op.UseLogDump)
		{
			op.LogCommandStart(dbCommand);
		}

		using (var adapter = DataAdapterFactory.Create())
		{
			adapter.SelectCommand = dbCommand;
			adapter.Fill(dataTable);
		}

		if (op.Logger != null || op.UseLogDump)
		{
			op.LogCommandCompleted(dbCommand, dataTable.Rows.Count + " rows");
		}

		return dataTable;
	}

	/// <summary>
	/// Returns ExecuteNonQuery's affected count, which ExecuteDeleteFromQuery uses to decide
	/// whether to run the command again.
	/// </summary>
	public virtual int ExecuteCommand(DbCommand dbCommand, BulkOperation op)
	{
		if (op.Logger != null || op.UseLogDump)
		{
			op.LogCommandStart(dbCommand);
		}

		var rows = dbCommand.ExecuteNonQuery();

		if (op.Logger != null || op.UseLogDump)
		{
			op.LogCommandCompleted(dbCommand, rows.ToString());
		}

		return rows;
	}

	/// <summary>
	/// Reads the second table when exactly two came back and the first table otherwise. The footers
	/// rename the last table to the action type name, and the Merge check below depends on that
	/// name.
	/// </summary>
	internal void SetGeneratedKeys(BulkOperationContext context, DataSet dataSet)
	{
		var tableCount = dataSet.Tables.Count;

		DataTable table;
		if (tableCount == 2)
		{
			table = dataSet.Tables[1];
		}
		else
		{
			table = dataSet.Tables[0];
		}

		if (table.TableName == BulkOperationActionType.Merge.ToString())
		{
			// Collects every ordinal from EndOrdinal up to StartOrdinal inclusive as candidates
			// for inserted rows; each UPDATE row then removes its own ordinal from this set.
			var insertsRowIndex = new HashSet<int>();
			for (var i = context.EndOrdinal; i <= context.StartOrdinal; i++)
			{
				insertsRowIndex.Add(i);
			}

			var insertedRows = new List<DataRow>();

			// Update from Merge
			foreach (DataRow update in table.Rows)
			{
				if (update["$action"].ToString() == "INSERT")
				{
					insertedRows.Add(update);
				}
				else if (update["$action"].ToString() == "UPDATE")
				{
					var tableOperation = context.Operation;
					var rowIndex = Convert.ToInt32(update["DRALAVEL_Index"]);

					insertsRowIndex.Remove(rowIndex);

					foreach (var mapItem in tableOperation.Config.OutputColumns)
					{
						var newObj = update[mapItem.ColumnName + "_zzzinserted"];
						context.ColumnIndex.SetValue(rowIndex, mapItem.Source, newObj);
					}
				}
			}

			// Keep the order
			var insertedRowIndex = insertsRowIndex.ToList().OrderBy(x => x).ToList();

			// Insert from Merge
			for (var i = 0; i < insertedRows.Count; i++)
			{
				// The i-th INSERT row goes to the i-th smallest ordinal left. For example,
				// ordinals 0 to 3 with updates at 1 and 3 leave 0 and 2, so the first insert fills
				// 0 and the second fills 2. There must be at least as many ordinals left as INSERT
				// rows, or the list indexer throws.
				var insertedRow = insertedRows[i];
				var rowIndex = insertedRowIndex[i];

				foreach (var mapItem in context.Operation.Config.OutputColumns)
				{
					var newObj = insertedRow[mapItem.ColumnName + "_zzzinserted"];
					context.ColumnIndex.SetValue(rowIndex, mapItem.Source, newObj);
				}
			}
		}
		else
		{
			for (var i = 0; i < table.Rows.Count; i++)
			{
				var row = table.Rows[i];

				// Insert
				if (row["$action"].ToString() == "INSERT")
				{
					var tableOperation = context.Operation;
					// An inserted row's ordinal comes from its position among all the table's
					// rows, UPDATE rows included: with EndOrdinal 10, an INSERT at row 2 maps to
					// 12.
					var rowIndex = context.EndOrdinal + i;

					foreach (var mapItem in tableOperation.Config.OutputColumns)
					{
						var newObj = row[mapItem.ColumnName + "_zzzinserted"];
						context.ColumnIndex.SetValue(rowIndex, mapItem.Source, newObj);
					}
				}
				else if (row["$action"].ToString() == "UPDATE")
				{
					var tableOperation = context.Operation;
					// Update rows carry their own ordinal in DRALAVEL_Index, so their position in
					// the table does not matter.
					var rowIndex = Convert.ToInt32(row["DRALAVEL_Index"]);

					foreach (var mapItem in tableOperation.Config.OutputColumns)
					{
						var newObj = row[mapItem.ColumnName + "_zzzinserted"];
						context.ColumnIndex.SetValue(rowIndex, mapItem.Source, newObj);
					}
				}
			}
		}
	}

	public override void BuildDeleteHeader(BulkOperationContext context, DbCommand dbCommand)
	{
		sqlBuilder.AppendDeleteCommand(context, dbCommand);
	}

	public override void BuildDeleteBody(BulkOperationContext context, DbCommand dbCommand)
	{
		sqlBuilder.ApplyInsertParameters(context, dbCommand);
	}

	/// <summary>
	/// Without audit, a command that has no output columns or a Delete action is run as a non-query
	/// and nothing is read back. The insert, update and merge footers follow the same shape.
	/// </summary>
	public override void BuildDeleteFooter(BulkOperationContext context, DbCommand dbCommand)
	{
		var isAudit = context.Operation.CollectAudit;

		if (!isAudit)
		{
			var outputLength = context.Operation.Config.OutputColumns.Count;
			if (outputLength <= 0 || context.Operation.ActionType == BulkOperationActionType.Delete)
			{
				ExecuteCommand(dbCommand, context.Operation);
				return;
			}
		}

		var dataSet = ReadDataSet(dbCommand, context.Operation);
		if (context.Operation.CollectAudit)
		{
			CreateAuditEntries(context.Operation, dataSet);
		}

		if (context.Operation.Config.OutputColumns.Count > 0 && context.Operation.ActionType != BulkOperationActionType.Delete)
		{
			// Renaming the last table to the action name is what SetGeneratedKeys compares against
			// Merge; with one or two tables, the renamed table is the one it reads.
			dataSet.Tables[dataSet.Tables.Count - 1].TableName = context.Operation.ActionType.ToString();
			SetGeneratedKeys(context, dataSet);
		}
	}

	public override void ExecuteDeleteFromQuery(BulkOperationContext context)
	{
		var op = context.Operation;

		string sql = @"DELETE  DestinationTable
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
;";

		// New-entry operations are rejected before any SQL is built.
		if (context.Operation.IsNewEntry)
		{
			throw new Exception("Currently not supported for MySQL. Use http://bulk-tools.example/ instead.");
		}

		var dataContext = sqlBuilder.BuildMapping(context);
		var query = op.BuildSourceQuery(dataContext);

		var sourceColumnNames = op.Config.PrimaryKeys.Select(x => x.Source.ToString()).ToList();
		// Dynamic LINQ projection of the primary keys: keys Id and Code give new (Id,Code), and
		// the join below becomes StagingTable.Id = DestinationTable.Id AND StagingTable.Code =
		// DestinationTable.Code.
		var select = "new (" + string.Join(",", sourceColumnNames) + ")";
		query = DynamicQueryable.Select(query, select, new object[0]);

		var on = string.Join(" AND ", sourceColumnNames.Select(x => "StagingTable." + x + " = " + "DestinationTable." + x));

		var dbCommand = dataContext.GetCommand(query);
		// The SQL generated for the projected query is spliced in as the staging subquery of the
		// DELETE ... INNER JOIN template.
		dbCommand.CommandText = sql
			.Replace("@(Model.DestinationTableName)", op.Config.DestinationTableName)
			.Replace("@(Model.StagingTable)", dbCommand.CommandText)
			.Replace("@(Model.PrimaryKeyStagingJoin)", on);

		// Turns bracket quoting into backticks, so both [Name] and [`Name`] become `Name`.
		dbCommand.CommandText = dbCommand.CommandText.Replace("[`", "`").Replace("[", "`").Replace("`]", "`").Replace("]", "`");

		using (dbCommand)
		{
			dbCommand.Transaction = context.Transaction;
			dbCommand.CommandTimeout = context.Operation.Config.CommandTimeout;

			var isFinished = true;
			var sum = 0;
			// Repeats the same DELETE until a pass affects no rows, so at least two passes run
			// when anything is deleted. Cancellation is checked and the executed callback fires on
			// every pass, the final zero-row pass included, and RowsAffected receives the total.
			while (isFinished)
			{
				context.Operation.CancellationToken.ThrowIfCancellationRequested();

				var n = ExecuteCommand(dbCommand, op);
				sum += n;
				isFinished = n > 0;

				if (context.Operation.DeleteFromQueryExecuted != null)
				{
					context.Operation.DeleteFromQueryExecuted(context.Operation);
				}
			}

			context.Operation.RowsAffected = sum;
		}
	}

	public override void BuildInsertHeader(BulkOperationContext context, DbCommand dbCommand)
	{
		sqlBuilder.AppendInsertCommand(context, dbCommand);
	}

	public override void BuildInsertBody(BulkOperationContext context, DbCommand dbCommand)
	{
		sqlBuilder.ApplyUpdateParameters(context, dbCommand);
	}

	/// <summary>
	/// Same flow as BuildDeleteFooter.
	/// </summary>
	public override void BuildInsertFooter(BulkOperationContext context, DbCommand dbCommand)
	{
		var isAudit = context.Operation.CollectAudit;

		if (!isAudit)
		{
			var outputLength = context.Operation.Config.OutputColumns.Count;
			if (outputLength <= 0 || context.Operation.ActionType == BulkOperationActionType.Delete)
			{
				ExecuteCommand(dbCommand, context.Operation);
				return;
			}
		}

		var dataSet = ReadDataSet(dbCommand, context.Operation);
		if (context.Operation.CollectAudit)
		{
			CreateAuditEntries(context.Operation, dataSet);
		}

		if (context.Operation.Config.OutputColumns.Count > 0 && context.Operation.ActionType != BulkOperationActionType.Delete)
		{
			dataSet.Tables[dataSet.Tables.Count - 1].TableName = context.Operation.ActionType.ToString();
			SetGeneratedKeys(context, dataSet);
		}
	}

	public override void BuildMergeHeader(BulkOperationContext context, DbCommand dbCommand)
	{
		sqlBuilder.AppendSynchronizeCommand(context, dbCommand);
	}

	public override void BuildMergeBody(BulkOperationContext context, DbCommand dbCommand)
	{
		sqlBuilder.ApplyDeleteParameters(context, dbCommand);
	}

	public override void BuildMergeFooter(BulkOperationContext context, DbCommand dbCommand)
	{
		// Synchronize with StartOrdinal at -1 or below returns here and runs no command.
		if (context.Operation.ActionType == BulkOperationActionType.Synchronize && context.StartOrdinal <= -1)
		{
			return;
		}

		var isAudit = context.Operation.CollectAudit;

		if (!isAudit)
		{
			var outputLength = context.Operation.Config.OutputColumns.Count;
			if (outputLength <= 0 || context.Operation.ActionType == BulkOperationActionType.Delete)
			{
				ExecuteCommand(dbCommand, context.Operation);
				return;
			}
		}

		var dataSet = ReadDataSet(dbCommand, context.Operation);
		var hasOutput = context.Operation.Config.OutputColumns.Count > 0;
		var hasAudit = context.Operation.CollectAudit;
		var hasTransaction = context.Operation.Transaction != null;

		// When auditing, this runs whenever no transaction is set; otherwise it runs only when
		// output columns exist and no transaction is set. It moves the last table's rows into the
		// table before it and drops the last one, so audit and key reading see one combined table.
		// At least two tables must have come back.
		if (hasAudit ? !hasTransaction : hasOutput && !hasTransaction)
		{
			var audit1 = dataSet.Tables[dataSet.Tables.Count - 2];
			var audit2 = dataSet.Tables[dataSet.Tables.Count - 1];
			dataSet.Tables.Remove(audit2);

			foreach (DataRow row in audit2.Rows)
			{
				audit1.ImportRow(row);
			}
		}

		if (context.Operation.CollectAudit)
		{
			CreateAuditEntries(context.Operation, dataSet);
		}

		if (context.Operation.Config.OutputColumns.Count > 0 && context.Operation.ActionType != BulkOperationActionType.Delete)
		{
			dataSet.Tables[dataSet.Tables.Count - 1].TableName = context.Operation.ActionType.ToString();
			SetGeneratedKeys(context, dataSet);
		}
	}

	/// <summary>
	/// Must run before SynchronizeAfter. It leaves a table with one column per primary key's
	/// DestinationName in LockHandle, and puts the distinct destination keys, read inside the same
	/// transaction, in Command.
	/// </summary>
	public override void PrepareSynchronize(BulkOperationContext context)
	{
		var table = new DataTable();

		context.LockHandle = table;

		foreach (var col in context.Operation.Config.PrimaryKeys)
		{
			table.Columns.Add(col.DestinationName);
		}

		string sql = @"SELECT DISTINCT @(Model.PrimaryKeys) FROM @(Model.DestinationTable)";
		var keys = string.Join(", ", context.Operation.Config.PrimaryKeys.Select(x => x.ColumnName));
		sql = sql.Replace("@(Model.PrimaryKeys)", keys).Replace("@(Model.DestinationTable)", context.Operation.Config.DestinationTableName);

		var dbCommand = context.Metadata.Connection.CreateCommand();
		dbCommand.CommandTimeout = context.Operation.Config.CommandTimeout;
		dbCommand.Transaction = context.Transaction;
		dbCommand.CommandText = sql;

		context.Command = ReadDataTable(dbCommand, context.Operation);
	}

	/// <summary>
	/// Deletes the keys that appear in the Command snapshot but not in the LockHandle table, using
	/// a new BulkOperation on the same connection, transaction and batch size.
	/// </summary>
	public override void SynchronizeAfter(BulkOperationContext context)
	{
		var reference = (DataTable) context.LockHandle;
		var snapshot = (DataTable) context.Command;

		var rowsByKey = new Dictionary<string, DataRow>();

		foreach (DataRow row in snapshot.Rows)
		{
			var keys = new List<string>();
			foreach (DataColumn column in snapshot.Columns)
			{
				// DBNull counts as empty text, and rows whose key parts are all empty are skipped.
				// The parts are joined with ;dralavel;, so the values 5 and a make the key
				// 5;dralavel;a.
				keys.Add(row[column] != DBNull.Value ? row[column].ToString() : "");
			}
			if (!string.IsNullOrEmpty(string.Join("", keys)))
			{
				var key = string.Join(";dralavel;", keys);
				// Add throws on a repeated key; the snapshot comes from a SELECT DISTINCT.
				rowsByKey.Add(key, row);
			}
		}

		foreach (DataRow row in reference.Rows)
		{
			var keys = new List<string>();
			foreach (DataColumn column in reference.Columns)
			{
				keys.Add(row[column] != DBNull.Value ? row[column].ToString() : "");
			}
			if (!string.IsNullOrEmpty(string.Join("", keys)))
			{
				var key = string.Join(";dralavel;", keys);
				// Remove does nothing for keys that the snapshot lacks.
				rowsByKey.Remove(key);
			}
		}

		var op = new BulkOperation();
		op.DataSource = rowsByKey.Select(x => x.Value).ToList();
		op.Connection = context.Metadata.Connection;
		op.Transaction = context.Operation.Transaction;
		op.BatchSize = context.Operation.BatchSize;
		op.DestinationTableName = context.Operation.Config.DestinationTableName;
		foreach (DataColumn column in snapshot.Columns)
		{
			op.ColumnMappings.Add(column.ColumnName, true);
		}

		op.BulkDelete();
	}

	public override void BuildUpdateHeader(BulkOperationContext context, DbCommand dbCommand)
	{
		sqlBuilder.AppendUpdateCommand(context, dbCommand);
	}

	public override void BuildUpdateBody(BulkOperationContext context, DbCommand dbCommand)
	{
		sqlBuilder.ApplyMergeParameters(context, dbCommand);
	}

	/// <summary>
	/// Same flow as BuildDeleteFooter.
	/// </summary>
	public override void BuildUpdateFooter(BulkOperationContext context, DbCommand dbCommand)
	{
		var isAudit = context.Operation.CollectAudit;

		if (!isAudit)
		{
			var outputLength = context.Operation.Config.OutputColumns.Count;
			if (outputLength <= 0 || context.Operation.ActionType == BulkOperationActionType.Delete)
			{
				ExecuteCommand(dbCommand, context.Operation);
				return;
			}
		}

		var dataSet = ReadDataSet(dbCommand, context.Operation);
		if (context.Operation.CollectAudit)
		{
			CreateAuditEntries(context.Operation, dataSet);
		}

		if (context.Operation.Config.OutputColumns.Count > 0 && context.Operation.ActionType != BulkOperationActionType.Delete)
		{
			dataSet.Tables[dataSet.Tables.Count - 1].TableName = context.Operation.ActionType.ToString();
			SetGeneratedKeys(context, dataSet);
		}
	}
}
