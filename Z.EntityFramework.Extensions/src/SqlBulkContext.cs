/*
 * Assembles SQL Server contexts by pairing a row writer with a row reader, and offers helpers that
 * unwrap a bare connection. SqlBulkContext uses SqlBulkExecutor, which unwraps through the Glimpse
 * methods, matching ConnectionHelper. SqlBulkContextAlt uses AlternateBulkExecutor, which unwraps
 * through the profiler methods, matching AlternateConnectionHelper.
 */
using System.Data.Common;

///<exclude/>
internal class DefaultBulkOptions : BulkOperationRunner2
{
    public DefaultBulkOptions()
    {
    }
}

///<exclude/>
internal class SqlBulkContext : SqlServerSchemaProvider
{
    public SqlBulkContext()
    {
        RowWriter = new SqlBulkExecutor();
        RowReader = new DefaultBulkOptions();
    }
}

///<exclude/>
internal static class ConnectionHelper
{
    public static DbConnection GetConnection(DbConnection connection)
    {
        return ConnectionInspector.GetGlimpseInnerConnection(connection);
    }
}

///<exclude/>
internal class RetryPolicyTertiary : BulkOperationRunner2
{
    public RetryPolicyTertiary()
    {
    }
}

///<exclude/>
internal class SqlBulkContextAlt : SqlServerSchemaProvider
{
    public SqlBulkContextAlt()
    {
        // Choosing this context routes bulk copies through GetProfilerInnerConnection.
        RowWriter = new AlternateBulkExecutor();
        RowReader = new RetryPolicyTertiary();
    }
}

///<exclude/>
internal static class AlternateConnectionHelper
{
    public static DbConnection GetConnection(DbConnection connection)
    {
        return ConnectionInspector.GetProfilerInnerConnection(connection);
    }
}
