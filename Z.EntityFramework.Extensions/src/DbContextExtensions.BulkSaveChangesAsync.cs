using System;
using System.Threading;
using System.Threading.Tasks;
using Z.BulkOperations;

public static partial class DbContextExtensions
{
    #region BulkImplement

    /// <summary>
    /// Asynchronous version of BulkSaveChanges.
    /// </summary>
    /// <param name="context">The context to act on.</param>
    /// <param name="action">The action.</param>
    /// <returns>A Task.</returns>
    public static async Task BulkSaveChangesAsync(this System.Data.Entity.DbContext context, Action<BulkOperation> action)
    {
        // Runs the synchronous BulkSaveChanges on a thread-pool thread. ConfigureAwait(false)
        // keeps the continuation off the caller's synchronization context, so a caller blocking on
        // the returned task does not deadlock.
        await Task.Run(() => context.BulkSaveChanges(action)).ConfigureAwait(false);
    }

    /// <summary>
    /// Asynchronous version of BulkSaveChanges.
    /// </summary>
    /// <param name="context">The context to act on.</param>
    /// <param name="action">The action.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A Task.</returns>
    public static async Task BulkSaveChangesAsync(this System.Data.Entity.DbContext context, Action<BulkOperation> action,
        CancellationToken cancellationToken)
    {
        // The token is attached to the action before Task.Run so the save itself can see it. The
        // token given to Task.Run only keeps the task from starting when it is already cancelled,
        // which faults the await with a cancellation exception.
        action = BulkOperationExtensions.AttachCancellationToken(action, cancellationToken);
        await Task.Run(() => context.BulkSaveChanges(action), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Asynchronous version of BulkSaveChanges.
    /// </summary>
    /// <param name="context">The context to act on.</param>
    /// <returns>A Task.</returns>
    public static async Task BulkSaveChangesAsync(this System.Data.Entity.DbContext context)
    {
        // Without a token the returned task completes only when the whole synchronous save ends.
        await Task.Run(() => context.BulkSaveChanges()).ConfigureAwait(false);
    }

    /// <summary>
    /// Asynchronous version of BulkSaveChanges.
    /// </summary>
    /// <param name="context">The context to act on.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A Task.</returns>
    public static async Task BulkSaveChangesAsync(this System.Data.Entity.DbContext context, CancellationToken cancellationToken)
    {
        // No caller configuration here, so the token is attached to a null action.
        Action<BulkOperation> action = null;
        action = BulkOperationExtensions.AttachCancellationToken(action, cancellationToken);
        await Task.Run(() => context.BulkSaveChanges(action), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Asynchronous version of BulkSaveChanges.
    /// </summary>
    /// <param name="context">The context to act on.</param>
    /// <param name="useTransaction">True to use transaction.</param>
    /// <returns>A Task.</returns>
    public static async Task BulkSaveChangesAsync(this System.Data.Entity.DbContext context, bool useTransaction)
    {
        await Task.Run(() => context.BulkSaveChanges(useTransaction)).ConfigureAwait(false);
    }

    /// <summary>
    /// Asynchronous version of BulkSaveChanges.
    /// </summary>
    /// <param name="context">The context to act on.</param>
    /// <param name="useTransaction">True to use transaction.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A Task.</returns>
    public static async Task BulkSaveChangesAsync(this System.Data.Entity.DbContext context, bool useTransaction,
        CancellationToken cancellationToken)
    {
        Action<BulkOperation> action = null;
        action = BulkOperationExtensions.AttachCancellationToken(action, cancellationToken);
        // Same as above, with useTransaction passed on beside the token-only action.
        await Task.Run(() => context.BulkSaveChanges(useTransaction, action), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Asynchronous version of BulkSaveChanges.
    /// </summary>
    /// <param name="context">The context to act on.</param>
    /// <param name="useTransaction">True to use transaction.</param>
    /// <param name="action">The action.</param>
    /// <returns>A Task.</returns>
    public static async Task BulkSaveChangesAsync(this System.Data.Entity.DbContext context, bool useTransaction, Action<BulkOperation> action)
    {
        // No token, so this save cannot be cancelled once it has been queued.
        await Task.Run(() => context.BulkSaveChanges(useTransaction, action)).ConfigureAwait(false);
    }

    /// <summary>
    /// Asynchronous version of BulkSaveChanges.
    /// </summary>
    /// <param name="context">The context to act on.</param>
    /// <param name="useTransaction">True to use transaction.</param>
    /// <param name="action">The action.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A Task.</returns>
    public static async Task BulkSaveChangesAsync(this System.Data.Entity.DbContext context, bool useTransaction, Action<BulkOperation> action,
        CancellationToken cancellationToken)
    {
        action = BulkOperationExtensions.AttachCancellationToken(action, cancellationToken);
        await Task.Run(() => context.BulkSaveChanges(useTransaction, action), cancellationToken).ConfigureAwait(false);
    }

    #endregion
}
