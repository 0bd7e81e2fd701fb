using System;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using Z.BulkOperations;

/// <summary>
/// What one BulkSaveChanges call shares between the bulk operations it creates: the caller's
/// options, and the connection and transaction that the call opened itself, which it alone
/// commits and closes.
/// </summary>
internal class BulkSaveState
{
    public Action<BulkOperation> configureBatch;
    public DbContext dbContext;
    public bool openedConnection;
    public DbTransaction ownedTransaction;

    /// <summary>
    /// Applies the caller's options, then, unless they gave a connection, puts the operation on
    /// the context's connection and transaction. A closed connection is opened, and without a
    /// transaction one is begun once for the whole save.
    /// </summary>
    public void ConfigureBulkOperation(BulkOperation operation)
    {
        if (configureBatch != null)
        {
            configureBatch(operation);
        }

        if (operation.Connection != null)
        {
            return;
        }

        operation.Connection = dbContext.Database.Connection;
        operation.Transaction = ConnectionHelpers.GetStoreTransaction(dbContext.Database) ?? ownedTransaction;

        if (operation.Connection.State == ConnectionState.Closed)
        {
            openedConnection = true;
            DbContextExtensions.OpenConnection(operation.Connection, dbContext);
        }

        if (operation.Transaction != null || !operation.UseInternalTransaction)
        {
            return;
        }

        ownedTransaction = operation.Connection.BeginTransaction();
        operation.Transaction = ownedTransaction;
    }
}
