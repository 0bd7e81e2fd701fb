/*
 * Adds extension methods to Entity Framework contexts. The ObjectContext bulk methods get a
 * DbContext for the ObjectContext through GetOrCreateDbContext and pass their arguments unchanged
 * to the DbContext overload with the same shape, so all bulk work runs on the DbContext side.
 * FutureAction queues callbacks per context in ContextActionRegistry, and ExecuteFutureAction runs
 * them in stored order and then empties the queue. The internal connection helpers send open and
 * close through the ObjectContext's connection when the given connection is the context's own.
 * GetContextTypeName builds the cache key that RefreshModel uses before it resets several
 * process-wide caches.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Core.Objects;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Z.EntityFramework.Extensions;

public static partial class DbContextExtensions
{
	#region - DbContext extensions -
	/// <summary>
	/// Runs the synchronous BulkSaveChanges on a thread-pool thread through Task.Run. The token is
	/// given only to Task.Run, so it can stop the work from starting but is never passed to the
	/// save itself. ConfigureAwait(false) lets the continuation run without the captured
	/// synchronization context.
	/// </summary>
	public static async Task BulkSaveChangesAsync(this DbContext @this, bool useEntityFrameworkPropagation, Action<Z.BulkOperations.BulkOperation> bulkOperationFactory, CancellationToken cancellationToken)
	{
		await System.Threading.Tasks.Task.Run(()=> @this.BulkSaveChanges(useEntityFrameworkPropagation, bulkOperationFactory), cancellationToken).ConfigureAwait(false);
	}
	
	/// <summary>
	/// Runs the callbacks queued for this context by FutureAction and passes each one the same
	/// context. Calling it a second time with nothing newly queued does nothing.
	/// </summary>
	public static void ExecuteFutureAction<T>(this T @this)
		where T : DbContext
	{
		// FutureAction adds to this same registry lookup, so the callbacks queued for this context
		// are read here.
		var futureActions = ContextActionRegistry.GetContextActions((DbContext)@this);
		
		if(futureActions.Count > 0)
		{
			foreach(var futureAction in futureActions)
			{
				// If a callback throws, the exception leaves the method before the Clear below, so
				// the queued callbacks stay registered, including those that already ran.
				futureAction((DbContext)@this);
			}
		}
		// Emptying the list after the loop makes each queued callback run once per
		// ExecuteFutureAction call.
		futureActions.Clear();
	}
	
	/// <summary>
	/// Wraps the typed callback in an Action&lt;DbContext&gt; that casts its argument back to T.
	/// ExecuteFutureAction passes the context it is called on, so the cast succeeds when that
	/// context is a T.
	/// </summary>
	public static void FutureAction<T>(this T @this, Action<T> action)
		where T : DbContext
	{
		ContextActionRegistry.GetContextActions((DbContext)@this).Add(new Action<DbContext>((t)=> action((T)t)));
	}

	#endregion

	#region ObjectContext

	#region BulkDelete

	/// <summary>
	/// This overload and each ObjectContext overload in the regions below only resolve a DbContext
	/// through GetOrCreateDbContext and forward their arguments. Checks on the entities and the
	/// operation settings happen in the DbContext method they call.
	/// </summary>
	public static void BulkDelete<T>(this ObjectContext @this, IEnumerable<T> entities, Action<Z.EntityFramework.Extensions.EntityBulkOperation<T>> bulkOperationFactory)
		where T : class
	{
		@this.GetOrCreateDbContext().BulkDelete(entities, bulkOperationFactory);
	}
	
	public static void BulkDelete<T>(this ObjectContext @this, IEnumerable<T> entities)
		where T : class
	{
		@this.GetOrCreateDbContext().BulkDelete(entities);
	}
	
	public static Task BulkDeleteAsync<T>(this ObjectContext @this, IEnumerable<T> entities, Action<Z.EntityFramework.Extensions.EntityBulkOperation<T>> bulkOperationFactory)
		where T : class
	{
		return @this.GetOrCreateDbContext().BulkDeleteAsync(entities, bulkOperationFactory);
	}
	
	public static Task BulkDeleteAsync<T>(this ObjectContext @this, IEnumerable<T> entities, Action<Z.EntityFramework.Extensions.EntityBulkOperation<T>> bulkOperationFactory, CancellationToken cancellationToken)
		where T : class
	{
		return @this.GetOrCreateDbContext().BulkDeleteAsync(entities, bulkOperationFactory, cancellationToken);
	}
	
	public static Task BulkDeleteAsync<T>(this ObjectContext @this, IEnumerable<T> entities)
		where T : class
	{
		return @this.GetOrCreateDbContext().BulkDeleteAsync(entities);
	}
	
	/// <summary>
	/// Because its token has a default, a call with only entities also fits this overload. C# picks
	/// the overload without the optional parameter, so such a call resolves to the one above.
	/// </summary>
	public static Task BulkDeleteAsync<T>(this ObjectContext @this, IEnumerable<T> entities, CancellationToken cancellationToken = default(CancellationToken))
		where T : class
	{
		return @this.GetOrCreateDbContext().BulkDeleteAsync(entities, cancellationToken);
	}
	
	#endregion

	#region BulkInsert

	public static void BulkInsert<T>(this ObjectContext @this, IEnumerable<T> entities, Action<Z.EntityFramework.Extensions.EntityBulkOperation<T>> bulkOperationFactory)
		where T : class
	{
		@this.GetOrCreateDbContext().BulkInsert(entities, bulkOperationFactory);
	}
	
	public static void BulkInsert<T>(this ObjectContext @this, IEnumerable<T> entities)
		where T : class
	{
		@this.GetOrCreateDbContext().BulkInsert(entities);
	}
	
	public static Task BulkInsertAsync<T>(this ObjectContext @this, IEnumerable<T> entities, Action<Z.EntityFramework.Extensions.EntityBulkOperation<T>> bulkOperationFactory)
		where T : class
	{
		return @this.GetOrCreateDbContext().BulkInsertAsync(entities, bulkOperationFactory);
	}
	
	public static Task BulkInsertAsync<T>(this ObjectContext @this, IEnumerable<T> entities, Action<Z.EntityFramework.Extensions.EntityBulkOperation<T>> bulkOperationFactory, CancellationToken cancellationToken)
		where T : class
	{
		return @this.GetOrCreateDbContext().BulkInsertAsync(entities, bulkOperationFactory, cancellationToken);
	}
	
	public static Task BulkInsertAsync<T>(this ObjectContext @this, IEnumerable<T> entities)
		where T : class
	{
		return @this.GetOrCreateDbContext().BulkInsertAsync(entities);
	}
	
	/// <summary>
	/// Unlike the matching delete overload, this token parameter has no default, so callers must
	/// pass one.
	/// </summary>
	public static Task BulkInsertAsync<T>(this ObjectContext @this, IEnumerable<T> entities, CancellationToken cancellationToken)
		where T : class
	{
		return @this.GetOrCreateDbContext().BulkInsertAsync(entities, cancellationToken);
	}
	
	#endregion

	#region BulkMerge

	public static void BulkMerge<T>(this ObjectContext @this, IEnumerable<T> entities, Action<Z.EntityFramework.Extensions.EntityBulkOperation<T>> bulkOperationFactory)
		where T : class
	{
		@this.GetOrCreateDbContext().BulkMerge(entities, bulkOperationFactory);
	}
	
	public static void BulkMerge<T>(this ObjectContext @this, IEnumerable<T> entities)
		where T : class
	{
		@this.GetOrCreateDbContext().BulkMerge(entities);
	}
	
	public static Task BulkMergeAsync<T>(this ObjectContext @this, IEnumerable<T> entities, Action<Z.EntityFramework.Extensions.EntityBulkOperation<T>> bulkOperationFactory)
		where T : class
	{
		return @this.GetOrCreateDbContext().BulkMergeAsync(entities, bulkOperationFactory);
	}
	
	public static Task BulkMergeAsync<T>(this ObjectContext @this, IEnumerable<T> entities, Action<Z.EntityFramework.Extensions.EntityBulkOperation<T>> bulkOperationFactory, CancellationToken cancellationToken)
		where T : class
	{
		return @this.GetOrCreateDbContext().BulkMergeAsync(entities, bulkOperationFactory, cancellationToken);
	}
	
	public static Task BulkMergeAsync<T>(this ObjectContext @this, IEnumerable<T> entities)
		where T : class
	{
		return @this.GetOrCreateDbContext().BulkMergeAsync(entities);
	}
	
	public static Task BulkMergeAsync<T>(this ObjectContext @this, IEnumerable<T> entities, CancellationToken cancellationToken)
		where T : class
	{
		return @this.GetOrCreateDbContext().BulkMergeAsync(entities, cancellationToken);
	}
	
	#endregion
	
	#region BulkSaveChanges

	/// <summary>
	/// The DbContext returned by GetOrCreateDbContext sits on this same ObjectContext, so the
	/// changes it saves are the ones tracked by this ObjectContext's state manager.
	/// </summary>
	public static void BulkSaveChanges(this ObjectContext @this)
	{
		@this.GetOrCreateDbContext().BulkSaveChanges();
	}
	
	public static void BulkSaveChanges(this ObjectContext @this, bool useEntityFrameworkPropagation)
	{
		@this.GetOrCreateDbContext().BulkSaveChanges(useEntityFrameworkPropagation);
	}
	
	public static void BulkSaveChanges(this ObjectContext @this, Action<Z.BulkOperations.BulkOperation> bulkOperationFactory)
	{
		@this.GetOrCreateDbContext().BulkSaveChanges(bulkOperationFactory);
	}
	
	public static void BulkSaveChanges(this ObjectContext @this, bool useEntityFrameworkPropagation, Action<Z.BulkOperations.BulkOperation> bulkOperationFactory)
	{
		@this.GetOrCreateDbContext().BulkSaveChanges(useEntityFrameworkPropagation, bulkOperationFactory);
	}
	
	public static Task BulkSaveChangesAsync(this ObjectContext @this)
	{
		return @this.GetOrCreateDbContext().BulkSaveChangesAsync();
	}
	
	public static Task BulkSaveChangesAsync(this ObjectContext @this, CancellationToken cancellationToken)
	{
		return @this.GetOrCreateDbContext().BulkSaveChangesAsync(cancellationToken);
	}
	
	public static Task BulkSaveChangesAsync(this ObjectContext @this, bool useEntityFrameworkPropagation)
	{
		return @this.GetOrCreateDbContext().BulkSaveChangesAsync(useEntityFrameworkPropagation);
	}
	
	public static Task BulkSaveChangesAsync(this ObjectContext @this, bool useEntityFrameworkPropagation, CancellationToken cancellationToken)
	{
		return @this.GetOrCreateDbContext().BulkSaveChangesAsync(useEntityFrameworkPropagation, cancellationToken);
	}
	
	public static Task BulkSaveChangesAsync(this ObjectContext @this, Action<Z.BulkOperations.BulkOperation> bulkOperationFactory)
	{
		return @this.GetOrCreateDbContext().BulkSaveChangesAsync(bulkOperationFactory);
	}
	
	public static Task BulkSaveChangesAsync(this ObjectContext @this, Action<Z.BulkOperations.BulkOperation> bulkOperationFactory, CancellationToken cancellationToken)
	{
		return @this.GetOrCreateDbContext().BulkSaveChangesAsync(bulkOperationFactory, cancellationToken);
	}
	
	public static Task BulkSaveChangesAsync(this ObjectContext @this, bool useEntityFrameworkPropagation, Action<Z.BulkOperations.BulkOperation> bulkOperationFactory)
	{
		return @this.GetOrCreateDbContext().BulkSaveChangesAsync(useEntityFrameworkPropagation, bulkOperationFactory);
	}
	
	public static Task BulkSaveChangesAsync(this ObjectContext @this, bool useEntityFrameworkPropagation, Action<Z.BulkOperations.BulkOperation> bulkOperationFactory, CancellationToken cancellationToken)
	{
		return @this.GetOrCreateDbContext().BulkSaveChangesAsync(useEntityFrameworkPropagation, bulkOperationFactory, cancellationToken);
	}
	
	#endregion
	
	#region BulkSynchronize

	public static void BulkSynchronize<T>(this ObjectContext @this, IEnumerable<T> entities, Action<Z.EntityFramework.Extensions.EntityBulkOperation<T>> bulkOperationFactory)
		where T : class
	{
		@this.GetOrCreateDbContext().BulkSynchronize(entities, bulkOperationFactory);
	}
	
	public static void BulkSynchronize<T>(this ObjectContext @this, IEnumerable<T> entities)
		where T : class
	{
		@this.GetOrCreateDbContext().BulkSynchronize(entities);
	}
	
	public static Task BulkSynchronizeAsync<T>(this ObjectContext @this, IEnumerable<T> entities, Action<Z.EntityFramework.Extensions.EntityBulkOperation<T>> bulkOperationFactory)
		where T : class
	{
		return @this.GetOrCreateDbContext().BulkSynchronizeAsync(entities, bulkOperationFactory);
	}
	
	public static Task BulkSynchronizeAsync<T>(this ObjectContext @this, IEnumerable<T> entities, Action<Z.EntityFramework.Extensions.EntityBulkOperation<T>> bulkOperationFactory, CancellationToken cancellationToken)
		where T : class
	{
		return @this.GetOrCreateDbContext().BulkSynchronizeAsync(entities, bulkOperationFactory, cancellationToken);
	}
	
	public static Task BulkSynchronizeAsync<T>(this ObjectContext @this, IEnumerable<T> entities)
		where T : class
	{
		return @this.GetOrCreateDbContext().BulkSynchronizeAsync(entities);
	}
	
	public static Task BulkSynchronizeAsync<T>(this ObjectContext @this, IEnumerable<T> entities, CancellationToken cancellationToken)
		where T : class
	{
		return @this.GetOrCreateDbContext().BulkSynchronizeAsync(entities, cancellationToken);
	}
	
	#endregion
	
	#region BulkUpdate

	public static void BulkUpdate<T>(this ObjectContext @this, IEnumerable<T> entities, Action<Z.EntityFramework.Extensions.EntityBulkOperation<T>> bulkOperationFactory)
		where T : class
	{
		@this.GetOrCreateDbContext().BulkUpdate(entities, bulkOperationFactory);
	}
	
	public static void BulkUpdate<T>(this ObjectContext @this, IEnumerable<T> entities)
		where T : class
	{
		@this.GetOrCreateDbContext().BulkUpdate(entities);
	}
	
	public static Task BulkUpdateAsync<T>(this ObjectContext @this, IEnumerable<T> entities, Action<Z.EntityFramework.Extensions.EntityBulkOperation<T>> bulkOperationFactory)
		where T : class
	{
		return @this.GetOrCreateDbContext().BulkUpdateAsync(entities, bulkOperationFactory);
	}
	
	public static Task BulkUpdateAsync<T>(this ObjectContext @this, IEnumerable<T> entities, Action<Z.EntityFramework.Extensions.EntityBulkOperation<T>> bulkOperationFactory, CancellationToken cancellationToken)
		where T : class
	{
		return @this.GetOrCreateDbContext().BulkUpdateAsync(entities, bulkOperationFactory, cancellationToken);
	}
	
	public static Task BulkUpdateAsync<T>(this ObjectContext @this, IEnumerable<T> entities)
		where T : class
	{
		return @this.GetOrCreateDbContext().BulkUpdateAsync(entities);
	}
	
	public static Task BulkUpdateAsync<T>(this ObjectContext @this, IEnumerable<T> entities, CancellationToken cancellationToken)
		where T : class
	{
		return @this.GetOrCreateDbContext().BulkUpdateAsync(entities, cancellationToken);
	}
	
	#endregion

	#endregion

	#region Extensions

	#region Core
	
	/// <summary>
	/// Closes a connection with awareness of the context. When the connection is the context's own
	/// store connection and the ObjectContext's connection is not yet closed, it closes the
	/// ObjectContext's connection instead, which also closes the store connection it wraps. A null
	/// context, a different connection, or an already closed ObjectContext connection falls through
	/// to closing the given connection directly.
	/// </summary>
	internal static void CloseConnection(this DbConnection @this, DbContext context)
	{
		if (context != null)
		{
			if (@this == context.Database.Connection)
			{
				if (DbContextDataExtensions.GetObjectContext(context).Connection.State != ConnectionState.Closed)
				{
					DbContextDataExtensions.GetObjectContext(context).Connection.Close();
					// Returning here skips the direct Close below, so the store connection is not
					// closed a second time.
					return;
				}
			}
		}
		
		@this.Close();
	}

	/// <summary>
	/// Mirrors CloseConnection. The ObjectContext's connection is opened whenever its state is
	/// anything other than Open, for example Closed or Broken. Any other case opens the given
	/// connection directly.
	/// </summary>
	internal static void OpenConnection(this DbConnection @this, DbContext context)
	{
		if (context != null)
		{
			if (@this == context.Database.Connection)
			{
				if (DbContextDataExtensions.GetObjectContext(context).Connection.State != ConnectionState.Open)
				{
					DbContextDataExtensions.GetObjectContext(context).Connection.Open();
					return;
				}
			}
		}
			
		@this.Open();
	}

	/// <summary>
	/// Uses the same selection as OpenConnection. It returns the chosen OpenAsync task without
	/// awaiting it, so the caller awaits whichever connection was picked.
	/// </summary>
	internal static Task OpenConnectionAsync(this DbConnection @this, DbContext context, CancellationToken cancellationToken = default(CancellationToken))
	{	
		if (context != null)
		{
			if (@this == context.Database.Connection)
			{
				if (DbContextDataExtensions.GetObjectContext(context).Connection.State != ConnectionState.Open)
					return DbContextDataExtensions.GetObjectContext(context).Connection.OpenAsync(cancellationToken);
			}
		}
		
		return @this.OpenAsync(cancellationToken);
	}
	
	#endregion


	#region DbContext

	/// <summary>
	/// These overloads only build an EntityBulkOperation for the context, optionally with a
	/// configuration callback, the entities, or both. They perform no database work.
	/// </summary>
	internal static EntityBulkOperation<T> CreateBulkOperation<T>(this DbContext context) where T : class
	{
		return new EntityBulkOperation<T>(context);
	}

	internal static EntityBulkOperation<T> CreateBulkOperation<T>(this DbContext context, Action<EntityBulkOperation<T>> action) where T : class
	{
		return new EntityBulkOperation<T>(context, action);
	}

	internal static EntityBulkOperation<T> CreateBulkOperation<T>(this DbContext context, IEnumerable<T> entities) where T : class
	{
		return new EntityBulkOperation<T>(context, entities);
	}

	internal static EntityBulkOperation<T> CreateBulkOperation<T>(this DbContext context, Action<Z.BulkOperations.BulkOperation<T>> action, IEnumerable<T> entities) where T : class
	{
		return new EntityBulkOperation<T>(context, (Action<EntityBulkOperation<T>>)action, entities);
	}
	
	/// <summary>
	/// Returns the name that identifies this context's model type. A plain DbContext, such as the
	/// wrapper made by GetOrCreateDbContext, takes the name of the ObjectContext's type when that
	/// type is a subclass. For example, a DbContext wrapping a derived ObjectContext type gives
	/// that derived type's name. A plain DbContext over a plain ObjectContext keeps DbContext's own
	/// name, so all such contexts share one key.
	/// </summary>
	internal static string GetContextTypeName(this DbContext context)
	{
		var currentType = context.GetType();
		
		if (currentType == typeof(DbContext))
		{
			var objectContext = DbContextDataExtensions.GetObjectContext(context);
			
			if (objectContext.GetType() != typeof(ObjectContext))
				currentType = objectContext.GetType();
		}
			
		// AssemblyQualifiedName can be null for some types, such as generic type parameters, so
		// FullName is used as a fallback.
		if (string.IsNullOrEmpty(currentType.AssemblyQualifiedName))
			return currentType.FullName;
		
		return currentType.AssemblyQualifiedName;
	}
	
	#endregion

	#region EntityFrameworkManager

	/// <summary>
	/// Removes the cached model for this context's type only. It then resets the column-mapping,
	/// information-schema and delegate caches for every context in the process, so contexts of
	/// other types also rebuild that data on their next use.
	/// </summary>
	public static void RefreshModel(this DbContext @this)
	{
		var cache = Z.EntityFramework.Extensions.EntityFrameworkManager.Cache;

		var key = @this.GetContextTypeName();
		// The key is the fixed prefix plus the type name from GetContextTypeName. It must match
		// the key under which the model was stored, or the removal below misses it.
		var keyForModelBuilder = "Z.EntityFramework.Extensions.GetModel;" + key;

		if (cache.Contains(keyForModelBuilder))
			cache.Remove(keyForModelBuilder);

		// The static field is given a new empty dictionary rather than being cleared. Code that
		// already holds the old dictionary keeps reading the old mappings.
		EdmxMappingExtensions.ColumnMappingCache = new ConcurrentDictionary<string, List<SqlBulkCopyColumnMapping>>();
		Z.BulkOperations.InformationSchemaManager.ClearInformationSchemaTable();
		DelegateCache.ClearCaches();
	}
	
	#endregion

	#region ObjectContext

	/// <summary>
	/// Returns the DbContext already linked to this ObjectContext if TryGetDbContext finds one.
	/// Otherwise it creates a new DbContext over it with dbContextOwnsObjectContext set to false,
	/// so disposing that DbContext leaves the ObjectContext open. This method does not store the
	/// new DbContext anywhere.
	/// </summary>
	public static DbContext GetOrCreateDbContext(this ObjectContext @this)
	{
		DbContext ctx;
		if (!DbContextDataExtensions.TryGetDbContext(@this, out ctx))
			ctx = new DbContext(@this, false);
		return ctx;
	}
	
	/// <summary>
	/// Walks the BaseType chain until it reaches ObjectContext. The loop ends for any ObjectContext
	/// instance because ObjectContext is in every such type's chain, so the result is
	/// typeof(ObjectContext). For example, a type MyContext that derives directly from
	/// ObjectContext takes one step and returns ObjectContext.
	/// </summary>
	public static Type GetRealType(this ObjectContext @this)
	{
		var currentType = @this.GetType();
		
		while (currentType != typeof(ObjectContext))
			currentType = currentType.BaseType;
			
		return currentType;
	}

	#endregion

	#endregion



}
