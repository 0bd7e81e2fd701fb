/*
 * Runs one prepared bulk command and returns the affected row count: array execution sized by
 * Config.BatchCount when that count is nonzero, otherwise ExecuteNonQuery. Logging wraps the run
 * when a logger or log dump is on. The constructor installs OracleBulkSettings, and
 * CreateExecutionScope hands back a FallbackConnectionOpener for the operation.
 */
using System;
using System.Data.Common;
using Z.BulkOperations;
using Z.BulkOperations.Internal;

internal class CommandExecutor : BulkCommandBase
{
    public override int ExecuteBatch(DbCommand command, BulkOperation bulkOperation, int retryCount = 0)
    {
        if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
        {
            bulkOperation.LogCommandStart(command);
        }

        int recordsAffected = 0;

        // BatchCount is set by BulkSqlBuilder2.BindArrayParameters; zero means no rows were
        // array-bound, so the command runs once as a plain ExecuteNonQuery.
        if (bulkOperation.Config.BatchCount != 0)
        {
            // Array execution tries the custom provider's delegate first, then an
            // ExecuteArray(int) method found by reflection.
            if (bulkOperation.CustomProvider != null && bulkOperation.CustomProvider.ExecuteArray != null)
            {
                recordsAffected = bulkOperation.CustomProvider.ExecuteArray.Invoke(command, bulkOperation.Config.BatchCount);
            }
            else if (bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracle || bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracleManaged || bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt)
            {
                // Wrapped providers expose ExecuteArray only on the inner command, the same one
                // that received the parameters in BindParameters.
                var commandOriginal = CommandHelper.GetInnerCommand(command);
                recordsAffected = (int)commandOriginal.GetType().GetMethodCore("ExecuteArray", new Type[] { typeof(int) }).Invoke(commandOriginal, new object[] { bulkOperation.Config.BatchCount });
            }
            else
            {
                recordsAffected = (int)command.GetType().GetMethodCore("ExecuteArray", new Type[] { typeof(int) }).Invoke(command, new object[] { bulkOperation.Config.BatchCount });
            }
        }
        else
        {
            recordsAffected = command.ExecuteNonQuery();
        }

        if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
        {
            bulkOperation.LogCommandCompleted(command, recordsAffected.ToString());
        }

        return recordsAffected;
    }

    public CommandExecutor()
    {
        Settings = new OracleBulkSettings();
    }

    public override ConnectionHolder CreateExecutionScope(BulkOperationContext context)
    {
        return new FallbackConnectionOpener(context.Operation);
    }
}
