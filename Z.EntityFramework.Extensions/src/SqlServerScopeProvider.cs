using System.Data.Entity;
using System.Data.SqlClient;

/// <summary>
/// Host that hands out connection scopes and exposes the context's connection and transaction as
/// SQL Server types.
/// </summary>
internal class SqlServerScopeProvider : BulkOperationHost
{
    /// <summary>Initializes a new instance of the SqlServerScopeProvider class.</summary>
    /// <param name="context">The context.</param>
    public SqlServerScopeProvider(DbContext context)
    {
        Context = context;
    }

    /// <summary>Gets the SQL Server connection.</summary>
    /// <value>The connection.</value>
    public SqlConnection Connection
    {
        // The cast throws InvalidCastException if the context's connection is not a SqlConnection.
        get { return (SqlConnection)Context.Database.Connection; }
    }

    /// <summary>Gets the current SQL Server transaction.</summary>
    /// <value>The transaction.</value>
    public SqlTransaction SqlTransaction
    {
        // Read on every access, so it reflects the transaction current at the time of the call.
        get { return ConnectionHelpers.GetStoreTransactionAs<System.Data.SqlClient.SqlTransaction>(Context.Database); }
    }

    /// <summary>Create a new ConnectionScope instance.</summary>
    /// <returns>Returns a new instance of the ConnectionScope class.</returns>
    public ConnectionScope CreateScope()
    {
        return new ConnectionScope(Context);
    }
}
