/*
 * Reads query results into a DataSet or DataTable and runs non-query commands, using an adapter
 * from DataAdapterFactory. Logging happens when a Logger is set or UseLogDump is on. There is no
 * retry and no exception logging, so errors reach the caller unchanged.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using Z.BulkOperations;

///<exclude/>
internal class SqlDataSetLoader : BulkOperationProvider
{
    public override DataSet ReadDataSet(DbCommand command, BulkOperation bulkOperation)
    {
        var ds = new DataSet();

        if (!(bulkOperation.Logger != null || bulkOperation.UseLogDump))
        {
            using (DbDataAdapter da = DataAdapterFactory.Create())
            {
                da.SelectCommand = command;
                // Fill(DataSet) loads every result set the command returns.
                da.Fill(ds);
            }
        }
        else
        {
            bulkOperation.LogCommandStart(command);
            // The adapter is disposed after the fill; the command is left to the caller.
            using (DbDataAdapter da = DataAdapterFactory.Create())
            {
                da.SelectCommand = command;
                da.Fill(ds);
            }
            if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
            {
                // Logs the number of tables loaded, not the number of rows.
                bulkOperation.LogCommandCompleted(command, string.Format("{0} tables", ds.Tables.Count));
            }
        }

        return ds;
    }
	
	public override DataTable ReadDataTable(DbCommand command, BulkOperation bulkOperation)
    {
        var dt = new DataTable();

        if (!(bulkOperation.Logger != null || bulkOperation.UseLogDump))
        {
            using (DbDataAdapter da = DataAdapterFactory.Create())
            {
                da.SelectCommand = command;
                // Fill(DataTable) takes only the first result set.
                da.Fill(dt);
            }
        }
        else
        {
            bulkOperation.LogCommandStart(command);
            using (DbDataAdapter da = DataAdapterFactory.Create())
            {
                da.SelectCommand = command;
                da.Fill(dt);
            }
            if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
            {
                // The logged count is the number of rows in the single table.
                bulkOperation.LogCommandCompleted(command, string.Format("{0} rows", dt.Rows.Count));
            }
        }

        return dt;
    }

    public override int ExecuteCommand(DbCommand command, BulkOperation bulkOperation)
    {
        if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
        {
            bulkOperation.LogCommandStart(command);
        }

        // With no try/catch, a failing command throws straight to the caller without a
        // LogException entry.
        var result = command.ExecuteNonQuery();

        if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
        {
            bulkOperation.LogCommandCompleted(command, result.ToString());
        }

        return result;
    }
}
