using System;
using Z.BulkOperations;
using Z.EntityFramework.Extensions;
using System.Threading;

internal static class BulkOperationExtensions
{
    public static Action<BulkOperation> AttachCancellationToken(this Action<BulkOperation> action, CancellationToken i)
    {
        // The default token can never be cancelled, so the callback is returned as-is, possibly
        // null.
        if (i == default(CancellationToken))
        {
            return action;
        }
        // Setting the token after the caller's callback runs means it overrides any token that
        // callback assigned. A null callback still yields a non-null one, so the token is never
        // dropped.
        return action == null ? (Action<BulkOperation>)(operation => operation.CancellationToken = i) : bulkOperation => { action(bulkOperation); bulkOperation.CancellationToken = i; };
    }
    public static Action<EntityBulkOperation<T>> AttachCancellationToken2<T>(this Action<EntityBulkOperation<T>> action, CancellationToken i) where T : class
    {
        if (i == default(CancellationToken))
        {
            return action;
        }
        return action == null ? (Action<EntityBulkOperation<T>>)(operation => operation.CancellationToken = i) : bulkOperation => { action(bulkOperation); bulkOperation.CancellationToken = i; };
    }
}
