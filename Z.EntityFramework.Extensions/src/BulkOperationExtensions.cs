/*
 * Wraps a bulk-operation setup callback so a cancellation token is set on the operation after the
 * caller's own settings run. The two methods do the same for the plain and the entity-typed
 * operation.
 */
using System;
using Z.BulkOperations;
using Z.EntityFramework.Extensions;
using System.Threading;

internal static class BulkOperationExtensions
{
    public static Action<BulkOperation> AttachCancellationToken(this Action<BulkOperation> action, CancellationToken cancellationToken)
    {
        // With a default token the callback comes back unchanged, so a null callback stays null.
        if (cancellationToken == default(CancellationToken))
        {
            return action;
        }
        // The token is assigned after the caller's callback, so it replaces any token that
        // callback set.
        return action == null ? (Action<BulkOperation>)(operation => operation.CancellationToken = cancellationToken) : bulkOperation => { action(bulkOperation); bulkOperation.CancellationToken = cancellationToken; };
    }
    public static Action<EntityBulkOperation<T>> AttachCancellationToken2<T>(this Action<EntityBulkOperation<T>> action, CancellationToken cancellationToken) where T : class
    {
        if (cancellationToken == default(CancellationToken))
        {
            return action;
        }
        return action == null ? (Action<EntityBulkOperation<T>>)(operation => operation.CancellationToken = cancellationToken) : bulkOperation => { action(bulkOperation); bulkOperation.CancellationToken = cancellationToken; };
    }
}
