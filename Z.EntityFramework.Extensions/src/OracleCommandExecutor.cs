/*
 * Runs one batched bulk command for Oracle. ExecuteBatch sets the command's ArrayBindCount to the
 * configured batch count, so each bound parameter array is sent as that many rows. It then
 * executes the command as a non-query and returns the affected count, logging the start and the
 * completion when a logger or log dump is active. The constructor installs OracleDefaultSettings,
 * and CreateExecutionScope opens the connection through TypedConnectionOpener.
 */
using System.Data.Common;
using Z.BulkOperations;
using Z.BulkOperations.Internal;

internal class OracleCommandExecutor : BulkCommandBase
{
    public override int ExecuteBatch(DbCommand dbCommand, BulkOperation bulkOperation, int numberOfRetries = 0)
    {
        var entityCount = bulkOperation.Config.BatchCount;
        // A batch count of zero leaves ArrayBindCount as it already is on the command.
        if (entityCount != 0)
        {
            // A custom provider's setter takes precedence; otherwise the count is written by
            // reflection to a property named ArrayBindCount.
            if (bulkOperation.CustomProvider != null && bulkOperation.CustomProvider.SetArrayBindCount != null)
            {
                bulkOperation.CustomProvider.SetArrayBindCount.Invoke(dbCommand, bulkOperation.Config.BatchCount);
            }
            else if (bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracle || bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracleManaged || bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt)
            {
                // For these appender providers the wrapper is unwrapped first, and the property is
                // set on the inner provider command.
                var dbCommandProvider = CommandHelper.GetInnerCommand(dbCommand);
                var dbCommandType = dbCommandProvider.GetType();
                dbCommandType.GetPropertyCore("ArrayBindCount").SetValue(dbCommandProvider, bulkOperation.Config.BatchCount, null);
            }
            else
            {
                var dbCommandType = dbCommand.GetType();
                dbCommandType.GetPropertyCore("ArrayBindCount").SetValue(dbCommand, bulkOperation.Config.BatchCount, null);
            }
        }

        if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
        {
            bulkOperation.LogCommandStart(dbCommand);
        }

        var numberOfRowAffected = dbCommand.ExecuteNonQuery();

        if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
        {
            bulkOperation.LogCommandCompleted(dbCommand, numberOfRowAffected.ToString());
        }

        return numberOfRowAffected;
    }

    public OracleCommandExecutor()
    {
        Settings = new OracleDefaultSettings();
    }

    public override ConnectionHolder CreateExecutionScope(BulkOperationContext contextObject)
    {
        return new TypedConnectionOpener(contextObject.Operation);
    }
}
