/*
 * Thin wrappers over the Migrations AddOrUpdate method that accept a list or a params array. The
 * list overloads copy the list to an array first.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;

internal static class DbSetSeedExtensions
{
    public static void AddOrUpdateRange<TEntity>(this IDbSet<TEntity> set, List<TEntity> entities) where TEntity : class
    {
        System.Data.Entity.Migrations.DbSetMigrationsExtensions.AddOrUpdate(set, entities.ToArray());
    }

    /// <summary>
    /// Existing rows are matched on the properties chosen by identifierExpression, not on the
    /// entity key.
    /// </summary>
    public static void AddOrUpdateByKey<TEntity>(this IDbSet<TEntity> set, Expression<Func<TEntity, object>> identifierExpression, List<TEntity> entities) where TEntity : class
    {
        System.Data.Entity.Migrations.DbSetMigrationsExtensions.AddOrUpdate(set, identifierExpression, entities.ToArray());
    }

    public static void AddOrUpdateItems<TEntity>(this IDbSet<TEntity> set, params TEntity[] entities) where TEntity : class
    {
        System.Data.Entity.Migrations.DbSetMigrationsExtensions.AddOrUpdate(set, entities);
    }

    public static void AddOrUpdateItemsByKey<TEntity>(this IDbSet<TEntity> set, Expression<Func<TEntity, object>> identifierExpression, params TEntity[] entities) where TEntity : class
    {
        System.Data.Entity.Migrations.DbSetMigrationsExtensions.AddOrUpdate(set, identifierExpression, entities);
    }
}
