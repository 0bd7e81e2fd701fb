/*
 * Runs bulk updates, synchronizations, query-based deletes and updates, and bulk saves against an
 * Entity Framework DbContext. The synchronous methods do the work, and the async overloads wrap
 * them in Task.Run. BulkUpdate builds one EntityBulkOperation and takes one of four paths: stream
 * batches, an IncludeGraph save through BulkSaveChanges, fixed-size slices, or a single
 * UpdateEntities call. It disposes the operation afterwards. UpdateFromQuery picks its executor
 * from the entity's inheritance mapping, and DeleteFromQuery copies batch options from a
 * caller-configured BulkOperation onto its executor.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Z.BulkOperations;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core.Infrastructure;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;
/// <summary>A DbContext extensions class.</summary>
public static partial class DbContextExtensions
	{
		/// <summary>
		/// Each asynchronous overload runs its synchronous counterpart on a thread-pool thread. A
		/// token only keeps the task from starting once it is cancelled.
		/// </summary>
		public static async Task BulkSynchronizeAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory, CancellationToken cancellationToken) where T : class
		{
			await Task.Run(() => @this.BulkSynchronize(entities, bulkOperationFactory), cancellationToken).ConfigureAwait(false);
		}

		public static async Task BulkSynchronizeAsync<T>(this DbContext @this, IEnumerable<T> entities) where T : class
		{
			// With no token, this task can't be kept from starting once it is queued.
			await Task.Run(() => @this.BulkSynchronize(entities)).ConfigureAwait(false);
		}

		public static async Task BulkSynchronizeAsync<T>(this DbContext @this, IEnumerable<T> entities, CancellationToken cancellationToken) where T : class
		{
			await Task.Run(() => @this.BulkSynchronize(entities), cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// The factory is applied once, in CreateBulkOperation, and every path below reads its
		/// settings from the resulting operation.
		/// </summary>
		public static void BulkUpdate<T>(this DbContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
		{
			// The hook is optional and runs before the bulk operation is created, so it sees the
			// caller's context and raw entity sequence.
			Action<DbContext, object> preBulkUpdate = EntityFrameworkManager.PreBulkUpdate;
			if (preBulkUpdate != null)
			{
				EntityFrameworkManager.PreBulkUpdate(@this, entities);
			}
			EntityBulkOperation<T> entityBulkOperation = DbContextExtensions.CreateBulkOperation<T>(@this, bulkOperationFactory);
			try
			{
				// The test compares the exact runtime type, so only a plain List<T> bypasses
				// streaming; an array, a lazy query or a List<T> subclass is streamed whenever
				// StreamSize is positive.
				if (entityBulkOperation.StreamSize > 0 && entities.GetType() != typeof(List<T>))
				{
					// Each batch comes back into this same overload with the same factory. A batch
					// that is a plain List<T> fails the type test above and is processed directly
					// instead of streamed again.
					DbContextExtensions.ExecuteInStreamBatches<T>(entityBulkOperation, @this, entities, bulkOperationFactory, new Action<DbContext, IEnumerable<T>, Action<EntityBulkOperation<T>>>(DbContextExtensions.BulkUpdate));
				}
				else
				{
					if (entityBulkOperation.IncludeGraph)
					{
						DbContextExtensions.BulkOperationConfigurator<T> configurator = new DbContextExtensions.BulkOperationConfigurator<T>();
						bool isNewContext;
						// The entities may be attached to a different context than the caller's,
						// and isNewContext reports this. The save below runs on the returned
						// context.
						DbContext dbContext = EntityFrameworkManager.AddRangeToContext<T>(@this, entityBulkOperation, entities, entityBulkOperation.UnsafeMode, out isNewContext);
						// The graph save reuses the main operation's connection and transaction,
						// so its statements run in the same connection and transaction as the main
						// operation.
						configurator.Connection = entityBulkOperation.Connection;
						configurator.Transaction = entityBulkOperation.Transaction;
						configurator.ConfigureOperation = entityBulkOperation.IncludeGraphOperationBuilder;
						// The first argument turns off Entity Framework propagation for this save,
						// whatever the global default is.
						dbContext.BulkSaveChanges(false, new Action<BulkOperation>(configurator.Configure));
						// A separate context holds the proxies created for the graph, so they are
						// moved back to the caller's context.
						if (isNewContext)
						{
							EntityFrameworkManager.MoveProxyEntities(dbContext, @this);
						}
					}
					else
					{
						// Example: with 2,500 entities and DataTableBatchSize 1000, slices start
						// at 0, 1000 and 2000 and hold 1000, 1000 and 500 entities, so
						// UpdateEntities runs three times.
						if (entityBulkOperation.DataTableBatchSize != 0)
						{
							// Materializing first lets the loop know the count and skip into the
							// sequence without enumerating the source again.
							List<T> list = EntityBufferHelper.ToList<T>(entities, 0);
							for (int i = 0; i < list.Count; i += entityBulkOperation.DataTableBatchSize)
							{
								IEnumerable<T> slice = list.Skip(i).Take(entityBulkOperation.DataTableBatchSize);
								BulkOperationHelper.UpdateEntities<T>(entityBulkOperation, @this, slice);
							}
						}
						else
						{
							BulkOperationHelper.UpdateEntities<T>(entityBulkOperation, @this, entities);
						}
					}
				}
			}
			finally
			{
				// Disposal also runs when an update throws, so the operation never outlives the
				// call.
				if (entityBulkOperation != null)
				{
					((IDisposable)entityBulkOperation).Dispose();
				}
			}
		}

		public static void BulkUpdate<T>(this DbContext @this, IEnumerable<T> entities) where T : class
		{
			DbContextExtensions.BulkUpdate<T>(@this, entities, (Action<EntityBulkOperation<T>>)null);
		}

		public static async Task BulkUpdateAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
		{
			await Task.Run(() => @this.BulkUpdate(entities, bulkOperationFactory)).ConfigureAwait(false);
		}

		public static async Task BulkUpdateAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory, CancellationToken cancellationToken) where T : class
		{
			await Task.Run(() => @this.BulkUpdate(entities, bulkOperationFactory), cancellationToken).ConfigureAwait(false);
		}

		public static async Task BulkUpdateAsync<T>(this DbContext @this, IEnumerable<T> entities) where T : class
		{
			await Task.Run(() => @this.BulkUpdate(entities)).ConfigureAwait(false);
		}

		public static async Task BulkUpdateAsync<T>(this DbContext @this, IEnumerable<T> entities, CancellationToken cancellationToken) where T : class
		{
			await Task.Run(() => @this.BulkUpdate(entities), cancellationToken).ConfigureAwait(false);
		}

		public static void DeleteFromQuery<TEntity>(this IQueryable<TEntity> query) where TEntity : class
		{
			DbContextExtensions.DeleteFromQuery<TEntity>(query, (Action<BulkOperation>)null);
		}

		public static void DeleteFromQuery<TEntity>(this IQueryable<TEntity> query, Action<BulkOperation> bulkOperationFactory) where TEntity : class
		{
			DbContextExtensions.DeleteFromQueryCore<TEntity>(query, bulkOperationFactory, CancellationToken.None);
		}

		/// <summary>
		/// The executor keeps its own batch defaults unless the caller's factory sets a non-zero
		/// value. For example, BatchSize 0 leaves the executor's default size in place.
		/// </summary>
		private static void DeleteFromQueryCore<TEntity>(IQueryable<TEntity> query, Action<BulkOperation> bulkOperationFactory, CancellationToken cancellationToken) where TEntity : class
		{
			DeleteQueryExecutor executor = new DeleteQueryExecutor();
			if (bulkOperationFactory != null)
			{
				BulkOperation bulkOperation = new BulkOperation();
				bulkOperationFactory(bulkOperation);
				if (bulkOperation.BatchSize != 0)
				{
					executor.BatchSize = bulkOperation.BatchSize;
				}
				if (bulkOperation.BatchDelayInterval != 0)
				{
					executor.BatchDelayInterval = bulkOperation.BatchDelayInterval;
				}
				// The whole configured operation is passed along too, so options other than the
				// two copied above also reach the executor.
				executor.BulkOperation = bulkOperation;
			}
			executor.Execute<TEntity>(query);
		}

		public static async Task DeleteFromQueryAsync<TEntity>(this IQueryable<TEntity> query) where TEntity : class
		{
			await Task.Run(() => DeleteFromQueryCore<TEntity>(query, (Action<BulkOperation>)null, CancellationToken.None)).ConfigureAwait(false);
		}

		public static async Task DeleteFromQueryAsync<TEntity>(this IQueryable<TEntity> query, CancellationToken cancellationToken) where TEntity : class
		{
			await Task.Run(() => DeleteFromQueryCore<TEntity>(query, (Action<BulkOperation>)null, cancellationToken), cancellationToken).ConfigureAwait(false);
		}

		public static async Task DeleteFromQueryAsync<TEntity>(this IQueryable<TEntity> query, Action<BulkOperation> bulkOperationFactory) where TEntity : class
		{
			await Task.Run(() => DeleteFromQueryCore<TEntity>(query, bulkOperationFactory, CancellationToken.None)).ConfigureAwait(false);
		}

		public static async Task DeleteFromQueryAsync<TEntity>(this IQueryable<TEntity> query, Action<BulkOperation> bulkOperationFactory, CancellationToken cancellationToken) where TEntity : class
		{
			await Task.Run(() => DeleteFromQueryCore<TEntity>(query, bulkOperationFactory, cancellationToken), cancellationToken).ConfigureAwait(false);
		}

		public static void UpdateFromQuery<TEntity>(this IQueryable<TEntity> query, Expression<Func<TEntity, TEntity>> updateExpression) where TEntity : class
		{
			query.UpdateFromQuery(updateExpression, (Action<BulkOperation>)null);
		}

		/// <summary>
		/// The entity's inheritance mapping picks the executor. TPT uses one hierarchy executor, a
		/// type with neither TPT nor TPC uses the plain executor, and TPC gets one derived-type
		/// executor per concrete type.
		/// </summary>
		public static void UpdateFromQuery<TEntity>(this IQueryable<TEntity> query, Expression<Func<TEntity, TEntity>> updateExpression, Action<BulkOperation> bulkOperationFactory) where TEntity : class
		{
			DbContext dbContext = DbContextDataExtensions.GetDbContext<TEntity>(query);
			// The cached model provides the schema info, including the IsTPT and IsTPC flags.
			DbModel dbModel = DbContextDataExtensions.GetCachedModel(dbContext);
			SchemaEntityType entity = dbModel.Entity<TEntity>().Info;
			if (entity.IsTPT)
			{
				UpdateQueryHierarchyExecutor hierarchyExecutor = new UpdateQueryHierarchyExecutor();
				if (bulkOperationFactory != null)
				{
					BulkOperation bulkOperation = new BulkOperation();
					bulkOperationFactory(bulkOperation);
					hierarchyExecutor.BulkOperation = bulkOperation;
				}
				hierarchyExecutor.Execute<TEntity>(query, updateExpression);
				return;
			}
			if (!entity.IsTPC)
			{
				UpdateQueryExecutor executor = new UpdateQueryExecutor();
				if (bulkOperationFactory != null)
				{
					BulkOperation bulkOperation2 = new BulkOperation();
					bulkOperationFactory(bulkOperation2);
					executor.BulkOperation = bulkOperation2;
				}
				executor.Execute<TEntity>(query, updateExpression);
				return;
			}
			// CLR types for the hierarchy are resolved from the assembly of the first generic
			// argument of the query's runtime type.
			Assembly assembly = query.GetType().GetGenericArguments()[0].Assembly;
			foreach (SchemaEntityType schemaEntityType in EntityTypeHierarchy.GetTypeHierarchy(assembly, dbModel, entity, true))
			{
				Type clrType = schemaEntityType.GetClrType(assembly);
				// Types with no resolvable CLR type, abstract types and interfaces are skipped, so
				// only concrete types get an update.
				if (!(clrType == null) && !clrType.IsAbstract && !clrType.IsInterface)
				{
					UpdateQueryHierarchyExecutor derivedTypeExecutor = new UpdateQueryHierarchyExecutor();
					if (bulkOperationFactory != null)
					{
						BulkOperation bulkOperation3 = new BulkOperation();
						bulkOperationFactory(bulkOperation3);
						derivedTypeExecutor.BulkOperation = bulkOperation3;
					}
					derivedTypeExecutor.ExecuteForDerivedType<TEntity>(query, updateExpression, schemaEntityType, clrType);
				}
			}
		}

		public static async Task UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, Expression<Func<TEntity, TEntity>> updateExpression) where TEntity : class
		{
			await Task.Run(() => query.UpdateFromQuery(updateExpression, (Action<BulkOperation>)null)).ConfigureAwait(false);
		}

		public static async Task UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, Expression<Func<TEntity, TEntity>> updateExpression, CancellationToken cancellationToken) where TEntity : class
		{
			await Task.Run(() => query.UpdateFromQuery(updateExpression, (Action<BulkOperation>)null), cancellationToken).ConfigureAwait(false);
		}

		public static async Task UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, Expression<Func<TEntity, TEntity>> updateExpression, Action<BulkOperation> bulkOperationFactory) where TEntity : class
		{
			await Task.Run(() => query.UpdateFromQuery(updateExpression, bulkOperationFactory)).ConfigureAwait(false);
		}

		public static async Task UpdateFromQueryAsync<TEntity>(this IQueryable<TEntity> query, Expression<Func<TEntity, TEntity>> updateExpression, Action<BulkOperation> bulkOperationFactory, CancellationToken cancellationToken) where TEntity : class
		{
			await Task.Run(() => query.UpdateFromQuery(updateExpression, bulkOperationFactory), cancellationToken).ConfigureAwait(false);
		}

		public static void BulkSaveChanges(this DbContext @this)
		{
			// Propagation falls back to the process-wide default held by EntityFrameworkManager.
			@this.BulkSaveChanges(EntityFrameworkManager.DefaultEntityFrameworkPropagationValue, (Action<BulkOperation>)null);
		}

		public static void BulkSaveChanges(this DbContext @this, bool useEntityFrameworkPropagation)
		{
			@this.BulkSaveChanges(useEntityFrameworkPropagation, (Action<BulkOperation>)null);
		}

		public static void BulkSaveChanges(this DbContext @this, Action<BulkOperation> bulkOperationFactory)
		{
			@this.BulkSaveChanges(EntityFrameworkManager.DefaultEntityFrameworkPropagationValue, bulkOperationFactory);
		}

		public static void BulkSaveChanges(this DbContext @this, bool useEntityFrameworkPropagation, Action<BulkOperation> bulkOperationFactory)
		{
			// All four overloads end in BulkSaveChangesCore with the same final argument, false.
			DbContextExtensions.BulkSaveChangesCore(@this, useEntityFrameworkPropagation, bulkOperationFactory, false);
		}

		/// <summary>
		/// Puts each operation of an IncludeGraph save on the main operation's connection and
		/// transaction, then applies the graph's own options.
		/// </summary>
		internal sealed class BulkOperationConfigurator<T> where T : class
		{
			/// <summary>
			/// These three values are copied by BulkUpdate from the main operation before the graph
			/// save starts.
			/// </summary>
			public System.Data.Common.DbConnection Connection;
			public System.Data.Common.DbTransaction Transaction;
			/// <summary>
			/// These are the graph's own options. A null value means each operation keeps only the
			/// shared connection and transaction.
			/// </summary>
			public Action<BulkOperation> ConfigureOperation;

			/// <summary>
			/// Connection and transaction are set first and the graph options run last, so those
			/// options can override either one for a given operation.
			/// </summary>
			public void Configure(BulkOperation operation)
			{
				operation.Connection = Connection;
				operation.Transaction = Transaction;
				if (ConfigureOperation != null)
				{
					ConfigureOperation(operation);
				}
			}
		}
	}
