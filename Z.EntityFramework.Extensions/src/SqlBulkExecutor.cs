/*
 * Runs SQL Server bulk copies, queries and non-query commands. It first passes the connection and
 * transaction through the Glimpse unwrapping methods so they can be cast to SqlConnection and
 * SqlTransaction for the inherited bulk-copy helpers. ExecuteBulkCopy and InsertRows only unwrap
 * and delegate. The query and non-query methods log start and completion when a Logger is set or
 * UseLogDump is on. They retry transient SqlExceptions by re-entering themselves through
 * SqlServerSchemaProvider.WithRetry, and log then rethrow any other SQL error.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using Z.BulkOperations;

///<exclude/>
internal class SqlBulkExecutor : SqlBulkExecutor2
{
    public override void ExecuteBulkCopy(BulkOperationContext infos)
    {
        DbConnection connection = ConnectionInspector.GetGlimpseInnerConnection(infos.Metadata.Connection);
        // Unwrapping only a non-null transaction keeps a null one null.
        DbTransaction transaction = (infos.Transaction != null) ? TransactionUnwrapper.UnwrapGlimpse(infos.Transaction) : null;

        // The casts throw InvalidCastException when the unwrapped objects are not SqlClient types.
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

            using (DbDataAdapter da = new SqlDataAdapter())
            {
                da.SelectCommand = command;
                // Fill loads every result set into ds; the adapter is disposed here, but the
                // command is not.
                da.Fill(ds);
            }

            // This requires at least one result set; with a single table, that table is returned
            // directly.
            var dataTableIndex = ds.Tables[0];
            // With several result sets, the first table that has a DRALAVEL_Index column wins;
            // otherwise the first table is returned.
            if (ds.Tables.Count > 1)
            {
                foreach (DataTable item in ds.Tables)
                {
                    if (item.Columns.Contains("DRALAVEL_Index"))
                    {
                        dataTableIndex = item;
                        break;
                    }
                }
            }

            if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
            {
                // Logs the row count of the chosen table only.
                bulkOperation.LogCommandCompleted(command, string.Format("{0} rows", dataTableIndex.Rows.Count));
            }

            return dataTableIndex;
        }
        catch (SqlException ex)
        {
            if (TransientErrorDetector.IsTransient(ex))
            {
                // The attempt number flows into WithRetry, and the lambda reruns this same method
                // with the number it supplies. No exception is logged on this path.
                return SqlServerSchemaProvider.WithRetry<DataTable>(bulkOperation, attempt, ex, retryAttempt => ExecuteQueryTable(command, bulkOperation, retryAttempt));
            }
            if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
            {
                bulkOperation.LogException(ex);
            }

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

            // The value SqlCommand reports is passed unchanged to the log and to the caller.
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
                // Same retry route as the query path: transient failures are not logged, only
                // retried through WithRetry.
                return SqlServerSchemaProvider.WithRetry<int>(bulkOperation, attempt, ex, retryAttempt => ExecuteNonQueryCommand(command, bulkOperation, retryAttempt));
            }

            if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
            {
                bulkOperation.LogException(ex);
            }

            // A bare throw keeps the original stack trace.
            throw;
        }
    }
    public override void InsertRows(BulkOperationContext infos)
    {
        DbConnection connection = ConnectionInspector.GetGlimpseInnerConnection(infos.Metadata.Connection);
        DbTransaction transaction = (infos.Transaction != null) ? TransactionUnwrapper.UnwrapGlimpse(infos.Transaction) : null;

        BulkCopyRows(infos, (SqlConnection) connection, (SqlTransaction) transaction, 0);
    }
}
