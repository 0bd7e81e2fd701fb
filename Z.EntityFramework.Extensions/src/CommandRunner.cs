/*
 * Runs the SQL commands of a bulk operation. FetchDataSet and FetchDataTable fill a DataSet or
 * DataTable through an adapter from DataAdapterFactory, and RunNonQuery executes a statement and
 * returns its affected-row count. Each wraps its call in start and completed log entries when the
 * operation has a logger or UseLogDump set. The constructor installs a ParameterBinder2, which
 * carries a provider-specific parameter value setter.
 */
using System;
using System.Data;
using System.Data.Common;
using Z.BulkOperations;

internal class CommandRunner : PostgresBulkWriter
{
	public CommandRunner()
	{
		Helpers = new ParameterBinder2();
	}

	#region Override Methods

	/// <summary>
	/// Each call builds a new ReadyConnectionOpener over the context's operation.
	/// </summary>
	public override ConnectionHolder CreateExecutionScope(BulkOperationContext context)
	{
		return new ReadyConnectionOpener(context.Operation);
	}

	public override DataSet FetchDataSet(DbCommand dbCommand, BulkOperation bulkAction, int timeout = 0)
	{
		var result = new DataSet();

		// Logging is on when either a logger or UseLogDump is set; if Fill throws, no completed
		// entry is written.
		if (bulkAction.Logger != null || bulkAction.UseLogDump)
		{
			bulkAction.LogCommandStart(dbCommand);
		}

		using (var adapter = DataAdapterFactory.Create())
		{
			adapter.SelectCommand = dbCommand;
			adapter.Fill(result);
		}

		if (bulkAction.Logger != null || bulkAction.UseLogDump)
		{
			// The completed entry reports how many tables were filled, e.g. "2 tables" when the
			// command returns two result sets.
			bulkAction.LogCommandCompleted(dbCommand, result.Tables.Count + " tables");
		}

		return result;
	}

	public override DataTable FetchDataTable(DbCommand dbCommand, BulkOperation bulkAction, int timeout = 0)
	{
		var result = new DataTable();

		if (bulkAction.Logger != null || bulkAction.UseLogDump)
		{
			bulkAction.LogCommandStart(dbCommand);
		}

		using (var adapter = DataAdapterFactory.Create())
		{
			adapter.SelectCommand = dbCommand;
			adapter.Fill(result);
		}

		if (bulkAction.Logger != null || bulkAction.UseLogDump)
		{
			bulkAction.LogCommandCompleted(dbCommand, result.Rows.Count + " rows");
		}

		return result;
	}

	public override int RunNonQuery(DbCommand dbCommand, BulkOperation bulkAction, int timeout = 0)
	{
		if (bulkAction.Logger != null || bulkAction.UseLogDump)
		{
			bulkAction.LogCommandStart(dbCommand);
		}

		var result = dbCommand.ExecuteNonQuery();

		if (bulkAction.Logger != null || bulkAction.UseLogDump)
		{
			// The logged result is the affected-row count returned by ExecuteNonQuery.
			bulkAction.LogCommandCompleted(dbCommand, result.ToString());
		}

		return result;
	}

	#endregion
}

internal class ParameterBinder2 : BulkCommandBuilder
{
	public ParameterBinder2()
	{
		// The builder assigns parameter values through this delegate.
		ParameterValueSetter = new Action<DbParameter, object>(ProviderParameterSetters.SetDevartPgSqlType);
	}
}
