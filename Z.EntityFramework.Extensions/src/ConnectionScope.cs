using System;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Wraps the context's connection and current transaction, and closes the connection on dispose
/// only if Open or OpenAsync found it closed.
/// </summary>
internal class ConnectionScope : IDisposable
{
    /// <summary>
    /// Set by Open or OpenAsync; when true, Dispose closes the connection so a caller's
    /// already-open connection is left open.
    /// </summary>
    internal bool ShouldClose;

    /// <summary>Initializes a new instance of the ConnectionScope class.</summary>
    /// <param name="context">The context.</param>
    public ConnectionScope(DbContext context)
    {
        Context = context;
        Connection = context.Database.Connection;
        // Captured once at construction, so a transaction started on the database after this point
        // is not seen by CreateCommand.
        Transaction = ConnectionHelpers.GetStoreTransaction(context.Database);
    }

    /// <summary>Gets the entity framework database context.</summary>
    /// <value>The database context.</value>
    public DbContext Context { get; internal set; }

    /// <summary>Gets the connection.</summary>
    /// <value>The connection.</value>
    public DbConnection Connection { get; internal set; }

    /// <summary>Gets the transaction.</summary>
    /// <value>The transaction.</value>
    public DbTransaction Transaction { get; internal set; }

    /// <summary>Gets the connection state.</summary>
    /// <value>The connection state.</value>
    public ConnectionState State
    {
        get { return Connection.State; }
    }

    /// <summary>Releases resources used by the connection.</summary>
    public void Dispose()
    {
        // Without a prior Open or OpenAsync call this stays false and Dispose does nothing.
        if (ShouldClose)
        {
            DbContextExtensions.CloseConnection(Connection, Context);
        }
    }

    /// <summary>Opens the database connection when it is closed.</summary>
    public void Open()
    {
        // Only a Closed state counts, so a connection that is already Open, or in any other state,
        // is not reopened here and is not closed on dispose.
        ShouldClose = Connection.State == ConnectionState.Closed;

        if (ShouldClose)
        {
            DbContextExtensions.OpenConnection(Connection, Context);
        }
    }

    /// <summary>Opens the database connection when it is closed.</summary>
    /// <param name="cancellationToken">A System.Threading.CancellationToken to observe while waiting for the connection to open.</param>
    /// <returns>Returns a task.</returns>
    public Task OpenAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        // Same rule as Open: the scope takes ownership of closing only a connection it opened
        // itself.
        ShouldClose = Connection.State == ConnectionState.Closed;

        if (ShouldClose)
        {
            return DbContextExtensions.OpenConnectionAsync(Connection, Context, cancellationToken);
        }

        // Returns an already completed task when nothing needs opening, so callers can always
        // await the result.
        return Task.FromResult(true);
    }

    /// <summary>Creates and returns a DbCommand object associated with the current connection.</summary>
    /// <returns>Returns a <see cref="DbCommand" /> object associated with the current connection.</returns>
    public DbCommand CreateCommand()
    {
        var command = Connection.CreateCommand();
        // Enlists every command in the transaction captured at construction; this is null when no
        // transaction was active then.
        command.Transaction = Transaction;

        return command;
    }
}
