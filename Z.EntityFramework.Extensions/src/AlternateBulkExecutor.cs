/*
 * Runs SQL Server bulk copies, queries and non-query commands. It first unwraps a profiler-wrapped
 * connection and transaction so they can be cast to SqlConnection and SqlTransaction for the
 * inherited bulk-copy helpers. ExecuteBulkCopy and InsertRows only unwrap and delegate.
 * ExecuteQueryTable and ExecuteNonQueryCommand log start and completion when a Logger is set or
 * UseLogDump is on. On a SqlException that TransientErrorDetector deems transient they re-enter
 * themselves through SqlServerSchemaProvider.WithRetry, while other SQL errors are logged and
 * rethrown.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using Z.BulkOperations;

///<exclude/>
internal class AlternateBulkExecutor : SqlBulkExecutor2
{
    public override void ExecuteBulkCopy(BulkOperationContext infos)
    {
        DbConnection connection = ConnectionInspector.GetProfilerInnerConnection(infos.Metadata.Connection);
        // Only a non-null transaction is unwrapped, so a null one stays null and the copy runs on
        // the connection alone.
        DbTransaction transaction = (infos.Transaction != null) ? TransactionUnwrapper.UnwrapProfiler(infos.Transaction) : null;

        // Both casts throw InvalidCastException if the unwrapped objects are not SqlClient types.
        RunBulkCopy(infos, (SqlConnection) connection, (SqlTransaction) transaction);
    }
    public override DataTable ExecuteQueryTable(DbCommand command, BulkOperation bulkOperation, int attempt)
    {
        try
        {
            var ds = new DataSet();

            if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
            {
                bulkOperation.LogCommandStart(command);
            }

            // The using disposes only the adapter; the command stays with the caller.
            using (DbDataAdapter da = new SqlDataAdapter())
            {
                da.SelectCommand = command;
                da.Fill(ds);
            }

            // This needs at least one result set, and the first table is the fallback choice.
            var resultTable = ds.Tables[0];
            // When several result sets come back, the first table holding a DRALAVEL_Index column
            // is chosen, else the first table.
            if (ds.Tables.Count > 1)
            {
                foreach (DataTable item in ds.Tables)
                {
                    if (item.Columns.Contains("DRALAVEL_Index"))
                    {
                        resultTable = item;
                        break;
                    }
                }
            }

            if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
            {
                // The count logged is that of the chosen table only, not of all result sets.
                bulkOperation.LogCommandCompleted(command, string.Format("{0} rows", resultTable.Rows.Count));
            }

            return resultTable;
        }
        catch (SqlException ex)
        {
            if (TransientErrorDetector.IsTransient(ex))
            {
                // Transient errors are not logged here: the failed attempt number goes to
                // WithRetry, and the lambda runs this method again with the number WithRetry
                // supplies.
                return SqlServerSchemaProvider.WithRetry<DataTable>(bulkOperation, attempt, ex, retryAttempt => ExecuteQueryTable(command, bulkOperation, retryAttempt));
            }
            if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
            {
                bulkOperation.LogException(ex);
            }

            // A bare throw keeps the original stack trace.
            throw;
        }
    }
    public override int ExecuteNonQueryCommand(DbCommand command, BulkOperation bulkOperation, int attempt = 0)
    {
        try
        {
            if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
            {
                bulkOperation.LogCommandStart(command);
            }

            var rowsAffected = command.ExecuteNonQuery();

            if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
            {
                bulkOperation.LogCommandCompleted(command, rowsAffected.ToString());
            }

            return rowsAffected;
        }
        catch (SqlException ex)
        {
            if (TransientErrorDetector.IsTransient(ex))
            {
                // attempt defaults to 0, so callers outside the retry path start the count at
                // zero.
                return SqlServerSchemaProvider.WithRetry<int>(bulkOperation, attempt, ex, retryAttempt => ExecuteNonQueryCommand(command, bulkOperation, retryAttempt));
            }

            if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
            {
                bulkOperation.LogException(ex);
            }

            throw;
        }
    }
    public override void InsertRows(BulkOperationContext infos)
    {
        DbConnection connection = ConnectionInspector.GetProfilerInnerConnection(infos.Metadata.Connection);
        DbTransaction transaction = (infos.Transaction != null) ? TransactionUnwrapper.UnwrapProfiler(infos.Transaction) : null;

        BulkCopyRows(infos, (SqlConnection) connection, (SqlTransaction) transaction, 0);
    }
}
