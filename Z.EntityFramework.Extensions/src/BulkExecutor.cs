using System;
using System.Data;
using System.Data.Common;
using Z.BulkOperations;
using Z.BulkOperations.Internal;
using Z.BulkOperations.Internal.InformationSchema;

/// <summary>
/// A class that executes the commands of a bulk operation.
/// </summary>
/// <seealso cref="BulkOperationProvider" />
internal class BulkExecutor : BulkOperationProvider
{
    /// <summary>
    /// Initializes a new instance of the <see cref="BulkExecutor"/> class.
    /// </summary>
    public BulkExecutor()
    {
        sqlBuilder = new ParameterBinder();
    }

    /// <summary>
    /// Gets the correct connection.
    /// </summary>
    /// <param name="bulkOperationInformation">The bulk operation information.</param>
    /// <returns>ConnectionHolder.</returns>
    public override ConnectionHolder CreateExecutionScope(BulkOperationContext bulkOperationInformation)
    {
        // A new connection scope is created for each bulk operation context.
        return new ConnectionStringOpener(bulkOperationInformation.Operation);
    }

    /// <summary>
    /// Executes the data set.
    /// </summary>
    /// <param name="dbCommand">The database command.</param>
    /// <param name="bulkOperation">The bulk operation.</param>
    /// <returns>DataSet.</returns>
    public override DataSet ReadDataSet(DbCommand dbCommand, BulkOperation bulkOperation)
    {
        DataSet ds = new DataSet();
        // Logging is on when a Logger is set or LogTo is true. The statement is recorded before it
        // runs and the result after, so a command that throws is logged without a result.
        if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
        {
            bulkOperation.LogCommandStart(dbCommand);
            using (DbDataAdapter dataAdapter = DataAdapterFactory.Create())
            {
                dataAdapter.SelectCommand = dbCommand;
                dataAdapter.Fill(ds);
            }
            // Only the number of tables filled is logged, not their contents.
            bulkOperation.LogCommandCompleted(dbCommand, ds.Tables.Count + " tables");
        }
        else
        {
            using (DbDataAdapter dataAdapter = DataAdapterFactory.Create())
            {
                dataAdapter.SelectCommand = dbCommand;
                dataAdapter.Fill(ds);
            }
        }

        return ds;
    }

    /// <summary>
    /// Executes the data table.
    /// </summary>
    /// <param name="dbCommand">The database command.</param>
    /// <param name="bulkOperation">The bulk operation.</param>
    /// <returns>DataTable.</returns>
    public override DataTable ReadDataTable(DbCommand dbCommand, BulkOperation bulkOperation)
    {
        DataTable dt = new DataTable();
        if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
        {
            bulkOperation.LogCommandStart(dbCommand);
            using (DbDataAdapter dataAdapter = DataAdapterFactory.Create())
            {
                dataAdapter.SelectCommand = dbCommand;
                dataAdapter.Fill(dt);
            }
            // Only the number of rows filled is logged, not their contents.
            bulkOperation.LogCommandCompleted(dbCommand, dt.Rows.Count + " rows");
        }
        else
        {
            using (DbDataAdapter dataAdapter = DataAdapterFactory.Create())
            {
                dataAdapter.SelectCommand = dbCommand;
                dataAdapter.Fill(dt);
            }
        }

        return dt;
    }

    /// <summary>
    /// Executes the non query.
    /// </summary>
    /// <param name="dbCommand">The database command.</param>
    /// <param name="bulkOperation">The bulk operation.</param>
    /// <returns>System.Int32.</returns>
    public override int ExecuteCommand(DbCommand dbCommand, BulkOperation bulkOperation)
    {
        if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
        {
            bulkOperation.LogCommandStart(dbCommand);
            var result = dbCommand.ExecuteNonQuery();
            // Logs the value returned by ExecuteNonQuery, which the provider may report as -1 for
            // statements that affect no rows.
            bulkOperation.LogCommandCompleted(dbCommand, result.ToString());
            return result;
        }
        else
        {
            return dbCommand.ExecuteNonQuery();
        }
    }
}
