using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Z.EntityFramework.Extensions;

public static partial class DbContextExtensions
{
	/// <summary>
	/// Runs bulkAction once per StreamSize entities and once more for any remainder, so 2,500
	/// entities with StreamSize 1,000 run as 1,000, 1,000 and 500. StreamSize must be above zero
	/// because the modulo would otherwise divide by zero; callers only come here when it is.
	/// </summary>
	internal static void ExecuteInStreamBatches<T>(this EntityBulkOperation<T> bulkOperation, DbContext @this, IEnumerable<T> entities,
		Action<EntityBulkOperation<T>> bulkOperationFactory,
		Action<DbContext, IEnumerable<T>, Action<EntityBulkOperation<T>>> bulkAction) where T : class
	{
		// The same list is passed to every bulkAction call and then cleared, so bulkAction must
		// finish with it before returning and must not keep a reference to it.
		var buffer = new List<T>();

		foreach (var entity in entities)
		{
			buffer.Add(entity);

			if (buffer.Count % bulkOperation.StreamSize == 0)
			{
				// The chunk is a List<T>, so when bulkAction is one of the public bulk methods,
				// its own stream check fails and it processes the chunk directly instead of
				// streaming it again.
				bulkAction(@this, buffer, bulkOperationFactory);
				buffer.Clear();
			}
		}

		if (buffer.Count > 0)
		{
			bulkAction(@this, buffer, bulkOperationFactory);
			buffer.Clear();
		}
	}

	/// <summary>
	/// An extension method that performs a bulk delete.
	/// </summary>
	/// <param name="this">The db context to act on.</param>
	/// <param name="bulkOperationFactory">The configuration for this action.</param>
	public static void BulkDelete<T>(this DbContext @this, IEnumerable<T> entities,
		Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
	{
		EntityFrameworkManager.PreBulkDelete?.Invoke(@this, entities);
		using (var bulkOperation = CreateBulkOperation<T>(@this, bulkOperationFactory))
		{
			if (bulkOperation.IsParallel)
			{
				// Parallel mode hands the entities and the operation straight to DeleteEntities and
				// skips every other delete path below.
				BulkOperationHelper.DeleteEntities(bulkOperation, @this, entities);
				return;
			}

			// Stream Batch
			if (bulkOperation.StreamSize > 0 && entities.GetType() != typeof (List<T>))
			{
				// Each chunk re-enters BulkDelete, so the pre-delete hook and operation creation
				// run again for every chunk, after the first run for the whole sequence.
				bulkOperation.ExecuteInStreamBatches(@this, entities, bulkOperationFactory, BulkDelete);
				return;
			}

			// This runs after the stream check, so a streamed sequence with IncludeGraph reaches
			// this throw in its first chunk.
			if (bulkOperation.IncludeGraph)
				throw new Exception(ErrorMessages.BulkDeleteIncludeGraphMessage);

			// DataTable Batch
			if (bulkOperation.DataTableBatchSize != 0)
			{
				var list = EntityBufferHelper.ToList(entities, 0);

				// Batches start at 0, DataTableBatchSize, 2×DataTableBatchSize and so on. For
				// 2,500 entities and a size of 1,000, the offsets are 0, 1,000 and 2,000, and the
				// last batch holds 500.
				for (var i = 0; i < list.Count; i += bulkOperation.DataTableBatchSize)
				{
					// Skip/Take is lazy and is read only inside the helper call, so the list must
					// not change while a batch is processed.
					var entitiesToProceed = list.Skip(i).Take(bulkOperation.DataTableBatchSize);
					BulkOperationHelper.DeleteEntities(bulkOperation, @this, entitiesToProceed);
				}

				return;
			}
			BulkOperationHelper.DeleteEntities(bulkOperation, @this, entities);
		}
	}

	/// <summary>
	/// Bulk delete.
	/// </summary>
	/// <param name="this">The db context to act on.</param>
	/// <param name="entities">The entities to delete.</param>
	public static void BulkDelete<T>(this DbContext @this, IEnumerable<T> entities) where T : class
	{
		// A null factory means the operation runs with the configuration that CreateBulkOperation
		// builds on its own.
		BulkDelete(@this, entities, null);
	}

	/// <summary>
	/// An extension method that performs a bulk delete.
	/// </summary>
	/// <param name="this">The db context to act on.</param>
	/// <param name="bulkOperationFactory">The configuration for this action.</param>
	public static async Task BulkDeleteAsync<T>(this DbContext @this, IEnumerable<T> entities,
		Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
	{
		await @this.BulkDeleteAsync(entities, bulkOperationFactory, CancellationToken.None);
	}

	/// <summary>
	/// An extension method that performs a bulk delete.
	/// </summary>
	/// <param name="this">The db context to act on.</param>
	/// <param name="bulkOperationFactory">The configuration for this action.</param>
	public static async Task BulkDeleteAsync<T>(this DbContext @this, IEnumerable<T> entities,
		Action<EntityBulkOperation<T>> bulkOperationFactory,
		CancellationToken cancellationToken) where T : class
	{
		// The token only stops the task from starting. Once BulkDelete is running, it is not
		// observed.
		await Task.Run(() => @this.BulkDelete(entities, bulkOperationFactory), cancellationToken);
	}

	/// <summary>
	/// Extension to perform the operation using tasks.
	/// </summary>
	public static async Task BulkDeleteAsync<T>(this DbContext @this, IEnumerable<T> entities) where T : class
	{
		// StartNew without a scheduler uses TaskScheduler.Current, so a call made from inside a
		// task on a custom scheduler runs on that scheduler rather than on the thread pool.
		await Task.Factory.StartNew(() => @this.BulkDelete(entities));
	}

	/// <summary>
	/// Extension to perform the operation using tasks.
	/// </summary>
	public static async Task BulkDeleteAsync<T>(this DbContext @this, IEnumerable<T> entities,
		CancellationToken cancellationToken = new CancellationToken()) where T : class
	{
		// As with Task.Run, cancellation only applies before the delete begins.
		await Task.Factory.StartNew(() => @this.BulkDelete(entities), cancellationToken);
	}

	internal static void BulkInsertCore<T>(this DbContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory
	, List<object> cyclingEntities
	) where T : class
	{
		// Unlike BulkInsert, this core path has no stream or IncludeGraph branch and passes
		// cyclingEntities through to every insert batch.
		EntityFrameworkManager.PreBulkInsert?.Invoke(@this, entities);
		using (var bulkOperation = CreateBulkOperation<T>(@this, bulkOperationFactory))
		{
			// A required temp table turns the insert into a merge, and an already created temp
			// table turns it into an update. In either case the entities are not inserted here.
			if (bulkOperation.IsTempTableRequired)
			{
				BulkMerge(@this, entities, bulkOperationFactory);
			}
			else if (bulkOperation.IsTempTableCreated)
			{
				BulkUpdate(@this, entities, bulkOperationFactory);
			}
			else
			{
				var list = EntityBufferHelper.ToList(entities, 0);

				if (EntityFrameworkManager.SetDataSourceBulkInsertAction != null)
				{
					// The hook's result is cast back to List<T>, so a hook that returns any other
					// type throws InvalidCastException.
					list =
						(List<T>) EntityFrameworkManager.SetDataSourceBulkInsertAction(list);
				}

				// DataTable Batch
				if (bulkOperation.DataTableBatchSize != 0)
				{
					for (var i = 0; i < list.Count; i += bulkOperation.DataTableBatchSize)
					{
						var entitiesToProceed = list.Skip(i).Take(bulkOperation.DataTableBatchSize);
						BulkOperationHelper.InsertEntities(bulkOperation, @this, entitiesToProceed, cyclingEntities);
					}
					return;
				}
				BulkOperationHelper.InsertEntities(bulkOperation, @this, list, cyclingEntities);
			}
		}
	}

	/// <summary>
	/// An extension method that performs a bulk insert.
	/// </summary>
	/// <param name="this">The db context to act on.</param>
	/// <param name="bulkOperationFactory">The configuration for this action.</param>
	public static void BulkInsert<T>(this DbContext @this, IEnumerable<T> entities,
		Action<EntityBulkOperation<T>> bulkOperationFactory
	) where T : class
	{
		EntityFrameworkManager.PreBulkInsert?.Invoke(@this, entities);
		using (var bulkOperation = CreateBulkOperation<T>(@this, bulkOperationFactory))
		{
			// Stream Batch
			if (bulkOperation.StreamSize > 0 && entities.GetType() != typeof (List<T>))
			{
				// Each chunk re-enters BulkInsert, so the pre-insert hook fires again for every
				// chunk.
				bulkOperation.ExecuteInStreamBatches(@this, entities, bulkOperationFactory, BulkInsert);
				return;
			}

			if (bulkOperation.IsTempTableRequired)
			{
				BulkMerge(@this, entities, bulkOperationFactory);
				return;
			}
			if (bulkOperation.IsTempTableCreated)
			{
				BulkUpdate(@this, entities, bulkOperationFactory);
				return;
			}

			if (bulkOperation.IncludeGraph)
			{
				bool hasAttach;
				// With IncludeGraph, the entities go through a context returned by
				// AddRangeToContext and are saved with BulkSaveChanges. The DataTable batching
				// below does not apply to them.
				var ctx = EntityFrameworkManager.AddRangeToContext(@this, bulkOperation, entities, bulkOperation.UnsafeMode, out hasAttach);

				// Connection, transaction and builder are copied into locals so the save
				// configuration below reads them without referring to bulkOperation.
				var connection = bulkOperation.Connection;
				var transaction = bulkOperation.Transaction;
				var includeGraphOperationBuilder = bulkOperation.IncludeGraphOperationBuilder;

				ctx.BulkSaveChanges(false, operation =>
				{
					operation.Connection = connection;
					operation.Transaction = transaction;
					if (includeGraphOperationBuilder != null)
					{
						includeGraphOperationBuilder(operation);
					}
				});

				// Entities added through attach are moved from the working context back to the
				// caller's context.
				if (hasAttach)
				{
					EntityFrameworkManager.MoveProxyEntities(ctx, @this);
				}
				return;
			}

			// DataTable Batch
			if (bulkOperation.DataTableBatchSize != 0)
			{
				var list = EntityBufferHelper.ToList(entities, 0);

				for (var i = 0; i < list.Count; i += bulkOperation.DataTableBatchSize)
				{
					var entitiesToProceed = list.Skip(i).Take(bulkOperation.DataTableBatchSize);
					BulkOperationHelper.InsertEntities(bulkOperation, @this, entitiesToProceed, null);
				}
				return;
			}
			BulkOperationHelper.InsertEntities(bulkOperation, @this, entities, null);
		}
	}

	/// <summary>
	/// Bulk insert.
	/// </summary>
	/// <param name="this">The db context to act on.</param>
	/// <param name="entities">The entities to insert.</param>
	public static void BulkInsert<T>(this DbContext @this, IEnumerable<T> entities) where T : class
	{
		BulkInsert(@this, entities, null);
	}

	/// <summary>
	/// An extension method that performs a bulk insert.
	/// </summary>
	/// <param name="this">The db context to act on.</param>
	/// <param name="bulkOperationFactory">The configuration for this action.</param>
	public static async Task BulkInsertAsync<T>(this DbContext @this, IEnumerable<T> entities,
		Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
	{
		await @this.BulkInsertAsync(entities, bulkOperationFactory, CancellationToken.None);
	}

	/// <summary>
	/// An extension method that performs a bulk insert.
	/// </summary>
	/// <param name="this">The db context to act on.</param>
	/// <param name="bulkOperationFactory">The configuration for this action.</param>
	public static async Task BulkInsertAsync<T>(this DbContext @this, IEnumerable<T> entities,
		Action<EntityBulkOperation<T>> bulkOperationFactory,
		CancellationToken cancellationToken) where T : class
	{
		// The token only stops the task from starting. Once BulkInsert is running, it is not
		// observed.
		await Task.Run(() => @this.BulkInsert(entities, bulkOperationFactory), cancellationToken);
	}

	/// <summary>
	/// Extension to perform the operation using tasks.
	/// </summary>
	public static async Task BulkInsertAsync<T>(this DbContext @this, IEnumerable<T> entities) where T : class
	{
		await Task.Factory.StartNew(() => @this.BulkInsert(entities));
	}

	/// <summary>
	/// Extension to perform the operation using tasks.
	/// </summary>
	public static async Task BulkInsertAsync<T>(this DbContext @this, IEnumerable<T> entities,
		CancellationToken cancellationToken) where T : class
	{
		await Task.Factory.StartNew(() => @this.BulkInsert(entities), cancellationToken);
	}

	/// <summary>
	/// An extension method that performs a bulk merge.
	/// </summary>
	/// <param name="this">The db context to act on.</param>
	/// <param name="bulkOperationFactory">The configuration for this action.</param>
	public static void BulkMerge<T>(this DbContext @this, IEnumerable<T> entities,
		Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
	{
		EntityFrameworkManager.PreBulkMerge?.Invoke(@this, entities);
		using (var bulkOperation = CreateBulkOperation<T>(@this, bulkOperationFactory))
		{
			// Stream Batch
			if (bulkOperation.StreamSize > 0 && entities.GetType() != typeof (List<T>))
			{
				// Each chunk re-enters BulkMerge, so the pre-merge hook fires again for every
				// chunk.
				bulkOperation.ExecuteInStreamBatches(@this, entities, bulkOperationFactory, BulkMerge);
				return;
			}

			if (bulkOperation.IncludeGraph)
			{
				bool hasAttach;
				// This follows the same graph path as BulkInsert. Merged graphs are saved through
				// BulkSaveChanges and never reach MergeEntities.
				var ctx = EntityFrameworkManager.AddRangeToContext(@this, bulkOperation, entities, bulkOperation.UnsafeMode, out hasAttach);

				var connection = bulkOperation.Connection;
				var transaction = bulkOperation.Transaction;
				var includeGraphOperationBuilder = bulkOperation.IncludeGraphOperationBuilder;

				ctx.BulkSaveChanges(false, operation =>
				{
					operation.Connection = connection;
					operation.Transaction = transaction;
					if (includeGraphOperationBuilder != null)
					{
						includeGraphOperationBuilder(operation);
					}
				});

				if (hasAttach)
				{
					EntityFrameworkManager.MoveProxyEntities(ctx, @this);
				}
				return;
			}

			// DataTable Batch
			if (bulkOperation.DataTableBatchSize != 0)
			{
				var list = EntityBufferHelper.ToList(entities, 0);

				for (var i = 0; i < list.Count; i += bulkOperation.DataTableBatchSize)
				{
					var entitiesToProceed = list.Skip(i).Take(bulkOperation.DataTableBatchSize);
					BulkOperationHelper.MergeEntities(bulkOperation, @this, entitiesToProceed);
				}
				return;
			}
			BulkOperationHelper.MergeEntities(bulkOperation, @this, entities);
		}
	}

	/// <summary>
	/// Bulk merge.
	/// </summary>
	/// <param name="this">The db context to act on.</param>
	/// <param name="entities">The entities to merge.</param>
	public static void BulkMerge<T>(this DbContext @this, IEnumerable<T> entities) where T : class
	{
		BulkMerge(@this, entities, null);
	}

	/// <summary>
	/// An extension method that performs a bulk merge.
	/// </summary>
	/// <param name="this">The db context to act on.</param>
	/// <param name="bulkOperationFactory">The configuration for this action.</param>
	public static async Task BulkMergeAsync<T>(this DbContext @this, IEnumerable<T> entities,
		Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
	{
		await @this.BulkMergeAsync(entities, bulkOperationFactory, CancellationToken.None);
	}

	/// <summary>
	/// An extension method that performs a bulk merge.
	/// </summary>
	/// <param name="this">The db context to act on.</param>
	/// <param name="bulkOperationFactory">The configuration for this action.</param>
	public static async Task BulkMergeAsync<T>(this DbContext @this, IEnumerable<T> entities,
		Action<EntityBulkOperation<T>> bulkOperationFactory,
		CancellationToken cancellationToken) where T : class
	{
		// The token only stops the task from starting. Once BulkMerge is running, it is not
		// observed.
		await Task.Run(() => @this.BulkMerge(entities, bulkOperationFactory), cancellationToken);
	}

	/// <summary>
	/// Extension to perform the operation using tasks.
	/// </summary>
	public static async Task BulkMergeAsync<T>(this DbContext @this, IEnumerable<T> entities) where T : class
	{
		await Task.Factory.StartNew(() => @this.BulkMerge(entities));
	}

	/// <summary>
	/// Extension to perform the operation using tasks.
	/// </summary>
	public static async Task BulkMergeAsync<T>(this DbContext @this, IEnumerable<T> entities,
		CancellationToken cancellationToken) where T : class
	{
		await Task.Factory.StartNew(() => @this.BulkMerge(entities), cancellationToken);
	}

	/// <summary>
	/// An extension method that performs a bulk synchronize.
	/// </summary>
	/// <param name="this">The db context to act on.</param>
	/// <param name="bulkOperationFactory">The configuration for this action.</param>
	public static void BulkSynchronize<T>(this DbContext @this, IEnumerable<T> entities,
		Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
	{
		// BulkSynchronize has no stream branch, so any sequence is handled in one call or in
		// DataTable batches.
		EntityFrameworkManager.PreBulkSynchronize?.Invoke(@this, entities);
		using (var bulkOperation = CreateBulkOperation<T>(@this, bulkOperationFactory))
		{
			// IncludeGraph is rejected here with the same message that BulkDelete uses.
			if (bulkOperation.IncludeGraph)
				throw new Exception(ErrorMessages.BulkDeleteIncludeGraphMessage);

			// DataTable Batch
			if (bulkOperation.DataTableBatchSize != 0)
			{
				var list = EntityBufferHelper.ToList(entities, 0);

				for (var i = 0; i < list.Count; i += bulkOperation.DataTableBatchSize)
				{
					var entitiesToProceed = list.Skip(i).Take(bulkOperation.DataTableBatchSize);
					BulkOperationHelper.SynchronizeEntities(bulkOperation, @this, entitiesToProceed);
				}
				return;
			}
			BulkOperationHelper.SynchronizeEntities(bulkOperation, @this, entities);
		}
	}

	/// <summary>
	/// Bulk synchronize.
	/// </summary>
	/// <param name="this">The db context to act on.</param>
	/// <param name="entities">The entities to synchronize.</param>
	public static void BulkSynchronize<T>(this DbContext @this, IEnumerable<T> entities) where T : class
	{
		BulkSynchronize(@this, entities, null);
	}

	/// <summary>
	/// An extension method that performs a bulk synchronize.
	/// </summary>
	/// <param name="this">The db context to act on.</param>
	/// <param name="bulkOperationFactory">The configuration for this action.</param>
	public static async Task BulkSynchronizeAsync<T>(this DbContext @this, IEnumerable<T> entities,
		Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
	{
		// This overload takes no token, so the synchronize cannot be cancelled once it is queued.
		await Task.Run(() => @this.BulkSynchronize(entities, bulkOperationFactory));
	}
}
