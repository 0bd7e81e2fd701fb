/*
 * Runs a single bulk delete, insert, merge, synchronize or update over a set of entities. Each
 * call builds a fresh EntityBulkOperation on the shared Context and executes it at once, so no
 * operation object is kept between calls. The plain variants run with default settings. The
 * WithOptions variants let the caller adjust the operation before it runs.
 */
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.BulkOperations;

using System;
using System.Collections.Generic;
using System.Data.Entity;

#pragma warning disable 1591

// ReSharper disable once CheckNamespace

internal partial class BulkOperationHost
{
    #region Delete

    public void BulkDeleteItems<T>(IEnumerable<T> entities)
        where T : class
    {
        new EntityBulkOperation<T>(Context, entities).BulkDelete();
    }

    public void BulkDeleteItemsWithOptions<T>(IEnumerable<T> entities, Action<EntityBulkOperation<T>> action)
        where T : class
    {
        // Unlike the other WithOptions methods, this one passes the action to the constructor
        // instead of invoking it here before the delete runs.
        new EntityBulkOperation<T>(Context, action, entities).BulkDelete();
    }

    #endregion

    #region Insert

    public void BulkInsertItems<T>(IEnumerable<T> entities)
        where T : class
    {
        new EntityBulkOperation<T>(Context, entities).BulkInsert();
    }

    public void BulkInsertItemsWithOptions<T>(IEnumerable<T> entities, Action<EntityBulkOperation<T>> action)
        where T : class
    {
        var bulk = new EntityBulkOperation<T>(Context, entities);
        // The action must run before BulkInsert, so the caller's settings are already on the
        // operation when the insert executes.
        action(bulk);
        bulk.BulkInsert();
    }

    #endregion

    #region Merge

    public void BulkMergeItems<T>(IEnumerable<T> entities)
        where T : class
    {
        new EntityBulkOperation<T>(Context, entities).BulkMerge();
    }

    public void BulkMergeItemsWithOptions<T>(IEnumerable<T> entities, Action<EntityBulkOperation<T>> action)
        where T : class
    {
        var bulk = new EntityBulkOperation<T>(Context, entities);
        // This uses the same order as the insert: the options are applied first, then the merge
        // runs.
        action(bulk);
        bulk.BulkMerge();
    }

    #endregion

    #region Synchronize

    public void BulkSynchronizeItems<T>(IEnumerable<T> entities)
        where T : class
    {
        new EntityBulkOperation<T>(Context, entities).BulkSynchronize();
    }

    public void BulkSynchronizeItemsWithOptions<T>(IEnumerable<T> entities, Action<EntityBulkOperation<T>> action)
        where T : class
    {
        var bulk = new EntityBulkOperation<T>(Context, entities);
        // The options are applied before the synchronize runs.
        action(bulk);
        bulk.BulkSynchronize();
    }

    #endregion

    #region Update

    public void BulkUpdateItems<T>(IEnumerable<T> entities)
        where T : class
    {
        new EntityBulkOperation<T>(Context, entities).BulkUpdate();
    }

    public void BulkUpdateItemsWithOptions<T>(IEnumerable<T> entities, Action<EntityBulkOperation<T>> action)
        where T : class
    {
        var bulk = new EntityBulkOperation<T>(Context, entities);
        // The options are applied before the update runs.
        action(bulk);
        bulk.BulkUpdate();
    }

    #endregion
}
