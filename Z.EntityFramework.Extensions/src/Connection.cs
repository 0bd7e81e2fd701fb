/*
 * Resolves the database connection a bulk operation will use, and records whether that connection
 * must be disposed afterwards. Every opener constructor checks three sources in order: the
 * operation's own Connection, then its ConnectionFactory, then a non-empty
 * Config.ConnectionString. A connection taken from the operation is never owned. A factory
 * connection is owned only when the opener had to open it. A connection built from the string is
 * always owned. ConnectionHolder.Dispose uses that flag, so the caller's connections survive the
 * operation.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using Z.BulkOperations;

/// <summary>
/// Base for every opener: it holds the resolved connection, and disposes it only when the subclass
/// constructor marked it as owned.
/// </summary>
internal class ConnectionHolder : IDisposable
{
    /// <summary>
    /// Set to true only on paths where the constructor itself opened the connection. It stays false
    /// for connections that were passed in or already open, so the caller's connection is never
    /// disposed.
    /// </summary>
    protected bool ownsConnection;

    public DbConnection Connection { get; set; }

    /// <summary>
    /// Disposes the connection only when this holder opened it. When no source was available,
    /// Connection is null and nothing happens.
    /// </summary>
    public virtual void Dispose()
    {
        // Both checks are needed: a holder may own nothing, and Connection stays null when every
        // source was absent.
        if (ownsConnection && !(Connection is null))
        {
            Connection.Dispose();
        }
    }
}

/// <summary>
/// Opener whose connection-string path builds a SqlConnection directly. It makes one open attempt
/// and does no retry or logging.
/// </summary>
internal class SqlConnectionOpener : ConnectionHolder
{
    public SqlConnectionOpener(BulkOperation bulk)
    {
        // An existing connection wins over every other source and is used in whatever state it is
        // in, without being opened or owned.
        if (!(bulk.Connection is null))
        {
            Connection = bulk.Connection;
            return;
        }

        if (!(bulk.ConnectionFactory is null))
        {
            Connection = bulk.ConnectionFactory();

            // A factory may return a connection that is already open. Its lifetime then stays with
            // whoever opened it, so ownership is taken only here, after Open succeeds.
            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();

                ownsConnection = true;
            }

            return;
        }

        // If the string is null or empty, the constructor ends with Connection still null, and
        // later users must handle that.
        if (!String.IsNullOrEmpty(bulk.Config.ConnectionString))
        {
            Connection = new SqlConnection { ConnectionString = bulk.Config.ConnectionString };
            Connection.Open();

            ownsConnection = true;
        }
    }
}

/// <summary>
/// Same resolution order as the other openers; only the object built for the connection-string path
/// differs.
/// </summary>
internal class ConnectionStringOpener : ConnectionHolder
{
    public ConnectionStringOpener(BulkOperation bulk)
    {
        if (!(bulk.Connection is null))
        {
            Connection = bulk.Connection;
            return;
        }

        if (!(bulk.ConnectionFactory is null))
        {
            Connection = bulk.ConnectionFactory();

            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();

                ownsConnection = true;
            }

            return;
        }

        if (!String.IsNullOrEmpty(bulk.Config.ConnectionString))
        {
            // The connection string must be assigned before Open, because the object from
            // ConnectionInspector is created empty.
            Connection = ConnectionInspector.CreateDevartMySqlConnection();
            Connection.ConnectionString = bulk.Config.ConnectionString;
            Connection.Open();

            ownsConnection = true;
        }
    }
}

/// <summary>
/// Same three-step resolution; the string path gets its connection object from
/// ConnectionInspector.CreateMySqlConnection.
/// </summary>
internal class DefaultConnectionOpener : ConnectionHolder
{
    public DefaultConnectionOpener(BulkOperation bulk)
    {
        if (!(bulk.Connection is null))
        {
            Connection = bulk.Connection;
            return;
        }

        if (!(bulk.ConnectionFactory is null))
        {
            Connection = bulk.ConnectionFactory();

            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();

                ownsConnection = true;
            }

            return;
        }

        if (!String.IsNullOrEmpty(bulk.Config.ConnectionString))
        {
            Connection = ConnectionInspector.CreateMySqlConnection();
            Connection.ConnectionString = bulk.Config.ConnectionString;
            Connection.Open();

            ownsConnection = true;
        }
    }
}

/// <summary>
/// Same three-step resolution; the string path uses
/// ConnectionInspector.CreateOracleDataAccessConnection.
/// </summary>
internal class ProviderConnectionOpener : ConnectionHolder
{
    public ProviderConnectionOpener(BulkOperation bulk)
    {
        if (!(bulk.Connection is null))
        {
            Connection = bulk.Connection;
            return;
        }

        if (!(bulk.ConnectionFactory is null))
        {
            Connection = bulk.ConnectionFactory();

            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();

                ownsConnection = true;
            }

            return;
        }

        if (!String.IsNullOrEmpty(bulk.Config.ConnectionString))
        {
            Connection = ConnectionInspector.CreateOracleDataAccessConnection();
            Connection.ConnectionString = bulk.Config.ConnectionString;
            Connection.Open();

            ownsConnection = true;
        }
    }
}

/// <summary>
/// Same three-step resolution; the string path uses
/// ConnectionInspector.CreateDevartOracleConnection.
/// </summary>
internal class FallbackConnectionOpener : ConnectionHolder
{
    public FallbackConnectionOpener(BulkOperation bulk)
    {
        if (!(bulk.Connection is null))
        {
            Connection = bulk.Connection;
            return;
        }

        if (!(bulk.ConnectionFactory is null))
        {
            Connection = bulk.ConnectionFactory();

            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();

                ownsConnection = true;
            }

            return;
        }

        if (!String.IsNullOrEmpty(bulk.Config.ConnectionString))
        {
            Connection = ConnectionInspector.CreateDevartOracleConnection();
            Connection.ConnectionString = bulk.Config.ConnectionString;
            Connection.Open();

            ownsConnection = true;
        }
    }
}

/// <summary>
/// Same three-step resolution; the string path uses
/// ConnectionInspector.CreateOracleManagedDataAccessConnection.
/// </summary>
internal class TypedConnectionOpener : ConnectionHolder
{
    public TypedConnectionOpener(BulkOperation bulk)
    {
        if (!(bulk.Connection is null))
        {
            Connection = bulk.Connection;
            return;
        }

        if (!(bulk.ConnectionFactory is null))
        {
            Connection = bulk.ConnectionFactory();

            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();

                ownsConnection = true;
            }

            return;
        }

        if (!String.IsNullOrEmpty(bulk.Config.ConnectionString))
        {
            Connection = ConnectionInspector.CreateOracleManagedDataAccessConnection();
            Connection.ConnectionString = bulk.Config.ConnectionString;
            Connection.Open();

            ownsConnection = true;
        }
    }
}

/// <summary>
/// Same three-step resolution; the string path uses
/// ConnectionInspector.CreateDevartPostgreSqlConnection.
/// </summary>
internal class ReadyConnectionOpener : ConnectionHolder
{
    public ReadyConnectionOpener(BulkOperation bulk)
    {
        if (!(bulk.Connection is null))
        {
            Connection = bulk.Connection;
            return;
        }

        if (!(bulk.ConnectionFactory is null))
        {
            Connection = bulk.ConnectionFactory();

            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();

                ownsConnection = true;
            }

            return;
        }

        if (!String.IsNullOrEmpty(bulk.Config.ConnectionString))
        {
            Connection = ConnectionInspector.CreateDevartPostgreSqlConnection();
            Connection.ConnectionString = bulk.Config.ConnectionString;
            Connection.Open();

            ownsConnection = true;
        }
    }
}

/// <summary>
/// Same three-step resolution; the string path uses ConnectionInspector.CreateNpgsqlConnection.
/// </summary>
internal class NamedConnectionOpener : ConnectionHolder
{
    public NamedConnectionOpener(BulkOperation bulk)
    {
        if (!(bulk.Connection is null))
        {
            Connection = bulk.Connection;
            return;
        }

        if (!(bulk.ConnectionFactory is null))
        {
            Connection = bulk.ConnectionFactory();

            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();

                ownsConnection = true;
            }

            return;
        }

        if (!String.IsNullOrEmpty(bulk.Config.ConnectionString))
        {
            Connection = ConnectionInspector.CreateNpgsqlConnection();
            Connection.ConnectionString = bulk.Config.ConnectionString;
            Connection.Open();

            ownsConnection = true;
        }
    }
}

/// <summary>
/// Unlike the other openers, this one has no connection-string path: without an existing connection
/// or a factory it throws.
/// </summary>
internal class FactoryConnectionOpener : ConnectionHolder
{
    public FactoryConnectionOpener(BulkOperation bulk)
    {
        if (!(bulk.Connection is null))
        {
            Connection = bulk.Connection;
            return;
        }

        if (!(bulk.ConnectionFactory is null))
        {
            Connection = bulk.ConnectionFactory();

            // When the factory returns an open connection, this block is skipped and the
            // constructor simply ends with that connection unowned.
            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();

                ownsConnection = true;
                return;
            }
        }

        else
        {
            throw new Exception("Missing Effort Connection");
        }
    }
}

/// <summary>
/// Same three-step resolution; the string path uses
/// ConnectionInspector.CreateSqlServerCeConnection.
/// </summary>
internal class ConfiguredConnectionOpener : ConnectionHolder
{
    public ConfiguredConnectionOpener(BulkOperation bulk)
    {
        if (!(bulk.Connection is null))
        {
            Connection = bulk.Connection;
            return;
        }

        if (!(bulk.ConnectionFactory is null))
        {
            Connection = bulk.ConnectionFactory();

            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();

                ownsConnection = true;
            }

            return;
        }

        if (!String.IsNullOrEmpty(bulk.Config.ConnectionString))
        {
            Connection = ConnectionInspector.CreateSqlServerCeConnection();
            Connection.ConnectionString = bulk.Config.ConnectionString;
            Connection.Open();

            ownsConnection = true;
        }
    }
}

/// <summary>
/// SQL Server opener that retries Open on transient SqlException failures and logs each stage. The
/// factory path and the connection-string path share the same loop, so a change to one should be
/// made to the other.
/// </summary>
internal class RetryingConnectionOpener : ConnectionHolder
{
    public RetryingConnectionOpener(BulkOperation bulk)
    {
        if (!(bulk.Connection is null))
        {
            Connection = bulk.Connection;
            return;
        }

        if (!(bulk.ConnectionFactory is null))
        {
            Connection = bulk.ConnectionFactory();

            if (Connection.State != ConnectionState.Open)
            {
                // For example, with RetryCount 3 a transient failure is retried while tryCount is
                // 0, 1 or 2. The fourth such failure throws, so there are at most four open attempts.
                // With RetryCount 0, the first transient failure throws.
                int tryCount = 0;
                // The loop ends only through break after a successful Open or through a throw, so
                // the code after it runs only once the connection is open.
                while (tryCount <= bulk.RetryCount)
                {
                    try
                    {
                        // Logging runs when either a logger is set or log dumping is enabled.
                        if (!(bulk.Logger is null) || bulk.UseLogDump)
                        {
                            bulk.LogConnectionOpening(SqlConnectionView);
                        }

                        Connection.Open();

                        if (!(bulk.Logger is null) || bulk.UseLogDump)
                        {
                            bulk.LogConnectionCompleted(SqlConnectionView);
                        }

                        break;
                    }

                    catch (SqlException ex)
                    {
                        // Only transient errors, as judged by TransientErrorDetector, are retried.
                        // Other SqlExceptions skip the retry logic entirely.
                        if (TransientErrorDetector.IsTransient(ex))
                        {
                            if (tryCount < bulk.RetryCount)
                            {
                                if (!(bulk.Logger is null) || bulk.UseLogDump)
                                {
                                    bulk.LogRetry(ex, bulk.RetryInterval);
                                }

                                // A zero RetryInterval retries immediately. Otherwise the calling
                                // thread blocks for the interval before the next attempt.
                                if (bulk.RetryInterval != default(TimeSpan))
                                {
                                    System.Threading.Thread.Sleep(bulk.RetryInterval);
                                }

                                tryCount++;
                                continue;
                            }

                            // Once retries are used up, the last SqlException is wrapped as the
                            // inner exception, and the message reports the configured RetryCount.
                            var exception = new Exception(string.Format("The number of retry (RetryCount property) allowed for transient error is exceeded: {0}. See the inner exception for details.", bulk.RetryCount), ex);

                            if (!(bulk.Logger is null) || bulk.UseLogDump)
                            {
                                bulk.LogException(exception);
                            }

                            throw exception;
                        }

                        // A non-transient SqlException is logged and rethrown with throw;, which
                        // keeps its original stack trace. Exceptions that are not SqlException
                        // pass through without being logged.
                        if (!(bulk.Logger is null) || bulk.UseLogDump)
                        {
                            bulk.LogException(ex);
                        }

                        throw;
                    }
                }

                // Ownership is taken only after a successful Open. If any throw occurs,
                // ownsConnection stays false and the factory's connection is not disposed by this
                // holder.
                ownsConnection = true;
            }

            return;
        }

        if (!String.IsNullOrEmpty(bulk.Config.ConnectionString))
        {
            // One SqlConnection object is created before the loop, and every retry calls Open on
            // that same instance.
            Connection = new SqlConnection { ConnectionString = bulk.Config.ConnectionString };
            int tryCount = 0;

            while (tryCount <= bulk.RetryCount)
            {
                try
                {
                    if (!(bulk.Logger is null) || bulk.UseLogDump)
                    {
                        bulk.LogConnectionOpening(SqlConnectionView);
                    }

                    Connection.Open();

                    if (!(bulk.Logger is null) || bulk.UseLogDump)
                    {
                        bulk.LogConnectionCompleted(SqlConnectionView);
                    }

                    break;
                }

                catch (SqlException ex)
                {
                    if (TransientErrorDetector.IsTransient(ex))
                    {
                        if (tryCount < bulk.RetryCount)
                        {
                            if (!(bulk.Logger is null) || bulk.UseLogDump)
                            {
                                bulk.LogRetry(ex, bulk.RetryInterval);
                            }

                            if (bulk.RetryInterval != default(TimeSpan))
                            {
                                System.Threading.Thread.Sleep(bulk.RetryInterval);
                            }

                            tryCount++;
                            continue;
                        }

                        var exception = new Exception(string.Format("The number of retry (RetryCount property) allowed for transient error is exceeded: {0}. See the inner exception for details.", bulk.RetryCount), ex);

                        if (!(bulk.Logger is null) || bulk.UseLogDump)
                        {
                            bulk.LogException(exception);
                        }

                        throw exception;
                    }

                    if (!(bulk.Logger is null) || bulk.UseLogDump)
                    {
                        bulk.LogException(ex);
                    }

                    throw;
                }
            }

            // Reached only after the loop's break, which means Open succeeded.
            ownsConnection = true;
        }
    }

    /// <summary>
    /// Typed view used for the logging calls. The cast throws InvalidCastException if Connection is
    /// not a SqlConnection, for example a factory result of another DbConnection type.
    /// </summary>
    public SqlConnection SqlConnectionView
    {
        get { return (SqlConnection)Connection; }
    }
}

/// <summary>
/// Same three-step resolution; the string path uses ConnectionInspector.CreateFirebirdConnection.
/// </summary>
internal class SecondaryConnectionOpener : ConnectionHolder
{
    public SecondaryConnectionOpener(BulkOperation bulk)
    {
        if (!(bulk.Connection is null))
        {
            Connection = bulk.Connection;
            return;
        }

        if (!(bulk.ConnectionFactory is null))
        {
            Connection = bulk.ConnectionFactory();

            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();

                ownsConnection = true;
            }

            return;
        }

        if (!String.IsNullOrEmpty(bulk.Config.ConnectionString))
        {
            Connection = ConnectionInspector.CreateFirebirdConnection();
            Connection.ConnectionString = bulk.Config.ConnectionString;
            Connection.Open();

            ownsConnection = true;
        }
    }
}

/// <summary>
/// Same three-step resolution; the string path uses
/// ConnectionInspector.CreateMicrosoftSqliteConnection.
/// </summary>
internal class ProfiledConnectionOpener : ConnectionHolder
{
    public ProfiledConnectionOpener(BulkOperation bulk)
    {
        if (!(bulk.Connection is null))
        {
            Connection = bulk.Connection;
            return;
        }

        if (!(bulk.ConnectionFactory is null))
        {
            Connection = bulk.ConnectionFactory();

            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();

                ownsConnection = true;
            }

            return;
        }

        if (!String.IsNullOrEmpty(bulk.Config.ConnectionString))
        {
            Connection = ConnectionInspector.CreateMicrosoftSqliteConnection();
            Connection.ConnectionString = bulk.Config.ConnectionString;
            Connection.Open();

            ownsConnection = true;
        }
    }
}

/// <summary>
/// Same three-step resolution; the string path uses ConnectionInspector.CreateSQLiteConnection.
/// </summary>
internal class ScopedConnectionOpener : ConnectionHolder
{
    public ScopedConnectionOpener(BulkOperation bulk)
    {
        if (!(bulk.Connection is null))
        {
            Connection = bulk.Connection;
            return;
        }

        if (!(bulk.ConnectionFactory is null))
        {
            Connection = bulk.ConnectionFactory();

            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();

                ownsConnection = true;
            }

            return;
        }

        if (!String.IsNullOrEmpty(bulk.Config.ConnectionString))
        {
            // As in the other openers, an empty object is created, given the connection string,
            // and opened here, so Dispose will close it.
            Connection = ConnectionInspector.CreateSQLiteConnection();
            Connection.ConnectionString = bulk.Config.ConnectionString;
            Connection.Open();

            ownsConnection = true;
        }
    }
}
