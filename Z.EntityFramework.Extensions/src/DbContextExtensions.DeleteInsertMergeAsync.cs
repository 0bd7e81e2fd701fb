/*
 * Gives async versions of the bulk delete, insert and merge extensions by running the synchronous
 * call on a thread-pool thread with Task.Run and awaiting it without resuming on the caller's
 * synchronization context. Overloads that take a CancellationToken first pass the options delegate
 * and the token to BulkOperationExtensions.AttachCancellationToken2. They hand the returned
 * delegate to the synchronous call and give the same token to Task.Run. No state is shared between
 * calls; each overload only forwards its arguments.
 */
using System.Threading.Tasks;

public static partial class DbContextExtensions {
    /// <summary>
    /// The context is used on another thread until the returned task completes, so the caller
    /// should not use the same DbContext meanwhile, as DbContext is not thread-safe. Exceptions
    /// thrown by BulkDelete surface when the task is awaited.
    /// </summary>
    public static async Task BulkDeleteAsync<T>(this System.Data.Entity.DbContext context, System.Collections.Generic.IEnumerable<T> entities)
    where T : class {
        System.Runtime.CompilerServices.ConfiguredTaskAwaitable async = System.Threading.Tasks.Task.Run(() => { context.BulkDelete<T>(entities); }).ConfigureAwait(false);
        await async;
    }

    public static async Task BulkDeleteAsync<T>(this System.Data.Entity.DbContext context, System.Collections.Generic.IEnumerable<T> entities,
    System.Threading.CancellationToken cancellationToken)
    where T : class {
        // Starts from null, so the only options are whatever AttachCancellationToken2 returns for
        // the token.
        System.Action<Z.EntityFramework.Extensions.EntityBulkOperation<T>> options = null;
        options = BulkOperationExtensions.AttachCancellationToken2<T>(options, cancellationToken);
        // Task.Run's token only stops the delegate from starting if it is already cancelled,
        // leaving the task canceled; once BulkDelete runs, this token no longer interrupts it.
        System.Runtime.CompilerServices.ConfiguredTaskAwaitable async = System.Threading.Tasks.Task.Run(() => { context.BulkDelete<T>(entities, options); }, cancellationToken).ConfigureAwait(false);
        await async;
    }

    public static async Task BulkInsertAsync<T>(this System.Data.Entity.DbContext context, System.Collections.Generic.IEnumerable<T> entities)
    where T : class {
        System.Runtime.CompilerServices.ConfiguredTaskAwaitable async = System.Threading.Tasks.Task.Run(() => { context.BulkInsert<T>(entities); }).ConfigureAwait(false);
        await async;
    }

    public static async Task BulkInsertAsync<T>(this System.Data.Entity.DbContext context, System.Collections.Generic.IEnumerable<T> entities,
    System.Action<Z.EntityFramework.Extensions.EntityBulkOperation<T>> options)
    where T : class {
        System.Runtime.CompilerServices.ConfiguredTaskAwaitable async = System.Threading.Tasks.Task.Run(() => { context.BulkInsert<T>(entities, options); }).ConfigureAwait(false);
        await async;
    }

    public static async Task BulkInsertAsync<T>(this System.Data.Entity.DbContext context, System.Collections.Generic.IEnumerable<T> entities,
    System.Action<Z.EntityFramework.Extensions.EntityBulkOperation<T>> options, System.Threading.CancellationToken cancellationToken)
    where T : class {
        // options is reassigned before Task.Run, so the lambda reads the captured variable holding
        // the delegate returned by AttachCancellationToken2 rather than the caller's original one.
        options = BulkOperationExtensions.AttachCancellationToken2<T>(options, cancellationToken);
        System.Runtime.CompilerServices.ConfiguredTaskAwaitable async = System.Threading.Tasks.Task.Run(() => { context.BulkInsert<T>(entities, options); }, cancellationToken).ConfigureAwait(false);
        await async;
    }

    public static async Task BulkInsertAsync<T>(this System.Data.Entity.DbContext context, System.Collections.Generic.IEnumerable<T> entities,
    System.Threading.CancellationToken cancellationToken)
    where T : class {
        // Same null start as the token-only delete overload.
        System.Action<Z.EntityFramework.Extensions.EntityBulkOperation<T>> options = null;
        options = BulkOperationExtensions.AttachCancellationToken2<T>(options, cancellationToken);
        System.Runtime.CompilerServices.ConfiguredTaskAwaitable async = System.Threading.Tasks.Task.Run(() => { context.BulkInsert<T>(entities, options); }, cancellationToken).ConfigureAwait(false);
        await async;
    }

    public static async Task BulkMergeAsync<T>(this System.Data.Entity.DbContext context, System.Collections.Generic.IEnumerable<T> entities)
    where T : class {
        // ConfigureAwait(false) lets the await resume on the thread that completed the task rather
        // than the captured context.
        System.Runtime.CompilerServices.ConfiguredTaskAwaitable async = System.Threading.Tasks.Task.Run(() => { context.BulkMerge<T>(entities); }).ConfigureAwait(false);
        await async;
    }

    public static async Task BulkMergeAsync<T>(this System.Data.Entity.DbContext context, System.Collections.Generic.IEnumerable<T> entities,
    System.Action<Z.EntityFramework.Extensions.EntityBulkOperation<T>> options)
    where T : class {
        System.Runtime.CompilerServices.ConfiguredTaskAwaitable async = System.Threading.Tasks.Task.Run(() => { context.BulkMerge<T>(entities, options); }).ConfigureAwait(false);
        await async;
    }

    public static async Task BulkMergeAsync<T>(this System.Data.Entity.DbContext context, System.Collections.Generic.IEnumerable<T> entities,
    System.Action<Z.EntityFramework.Extensions.EntityBulkOperation<T>> options, System.Threading.CancellationToken cancellationToken)
    where T : class {
        // As in the insert overload with options and token, the caller's delegate is replaced by
        // the returned one before the merge starts.
        options = BulkOperationExtensions.AttachCancellationToken2<T>(options, cancellationToken);
        System.Runtime.CompilerServices.ConfiguredTaskAwaitable async = System.Threading.Tasks.Task.Run(() => { context.BulkMerge<T>(entities, options); }, cancellationToken).ConfigureAwait(false);
        await async;
    }
}
