/*
 * Builds EntityBulkOperation instances bound to the host's Context, with an optional configuration
 * action and an optional entity sequence. Each factory only forwards its arguments to the matching
 * constructor and runs no bulk operation itself.
 */
using Z.EntityFramework.Extensions;
using Z.BulkOperations;

using System;
using System.Collections.Generic;
using System.Data.Entity;

#pragma warning disable 1591

// ReSharper disable once CheckNamespace
internal partial class BulkOperationHost
{
    /// <summary>
    /// Every factory and bulk method of the host reads this property, so whatever context is set
    /// here is the one each new operation receives.
    /// </summary>
    public DbContext Context { get; internal set; }

    internal EntityBulkOperation<T> CreateOperation<T>()
        where T : class
    {
        return new EntityBulkOperation<T>(Context);
    }

    internal EntityBulkOperation<T> CreateConfiguredOperation<T>(Action<BulkOperation<T>> action)
        where T : class
    {
        return new EntityBulkOperation<T>(Context, action);
    }

    internal EntityBulkOperation<T> CreateOperationFor<T>(IEnumerable<T> entities)
        where T : class
    {
        return new EntityBulkOperation<T>(Context, entities);
    }

    internal EntityBulkOperation<T> CreateConfiguredOperationFor<T>(Action<BulkOperation<T>> action, IEnumerable<T> entities)
        where T : class
    {
        return new EntityBulkOperation<T>(Context, action, entities);
    }
}
