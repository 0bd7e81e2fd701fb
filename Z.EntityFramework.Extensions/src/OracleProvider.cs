/*
 * Supplies the Oracle pieces of the bulk pipeline: an empty runner subclass, parameter settings
 * that bind with a ':' prefix, and a writer that copies rows and runs commands. The writer's copy
 * paths use the connection passed in, or the context's metadata connection when that is null. They
 * hand a column list plus the context's ColumnIndex to BulkCopyHelper.Copy. Its command paths log
 * start, completion and errors only when the operation has a logger or UseLogDump set.
 */
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using Z.BulkOperations;

internal class OracleProvider : BulkOperationRunner
{
    public OracleProvider()
    {
    }
}

internal class OracleBulkSettings : BulkSqlBuilder2
{
    public OracleBulkSettings()
    {
        BindParameterAction = ProviderParameterSetters.SetDevartOracleDbType;
        // Bind parameters are named with ':', the same form the schema loader's ':ownerName'
        // filter uses.
        ParameterNamePrefix = ":";
        ParameterDbType = 19;
    }
}

internal class OracleBulkWriter : SqlBulkStrategy
{
    public OracleBulkWriter()
    {
        Provider = new DefaultParameterSettings();
    }

    public override ConnectionHolder CreateExecutionScope(BulkOperationContext context)
    {
        return new FallbackConnectionOpener(context.Operation);
    }

    public override void BulkCopy(BulkOperationContext context)
    {
        BulkCopy(context, context.Metadata.Connection, context.Transaction);
    }

    public override void BulkCopy(BulkOperationContext context, DbConnection connection, DbTransaction transaction)
    {
        var bulk = context.Operation;

        if (connection == null)
        {
            connection = context.Metadata.Connection;
        }

        BulkCopyHelper.Copy(connection, bulk.Config.DestinationTableName, bulk.Config.InsertColumns.ToArray(), context.ColumnIndex);
    }

    public override DataTable FillDataTable(DbCommand cmd, BulkOperation bulk, int tryCount = 0)
    {
        try
        {
            var dt = new DataTable();

            if (bulk.Logger != null || bulk.UseLogDump)
            {
                bulk.LogCommandStart(cmd);
            }

            using (var adapter = DataAdapterFactory.Create())
            {
                adapter.SelectCommand = cmd;
                adapter.Fill(dt);
            }

            if (bulk.Logger != null || bulk.UseLogDump)
            {
                bulk.LogCommandCompleted(cmd, dt.Rows.Count + " rows");
            }

            return dt;
        }
        catch (SqlException e)
        {
            // Transient SqlExceptions go to WithRetry with the current tryCount and a callback
            // that reruns this method with the next count; any other SqlException is logged and
            // rethrown.
            if (TransientErrorDetector.IsTransient(e))
            {
                return SqlServerSchemaProvider.WithRetry<DataTable>(bulk, tryCount, e, retryCount => FillDataTable(cmd, bulk, retryCount));
            }

            if (bulk.Logger != null || bulk.UseLogDump)
            {
                bulk.LogSqlError(e);
            }
            throw;
        }
    }

    public override int ExecuteCommand(DbCommand cmd, BulkOperation bulk, int tryCount = 0)
    {
        if (bulk.Logger != null || bulk.UseLogDump)
        {
            bulk.LogCommandStart(cmd);
        }

        var result = cmd.ExecuteNonQuery();

        if (bulk.Logger != null || bulk.UseLogDump)
        {
            bulk.LogCommandCompleted(cmd, result.ToString());
        }

        return result;
    }

    public override void InsertRowsNow(BulkOperationContext context)
    {
        InsertRows(context, context.Metadata.Connection, context.Transaction, 0);
    }

    public override bool InsertRows(BulkOperationContext context, DbConnection connection, DbTransaction transaction, int tryCount = 0)
    {
        var bulk = context.Operation;

        // Inserts copy all insert columns; every other action type writes the staging columns into
        // BaseTableName.
        var list = bulk.ActionType == BulkOperationActionType.Insert ? bulk.Config.AllInsertColumns : bulk.Config.StagingColumns;

        if (connection == null)
        {
            connection = context.Metadata.Connection;
        }

        // The reader exposes each column's Source in list order, so its fields line up with the
        // column array given to Copy.
        var dataReader = context.ColumnIndex.ToDataReader(list.Select(c => c.Source));

        BulkCopyHelper.Copy(connection, context.BaseTableName, list.ToArray(), dataReader);

        // Returns true whenever Copy returns; a failed copy surfaces only as an exception.
        return true;
    }
}
