using System;
using System.Data.Linq;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace Z.BulkOperations
{
    /// <summary>An entity framework bulk operation.</summary>
    public class BulkOperation<TEntity> : BulkOperation where TEntity : class
    {
        /// <summary>The internal column mapping.</summary>
        public List<ColumnMapping<TEntity>> _internalColumnMapping = new List<ColumnMapping<TEntity>>();

        /// <summary>
        ///     Initializes a new instance of the Z.BulkOperations.BulkOperation&lt;TEntity&gt; class.
        /// </summary>
        public BulkOperation()
        {
            // ElementType is set before the builder hook runs, so a registered
            // BulkOperationBuilder can read the entity type while it configures this instance.
            ElementType = typeof(TEntity);
            // DataItems and ColumnMappings share one list object; a mapping added through either
            // is seen by both until the ColumnMappings setter swaps in a new list, which DataItems
            // does not follow.
            DataItems = _internalColumnMapping;
            // The global builder hook runs last in this constructor, so whatever it sets can be
            // overwritten by the caller afterwards; when no hook is registered this is a no-op.
            BulkOperationManager.BulkOperationBuilder?.Invoke(this);
        }

        /// <summary>
        ///     Initializes a new instance of the Z.BulkOperations.BulkOperation&lt;TEntity&gt; class.
        /// </summary>
        /// <param name="connection">The connection.</param>
        public BulkOperation(DbConnection connection)
        {
            ElementType = typeof(TEntity);
            DataItems = _internalColumnMapping;
            BulkOperationManager.BulkOperationBuilder?.Invoke(this);
            // The connection is assigned after the builder hook, so a connection set by the hook
            // is replaced by this argument, null included.
            this.connection = connection;
        }

        /// <summary>Gets the column mappings.</summary>
        public List<ColumnMapping<TEntity>> ColumnMappings
        {
            get => _internalColumnMapping;
            // Replacing the list here does not update DataItems, which still points at the list
            // captured in the constructor.
            set => _internalColumnMapping = value;
        }

        /// <summary>Gets or sets the column input expression.</summary>
        public Expression<Func<TEntity, object>> ColumnInputExpression
        {
            // Each typed expression property below is a cast view over a base-class slot whose
            // name differs from the property; the getter throws InvalidCastException if that slot
            // holds a lambda of another shape.
            get => (Expression<Func<TEntity, object>>) _columnInputExpression;
            set => _columnInputExpression = value;
        }

        /// <summary>Gets or sets the column input output expression.</summary>
        public Expression<Func<TEntity, object>> ColumnInputOutputExpression
        {
            // This slot is shared through the base class, so setting _columnInputOutputExpression there
            // changes this value too.
            get => (Expression<Func<TEntity, object>>) _columnInputOutputExpression;
            set => _columnInputOutputExpression = value;
        }

        /// <summary>Gets or sets the column output expression.</summary>
        public Expression<Func<TEntity, object>> ColumnOutputExpression
        {
            get => (Expression<Func<TEntity, object>>) _columnOutputExpression;
            set => _columnOutputExpression = value;
        }

        /// <summary>Gets or sets the auto map key expression.</summary>
        public Expression<Func<TEntity, object>> AutoMapKeyExpression
        {
            get => (Expression<Func<TEntity, object>>) ByNameExpression;
            set => ByNameExpression = value;
        }

        /// <summary>Gets or sets the auto map identity expression.</summary>
        public Expression<Func<TEntity, object>> AutoMapIdentityExpression
        {
            get => (Expression<Func<TEntity, object>>) ByIndexerNameExpression;
            set => ByIndexerNameExpression = value;
        }

        /// <summary>Gets or sets the column primary key expression.</summary>
        public Expression<Func<TEntity, object>> ColumnPrimaryKeyExpression
        {
            get => (Expression<Func<TEntity, object>>) _columnPrimaryKeyExpression;
            set => _columnPrimaryKeyExpression = value;
        }

        /// <summary>Gets or sets the column synchronize delete key subset expression.</summary>
        public Expression<Func<TEntity, object>> ColumnSynchronizeDeleteKeySubsetExpression
        {
            get => (Expression<Func<TEntity, object>>) _columnSynchronizeDeleteKeySubsetExpression;
            set => _columnSynchronizeDeleteKeySubsetExpression = value;
        }

        /// <summary>Gets or sets the ignore on insert expression.</summary>
        public Expression<Func<TEntity, object>> IgnoreOnInsertExpression
        {
            get => (Expression<Func<TEntity, object>>) _ignoreOnInsertExpression;
            set => _ignoreOnInsertExpression = value;
        }

        /// <summary>Gets or sets the ignore on update expression.</summary>
        public Expression<Func<TEntity, object>> IgnoreOnUpdateExpression
        {
            get => (Expression<Func<TEntity, object>>) _ignoreOnUpdateExpression;
            set => _ignoreOnUpdateExpression = value;
        }

        /// <summary>Gets or sets the ignore on merge insert expression.</summary>
        public Expression<Func<TEntity, object>> IgnoreOnMergeInsertExpression
        {
            get => (Expression<Func<TEntity, object>>) _ignoreOnMergeInsertExpression;
            set => _ignoreOnMergeInsertExpression = value;
        }

        /// <summary>Gets or sets the ignore on merge update expression.</summary>
        public Expression<Func<TEntity, object>> IgnoreOnMergeUpdateExpression
        {
            get => (Expression<Func<TEntity, object>>) _ignoreOnMergeUpdateExpression;
            set => _ignoreOnMergeUpdateExpression = value;
        }

        /// <summary>Gets or sets the ignore on synchronize insert expression.</summary>
        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeInsertExpression
        {
            get => (Expression<Func<TEntity, object>>) _ignoreOnSynchronizeInsertExpression;
            set => _ignoreOnSynchronizeInsertExpression = value;
        }

        /// <summary>Gets or sets the ignore on synchronize update expression.</summary>
        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeUpdateExpression
        {
            // Backed by _ignoreOnSynchronizeUpdateExpression, not _columnInputExpression, which ColumnInputExpression
            // already uses.
            get => (Expression<Func<TEntity, object>>) _ignoreOnSynchronizeUpdateExpression;
            set => _ignoreOnSynchronizeUpdateExpression = value;
        }

        /// <summary>Gets or sets the merge matched and condition expression.</summary>
        public Expression<Func<TEntity, object>> MergeMatchedAndConditionExpression
        {
            get => (Expression<Func<TEntity, object>>) _mergeMatchedAndConditionExpression;
            set => _mergeMatchedAndConditionExpression = value;
        }

        /// <summary>Gets or sets the merge matched and one not condition expression.</summary>
        public Expression<Func<TEntity, object>> MergeMatchedAndOneNotConditionExpression
        {
            get => (Expression<Func<TEntity, object>>) _mergeMatchedAndOneNotConditionExpression;
            set => _mergeMatchedAndOneNotConditionExpression = value;
        }

        /// <summary>Gets or sets the coalesce when updating.</summary>
        public Expression<Func<TEntity, object>> CoalesceOnMergeUpdateExpression
        {
            get => (Expression<Func<TEntity, object>>) _coalesceOnMergeUpdateExpression;
            set => _coalesceOnMergeUpdateExpression = value;
        }

        /// <summary>Gets or sets the coalesce destinationd when updating.</summary>
        public Expression<Func<TEntity, object>> CoalesceDestinationOnMergeUpdateExpression
        {
            get => (Expression<Func<TEntity, object>>) _coalesceDestinationOnMergeUpdateExpression;
            set => _coalesceDestinationOnMergeUpdateExpression = value;
        }

        /// <summary>Gets or sets the post configuration action</summary>
        public Action<BulkOperation<TEntity>> PostConfiguration
        {
            // The getter casts the stored delegate, so an action of another type stored in
            // _postConfiguration makes it throw.
            get => (Action<BulkOperation<TEntity>>) _postConfiguration;
            set => _postConfiguration = value;
        }

        /// <summary>Executes the bulk delete operation.</summary>
        public virtual void BulkDelete(List<TEntity> datasource)
        {
            // Source is stored on the instance before the run, so a later call on the same object
            // replaces the list; concurrent calls on one instance share this state.
            Source = datasource;

            BulkDelete();
        }

        /// <summary>Executes the bulk delete operation.</summary>
        public virtual Task BulkDeleteAsync(List<TEntity> datasource,
            CancellationToken cancellationToken = new CancellationToken())
        {
            // The token is kept on the instance so the synchronous run can observe it; it also
            // cancels the Task.Run only if cancellation happens before the work starts.
            CancellationToken = cancellationToken;
            // The operation runs on a thread-pool thread, so the connection and configuration must
            // not be used by the caller until the task completes.
            return Task.Run(() => { BulkDelete(datasource); }, cancellationToken);
        }

        /// <summary>Executes the bulk insert operation.</summary>
        public virtual void BulkInsert(List<TEntity> datasource)
        {
            Source = datasource;

            BulkInsert();
        }

        /// <summary>Executes the bulk insert operation.</summary>
        public virtual Task BulkInsertAsync(List<TEntity> datasource,
            CancellationToken cancellationToken = new CancellationToken())
        {
            // Same pattern as BulkDeleteAsync: the token is stored on the instance, then the
            // synchronous insert runs on the thread pool.
            CancellationToken = cancellationToken;
            return Task.Run(() => { BulkInsert(datasource); }, cancellationToken);
        }

        /// <summary>Executes the bulk merge operation.</summary>
        public virtual void BulkMerge(List<TEntity> datasource)
        {
            Source = datasource;

            BulkMerge();
        }

        /// <summary>Executes the bulk merge operation.</summary>
        public virtual Task BulkMergeAsync(List<TEntity> datasource,
            CancellationToken cancellationToken = new CancellationToken())
        {
            // Stored token, then the synchronous merge on the thread pool; the instance is busy
            // until the task ends.
            CancellationToken = cancellationToken;
            return Task.Run(() => { BulkMerge(datasource); }, cancellationToken);
        }

        /// <summary>Executes the bulk synchronize operation.</summary>
        public virtual void BulkSynchronize(List<TEntity> datasource)
        {
            Source = datasource;

            BulkSynchronize();
        }

        /// <summary>Executes the bulk synchronize operation.</summary>
        public virtual Task BulkSynchronizeAsync(List<TEntity> datasource,
            CancellationToken cancellationToken = new CancellationToken())
        {
            // Stored token, then the synchronous synchronize on the thread pool.
            CancellationToken = cancellationToken;
            return Task.Run(() => { BulkSynchronize(datasource); }, cancellationToken);
        }

        /// <summary>Executes the bulk update operation.</summary>
        public virtual void BulkUpdate(List<TEntity> datasource)
        {
            Source = datasource;

            BulkUpdate();
        }

        /// <summary>Executes the bulk update operation.</summary>
        public virtual Task BulkUpdateAsync(List<TEntity> datasource,
            CancellationToken cancellationToken = new CancellationToken())
        {
            // Stored token, then the synchronous update on the thread pool.
            CancellationToken = cancellationToken;
            return Task.Run(() => { BulkUpdate(datasource); }, cancellationToken);
        }

        /// <summary>
        /// This overload takes an already-built query plus the original one; IsNewEntry marks that
        /// path, while the public overload leaves it unchanged.
        /// </summary>
        internal virtual void DeleteFromQuery(IQueryable originalQuery, IQueryable query)
        {
            IsNewEntry = true;
            TransformedData = query;
            CurrentItem = originalQuery;
            ActionType = BulkOperationActionType.DeleteFromQuery;

            // All state above must be set before this call, which reads ActionType and
            // TransformedData.
            ExecuteFast();
        }

        /// <summary>Deletes the specified query.</summary>
        public virtual void DeleteFromQuery(Func<IQueryable<TEntity>, IEnumerable<TEntity>> query)
        {
            // The delegate is stored, not run; BuildSourceQuery and CreateQueryCommand call it
            // later against the context's table.
            TransformedData = query;
            ActionType = BulkOperationActionType.DeleteFromQuery;

            ExecuteFast();
        }

        /// <summary>Gets the query to execute.</summary>
        internal override IQueryable BuildSourceQuery(DataContext ctx)
        {
            // This cast assumes TransformedData holds the delegate from the public overload; after
            // the internal IQueryable overload it would throw.
            var delegateQuery = (Func<IQueryable<TEntity>, IEnumerable<TEntity>>) TransformedData;
            var inputQuery = ctx.GetTable<TEntity>().AsQueryable();
            // AsQueryable keeps a queryable result as it is; a plain enumerable is wrapped, and
            // further LINQ on it then runs in memory.
            inputQuery = delegateQuery(inputQuery).AsQueryable();
            return inputQuery;
        }

        /// <summary>Generates a command.</summary>
        internal override DbCommand CreateQueryCommand(DataContext ctx, Type[] types,
            LambdaExpression selectExpression)
        {
            var delegateQuery = (Func<IQueryable<TEntity>, IEnumerable<TEntity>>) TransformedData;
            var inputQuery = ctx.GetTable<TEntity>().AsQueryable();
            var outputQuery = delegateQuery(inputQuery).AsQueryable();
            // The filtered query replaces the input so the Select below is built over the caller's
            // filter.
            inputQuery = outputQuery;

            // This builds and compiles a call to Queryable.Select at run time because the
            // projected type is known only through types and selectExpression; types must match
            // the generic arguments Select expects.
            var query = (IQueryable) Expression.Lambda(
                Expression.Call(typeof(Queryable), "Select",
                    types, Expression.Constant(inputQuery), selectExpression)
            ).Compile().DynamicInvoke();

            // The command text comes from the context's translation of the projected query; it is
            // not executed here.
            return ctx.GetCommand(query);
        }

        internal virtual void UpdateFromQuery(IQueryable originalQuery, IQueryable query,
            Expression<Func<TEntity, TEntity>> updateExpression)
        {
            IsNewEntry = true;
            TransformedData = query;
            CurrentItem = originalQuery;
            CompiledData = updateExpression;
            // Both the lambda and its body are kept: CompiledData holds the full expression and
            // CompiledExpression holds only the member-init body.
            CompiledExpression = updateExpression.Body;
            ActionType = BulkOperationActionType.UpdateFromQuery;

            ExecuteFast();
        }

        /// <summary>Updates.</summary>
        public virtual void UpdateFromQuery(Func<IQueryable<TEntity>, IEnumerable<TEntity>> query,
            Expression<Func<TEntity, TEntity>> updateExpression)
        {
            // Same deferred-delegate pattern as DeleteFromQuery, plus the update expression;
            // updateExpression must not be null, since its Body is read at once.
            TransformedData = query;
            CompiledData = updateExpression;
            CompiledExpression = updateExpression.Body;
            ActionType = BulkOperationActionType.UpdateFromQuery;

            ExecuteFast();
        }
    }
}
