/*
 * Runs bulk insert, update, delete, merge and synchronize work for Entity Framework queries and
 * entities by splitting rows into chunks and building one command per chunk through overridable
 * hooks. It also manages transactions and turns some SQL errors into clearer ones. Execute is the
 * hub. It sends Parallel and Grouped contexts to child runs, then for each remaining context
 * either loops chunk by chunk through the Build*Header, Body and Footer hooks or hands off to a
 * single step hook. BuildCommandsWithCallbacks and BuildOutputCommands instead build every command
 * up front for SqlCommandSet batches, with callbacks that apply each result later. Chunk ordinals,
 * WorkTable, RowIndex and Transaction all live on the shared BulkOperationContext, so a hook must
 * read them at the moment it is called.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Data.Entity.Core.Objects;
using System.Threading.Tasks;
using System.Threading;
using System.Linq.Expressions;
using Z.BulkOperations;

/// <summary>
/// Base executor whose virtual hooks do nothing or return null. Real work comes from overrides,
/// reached either through this instance inside Execute or through Operation.Executor.Dialect in the
/// command-set builders and result callbacks.
/// </summary>
internal class BulkOperationExecutor
{
    /// <summary>
    /// Reads the parameter names, types and values of an Entity Framework query by reflection:
    /// InternalQuery, then ObjectQuery, then Parameters. An empty list means a member along that
    /// path was not found; it does not necessarily mean the query has no parameters.
    /// </summary>
    public List<Tuple<string, Type, object>> GetQueryParameters(IQueryable query)
    {
        List<Tuple<string, Type, object>> parameters = new List<Tuple<string, Type, object>>();
        PropertyInfo internalQueryProperty = query.GetType().GetProperty("InternalQuery", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (internalQueryProperty == null)
        {
            return parameters;
        }

        var internalQuery = internalQueryProperty.GetValue(query, null);
        var objectQueryProperty = internalQuery.GetType().GetProperty("ObjectQuery", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (objectQueryProperty == null)
        {
            return parameters;
        }

        var objectQuery = objectQueryProperty.GetValue(internalQuery, null);
        // The lookup asks for the overload with no arguments (an empty Type array), so an overload
        // that takes parameters is never picked.
        var toTraceStringMethod = objectQuery.GetType().GetMethod("ToTraceString", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[0], null);
        var parametersProperty = objectQuery.GetType().GetProperty("Parameters", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (toTraceStringMethod == null)
        {
            return parameters;
        }

        if (parametersProperty == null)
        {
            return parameters;
        }

        // The trace text is thrown away. The call is made only for its effect on the ObjectQuery,
        // and it must come before Parameters is read below.
        toTraceStringMethod.Invoke(objectQuery, new object[0]);
        // The cast assumes Parameters holds an ObjectParameterCollection. Each parameter's current
        // Value is copied into the tuple at this moment.
        foreach (ObjectParameter parameter in (ObjectParameterCollection)parametersProperty.GetValue(objectQuery, null))
        {
            parameters.Add(new Tuple<string, Type, object>(parameter.Name, parameter.ParameterType, parameter.Value));
        }

        return parameters;
    }

    /// <summary>
    /// Same reflection walk as GetQueryParameters, but the query comes from operation.CurrentItem.
    /// The cast throws InvalidCastException when CurrentItem is not an IQueryable.
    /// </summary>
    public List<Tuple<string, Type, object>> GetBulkQueryParameters(BulkOperation operation)
    {
        List<Tuple<string, Type, object>> parameters = new List<Tuple<string, Type, object>>();
        IQueryable query = (IQueryable)operation.CurrentItem;
        PropertyInfo internalQueryProperty = query.GetType().GetProperty("InternalQuery", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (internalQueryProperty == null)
        {
            return parameters;
        }

        var internalQuery = internalQueryProperty.GetValue(query, null);
        var objectQueryProperty = internalQuery.GetType().GetProperty("ObjectQuery", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (objectQueryProperty == null)
        {
            return parameters;
        }

        var objectQuery = objectQueryProperty.GetValue(internalQuery, null);
        var toTraceStringMethod = objectQuery.GetType().GetMethod("ToTraceString", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[0], null);
        var parametersProperty = objectQuery.GetType().GetProperty("Parameters", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (toTraceStringMethod == null)
        {
            return parameters;
        }

        if (parametersProperty == null)
        {
            return parameters;
        }

        toTraceStringMethod.Invoke(objectQuery, new object[0]);
        foreach (ObjectParameter parameter in (ObjectParameterCollection)parametersProperty.GetValue(objectQuery, null))
        {
            parameters.Add(new Tuple<string, Type, object>(parameter.Name, parameter.ParameterType, parameter.Value));
        }

        return parameters;
    }

    /// <summary>
    /// Execute calls this for every context whose Kind is Command. It gets the scope and
    /// transaction set on the context beforehand.
    /// </summary>
    public virtual void ExecuteRawCommand(BulkOperationContext context)
    {
    }

    /// <summary>
    /// Delete command hooks. In Execute the header is built only when the chunk needs a rebuilt
    /// command, while the body and footer run for every chunk. BuildCommandsWithCallbacks calls the
    /// header and body on the Dialect without a footer.
    /// </summary>
    public virtual void BuildDeleteHeader(BulkOperationContext context, DbCommand command)
    {
    }

    public virtual void BuildDeleteBody(BulkOperationContext context, DbCommand command)
    {
    }

    public virtual void BuildDeleteFooter(BulkOperationContext context, DbCommand command)
    {
    }

    /// <summary>
    /// Called from OnDeleteResult with the result table of one prebuilt slice, after that slice's
    /// ordinals have been restored on the context and before the concurrency check.
    /// </summary>
    public virtual void ApplyDeleteResult(BulkOperationContext context, DataTable table)
    {
    }

    /// <summary>
    /// Execute calls this instead of the chunk loop when Kind is Bulk and the action is
    /// DeleteFromQuery.
    /// </summary>
    public virtual void ExecuteDeleteFromQuery(BulkOperationContext context)
    {
    }

    /// <summary>
    /// Called from Execute's general exception handler for each context that has at least one
    /// lazily computed column name, before the transaction is rolled back.
    /// </summary>
    public virtual void ResetOutputState(BulkOperationContext context)
    {
    }

    /// <summary>
    /// Insert command hooks. They follow the same header-only-on-rebuild rule as the delete hooks.
    /// </summary>
    public virtual void BuildInsertHeader(BulkOperationContext context, DbCommand command)
    {
    }

    public virtual void BuildInsertBody(BulkOperationContext context, DbCommand command)
    {
    }

    public virtual void BuildInsertFooter(BulkOperationContext context, DbCommand command)
    {
    }

    /// <summary>
    /// Receives an insert slice's result table through OnInsertResult, with that slice's ordinals
    /// already written back.
    /// </summary>
    public virtual void ApplyInsertResult(BulkOperationContext context, DataTable table)
    {
    }

    /// <summary>
    /// Merge hooks. Execute uses them for both Merge and Synchronize actions.
    /// </summary>
    public virtual void BuildMergeHeader(BulkOperationContext context, DbCommand command)
    {
    }

    public virtual void BuildMergeBody(BulkOperationContext context, DbCommand command)
    {
    }

    public virtual void BuildMergeFooter(BulkOperationContext context, DbCommand command)
    {
    }

    public virtual void ApplyMergeResult(BulkOperationContext context, DataTable table)
    {
    }

    /// <summary>
    /// Runs once per Bulk or BulkRows context after its last chunk, while the command is still
    /// undisposed.
    /// </summary>
    public virtual void CompleteBatch(BulkOperationContext context)
    {
    }

    /// <summary>
    /// Runs after each chunk's command is built, before the position advances and before a ByBatch
    /// transaction is committed.
    /// </summary>
    public virtual void CompleteChunk(BulkOperationContext context)
    {
    }

    /// <summary>
    /// Runs once per Bulk or BulkRows context, after the command's timeout and transaction are set
    /// and before the first chunk.
    /// </summary>
    public virtual void PrepareCommand(BulkOperationContext context)
    {
    }

    /// <summary>
    /// Runs on each chunk right after the ordinals for that chunk are written and before the
    /// command is rebuilt or extended.
    /// </summary>
    public virtual void ApplyRangeState(BulkOperationContext context)
    {
    }

    /// <summary>
    /// Called before the command is created for a Synchronize action. SynchronizeAfter runs after
    /// that command is disposed.
    /// </summary>
    public virtual void PrepareSynchronize(BulkOperationContext context)
    {
    }

    public virtual void SynchronizeAfter(BulkOperationContext context)
    {
    }

    /// <summary>
    /// BuildOutputCommands calls this two-argument overload on the Dialect and ignores what it
    /// returns, so an override must fill in the command it is given.
    /// </summary>
    public virtual DbCommand BuildOutputCommand(BulkOperationContext context, DbCommand command)
    {
        return null;
    }

    public virtual DbCommand BuildOutputCommand(BulkOperationContext context)
    {
        return null;
    }

    /// <summary>
    /// Execute calls this for every context whose Kind is Output.
    /// </summary>
    public virtual void PrepareTempTable(BulkOperationContext context)
    {
    }

    /// <summary>
    /// BuildCustomCommands adds the returned command, not the one it passed in, so an override must
    /// return the command that should run.
    /// </summary>
    public virtual DbCommand BuildCustomCommand(BulkOperationContext context, DbCommand command)
    {
        return null;
    }

    public virtual DbCommand BuildCustomCommand(BulkOperationContext context)
    {
        return null;
    }

    /// <summary>
    /// Execute calls this for every context whose Kind is Custom.
    /// </summary>
    public virtual void ExecuteSynchronizeStep(BulkOperationContext context)
    {
    }

    /// <summary>
    /// Execute calls this for every context whose Kind is Query.
    /// </summary>
    public virtual void ExecuteQueryStep(BulkOperationContext context)
    {
    }

    /// <summary>
    /// Update command hooks. They follow the same header-only-on-rebuild rule as the delete hooks.
    /// </summary>
    public virtual void BuildUpdateHeader(BulkOperationContext context, DbCommand command)
    {
    }

    public virtual void BuildUpdateBody(BulkOperationContext context, DbCommand command)
    {
    }

    public virtual void BuildUpdateFooter(BulkOperationContext context, DbCommand command)
    {
    }

    public virtual void ApplyUpdateResult(BulkOperationContext context, DataTable table)
    {
    }

    /// <summary>
    /// Execute calls this instead of the chunk loop when Kind is Bulk and the action is
    /// UpdateFromQuery.
    /// </summary>
    public virtual void ExecuteUpdateFromQuery(BulkOperationContext context)
    {
    }

    /// <summary>
    /// Blocks the calling thread with Thread.Sleep for the operation's DelayInterval. Execute calls
    /// it only between chunks, never before the first one.
    /// </summary>
    public void ApplyBatchDelay(BulkOperationContext context, BulkOperation operation)
    {
        Thread.Sleep(operation.DelayInterval);
    }

    /// <summary>
    /// Only the first context's Kind is checked, and an empty list throws
    /// ArgumentOutOfRangeException. When it matches, each context's children run through Execute,
    /// possibly at the same time, each with its own execution scope and transaction.
    /// </summary>
    public bool TryRunParallel(List<BulkOperationContext> contexts)
    {
        if (contexts[0].Kind != ActionKind.Parallel)
        {
            return false;
        }

        Parallel.ForEach(contexts, ExecuteChildren);
        return true;
    }

    /// <summary>
    /// Feeds one source batch at a time to the first context's children and runs them through
    /// Execute. Every child is given the same batch object before each run.
    /// </summary>
    public bool TryRunGrouped(List<BulkOperationContext> contexts)
    {
        BulkOperationContext first = contexts[0];
        if (first.Kind != ActionKind.Grouped)
        {
            return false;
        }

        // Count -1 means the source size is unknown. The loop keeps taking batches until a batch
        // ends short of a full BatchSize, or Take returns null once the source is exhausted.
        if (first.ColumnIndex.Count == -1)
        {
            EntityBatch batch;
            do
            {
                batch = first.ColumnIndex.Take(first.BatchSize);
                if (batch != null)
                {
                    first.ChildContexts.ForEach(child => child.ColumnIndex = batch);
                    Execute(first.ChildContexts);
                }
            }
            while (batch != null && batch.Position >= first.BatchSize - 1);
        }
        else if (first.ColumnIndex.Count <= first.BatchSize)
        {
            EntityBatch batch = first.ColumnIndex.Take(first.BatchSize);
            first.ChildContexts.ForEach(child => child.ColumnIndex = batch);
            Execute(first.ChildContexts);
        }
        else
        {
            // This loop ends only when the source's Position reaches Count - 1, so it relies on
            // Take moving Position forward. With 2500 rows and a BatchSize of 1000 the children
            // run once per batch taken.
            while (first.ColumnIndex.Position < first.ColumnIndex.Count - 1)
            {
                EntityBatch batch = first.ColumnIndex.Take(first.BatchSize);
                first.ChildContexts.ForEach(child => child.ColumnIndex = batch);
                Execute(first.ChildContexts);
            }
        }

        return true;
    }

    /// <summary>
    /// Turns an update expression such as new Customer { Name = "A", Total = x.Total + 1 } into a
    /// map from column name to value. CompiledExpression must itself be the MemberInitExpression,
    /// not a lambda that wraps one.
    /// </summary>
    public Dictionary<string, object> GetUpdateColumns(BulkOperation operation)
    {
        Dictionary<string, object> columns = new Dictionary<string, object>();
        Expression expression = operation.CompiledExpression;
        Type elementType = operation.ElementType;
        MemberInitExpression memberInit = expression as MemberInitExpression;
        if (memberInit != null)
        {
            CollectUpdateColumns(columns, elementType, memberInit, "");
        }
        else
        {
            throw new Exception("Invalid Cast. The update expression must be of type MemberInitExpression.");
        }

        // An initializer with no bindings, including nested ones that contribute nothing, is
        // rejected here rather than producing an empty update.
        if (columns.Count == 0)
        {
            throw new Exception("Invalid update expression. Atleast one column must be updated");
        }

        return columns;
    }

    /// <summary>
    /// Flattens nested initializers into prefixed keys. For example, Address = new Address { City =
    /// "B" } under an empty prefix produces the key "Address_City". Repeating a key makes
    /// Dictionary.Add throw ArgumentException.
    /// </summary>
    public void CollectUpdateColumns(Dictionary<string, object> columns, Type elementType, MemberInitExpression memberInit, string prefix = "")
    {
        foreach (MemberBinding binding in memberInit.Bindings)
        {
            string memberName = binding.Member.Name;
            // Only plain assignments are accepted. Member list and collection bindings are
            // rejected with an exception.
            MemberAssignment assignment = binding as MemberAssignment;
            if (assignment == null)
            {
                throw new Exception("Invalid Cast. The update expression MemberBinding must be of type MemberAssignment.");
            }

            if (assignment.Expression.NodeType == ExpressionType.MemberInit)
            {
                CollectUpdateColumns(columns, elementType, (MemberInitExpression)assignment.Expression, prefix + memberName + "_");
                continue;
            }

            Expression valueExpression = assignment.Expression;
            bool hasParameter = false;
            // The callback flags the value as row-dependent when it meets a parameter whose type
            // is the entity's element type. Parameters of any other type do not set the flag.
            ExpressionHelper.Visit<ParameterExpression>(valueExpression, param =>
            {
                if (param.Type == elementType)
                {
                    hasParameter = true;
                }

                return param;
            });
            // A value that does not depend on the row is worked out once, now. A constant is read
            // directly and anything else is compiled and invoked, so DateTime.Now, for example, is
            // captured a single time for every row.
            if (!hasParameter)
            {
                object value;
                if (valueExpression.NodeType == ExpressionType.Constant)
                {
                    ConstantExpression constant = valueExpression as ConstantExpression;
                    if (!(valueExpression is ConstantExpression))
                    {
                        throw new Exception("Invalid Cast. The MemberAssignment expression is must be of type ConstantExpression.");
                    }

                    value = constant.Value;
                }
                else
                {
                    // The lambda is compiled with no parameters, so an expression that still
                    // refers to some unbound parameter makes Compile throw.
                    value = Expression.Lambda(valueExpression).Compile().DynamicInvoke();
                }

                columns.Add(prefix + memberName, value);
            }
            else
            {
                // Row-dependent values are kept as expressions rather than values, and the caller
                // has to deal with both forms in the map.
                columns.Add(prefix + memberName, valueExpression);
            }
        }
    }

    /// <summary>
    /// Takes the Parallel or Grouped route first. Otherwise it opens a single execution scope for
    /// the whole list, runs each context in order, and commits or rolls back a transaction it
    /// started itself.
    /// </summary>
    public void Execute(List<BulkOperationContext> contexts)
    {
        BulkOperationContext first = contexts[0];
        if (TryRunParallel(contexts))
        {
            return;
        }

        if (TryRunGrouped(contexts))
        {
            return;
        }

        // CreateExecutionScope receives the first context before its Metadata and Transaction are
        // overwritten below. The returned holder must expose a Connection, and it is disposed when
        // the using block ends.
        using (ConnectionHolder scope = CreateExecutionScope(first))
        {
            DbTransaction transaction = first.Operation.Transaction;
            bool ownsTransaction = false;
            // ByOperation and ByThread start one transaction that covers every context in the
            // list. Any other mode starts from the operation's own Transaction, which this method
            // never commits.
            if (first.Operation.TransactionMode == InternalTransactionType.ByOperation || first.Operation.TransactionMode == InternalTransactionType.ByThread)
            {
                transaction = scope.Connection.BeginTransaction();
                ownsTransaction = true;
            }

            try
            {
                foreach (BulkOperationContext context in contexts)
                {
                    context.Operation.CancellationToken.ThrowIfCancellationRequested();
                    // Every context gets the shared scope and transaction before its hooks run,
                    // replacing whatever Metadata a caller such as RunActionsWithConnection set
                    // earlier.
                    context.Metadata = scope;
                    context.Transaction = transaction;
                    BulkOperationActionType actionType = context.Operation.ActionType;
                    if ((context.Kind == ActionKind.Bulk || context.Kind == ActionKind.BulkRows)
                        && actionType != BulkOperationActionType.DeleteFromQuery
                        && actionType != BulkOperationActionType.UpdateFromQuery)
                    {
                        if (actionType == BulkOperationActionType.Synchronize)
                        {
                            PrepareSynchronize(context);
                        }

                        int position = 0;
                        int readerOffset = 0;
                        int total = 0;
                        DataRowSource readerBatch = null;
                        bool hasMore = true;
                        using (DbCommand command = scope.Connection.CreateCommand())
                        {
                            command.CommandTimeout = context.Operation.Config.CommandTimeout;
                            command.Transaction = context.Transaction;
                            PrepareCommand(context);
                            if (context.Kind == ActionKind.BulkRows)
                            {
                                // For BulkRows a positive Count is the row total, and otherwise
                                // Position + 1 is used. For example, Count 0 with Position 4 gives
                                // a total of 5.
                                total = context.ColumnIndex.Count > 0 ? context.ColumnIndex.Count : context.ColumnIndex.Position + 1;
                            }

                            while (hasMore)
                            {
                                context.Operation.CancellationToken.ThrowIfCancellationRequested();
                                if (context.Operation.TransactionMode == InternalTransactionType.ByBatch)
                                {
                                    // ByBatch opens a new transaction for every chunk and commits
                                    // it after the chunk, so earlier chunks stay committed if a
                                    // later one fails.
                                    transaction = scope.Connection.BeginTransaction();
                                    command.Transaction = transaction;
                                    ownsTransaction = true;
                                }

                                // A Count of -1 marks a reader-based source. Up to BatchSize rows
                                // are pulled into a fresh table each time round, and readerOffset
                                // records the global position where that table starts.
                                if (context.Kind == ActionKind.Bulk && context.ColumnIndex.Count == -1)
                                {
                                    readerOffset = position;
                                    readerBatch = ((DataReaderSource)context.ColumnIndex).ReadTable(context.BatchSize);
                                    if (readerBatch.Count == 0)
                                    {
                                        // Leaving here skips the per-chunk commit, so under
                                        // ByBatch the transaction opened at the top of this pass
                                        // is committed by the final commit after all contexts
                                        // finish.
                                        break;
                                    }
                                }

                                if (position != 0 && context.Operation.DelayInterval > 0)
                                {
                                    ApplyBatchDelay(context, context.Operation);
                                }

                                context.RowIndex = readerBatch ?? context.ColumnIndex;
                                int start = position;
                                // End is the last global ordinal of the chunk, capped by the rows
                                // available. For a known count of 2500 and a BatchSize of 1000
                                // this gives 0–999, 1000–1999 and 2000–2499. A reader chunk of 300
                                // rows at position 1000 gives 1000–1299.
                                int end = context.Kind == ActionKind.Bulk ? Math.Min(position + context.BatchSize, readerOffset + context.RowIndex.Count) - 1 : Math.Min(position + context.BatchSize, total) - 1;
                                // The chunk's first ordinal is stored in EndOrdinal and its last
                                // in StartOrdinal. The concurrency checks below and the exception
                                // constructor read them in that order.
                                context.EndOrdinal = start;
                                context.StartOrdinal = end;
                                ApplyRangeState(context);
                                // The command text and parameters are reused only when a later
                                // chunk has exactly BatchSize rows. The first chunk, a short last
                                // chunk, or _commandParameterAddRowIndex clears them so the header is built
                                // again.
                                bool rebuildCommand = position == 0 || context.Operation._commandParameterAddRowIndex || !(end - start + 1 == context.BatchSize);
                                if (rebuildCommand)
                                {
                                    command.CommandText = "";
                                    command.Parameters.Clear();
                                }

                                switch (actionType)
                                {
                                    case BulkOperationActionType.Insert:
                                    {
                                        if (rebuildCommand)
                                        {
                                            BuildInsertHeader(context, command);
                                        }

                                        BuildInsertBody(context, command);
                                        BuildInsertFooter(context, command);
                                    }

                                    break;
                                    case BulkOperationActionType.Update:
                                    {
                                        if (rebuildCommand)
                                        {
                                            BuildUpdateHeader(context, command);
                                        }

                                        BuildUpdateBody(context, command);
                                        BuildUpdateFooter(context, command);
                                        if (context.Operation.Config.CheckConcurrency)
                                        {
                                            // The expected count is the chunk's row count. For
                                            // example, ordinals 1000–1999 expect 1000 rows. The
                                            // check runs only when a WorkTable has been filled,
                                            // and the table is then cleared so the next chunk
                                            // starts empty.
                                            int expectedRows = context.StartOrdinal - context.EndOrdinal + 1;
                                            if (context.WorkTable != null && context.WorkTable.Rows.Count < expectedRows)
                                            {
                                                throw new DbBulkOperationConcurrencyException(context.WorkTable, context.RowIndex, context.EndOrdinal, context.StartOrdinal);
                                            }

                                            context.WorkTable = null;
                                        }
                                    }

                                    break;
                                    case BulkOperationActionType.Delete:
                                    {
                                        if (rebuildCommand)
                                        {
                                            BuildDeleteHeader(context, command);
                                        }

                                        BuildDeleteBody(context, command);
                                        BuildDeleteFooter(context, command);
                                        if (context.Operation.Config.CheckConcurrency)
                                        {
                                            int expectedRows = context.StartOrdinal - context.EndOrdinal + 1;
                                            if (context.WorkTable != null && context.WorkTable.Rows.Count < expectedRows)
                                            {
                                                throw new DbBulkOperationConcurrencyException(context.WorkTable, context.RowIndex, context.EndOrdinal, context.StartOrdinal);
                                            }

                                            context.WorkTable = null;
                                        }
                                    }

                                    break;
                                    case BulkOperationActionType.Merge:
                                    case BulkOperationActionType.Synchronize:
                                    {
                                        if (rebuildCommand)
                                        {
                                            BuildMergeHeader(context, command);
                                        }

                                        BuildMergeBody(context, command);
                                        BuildMergeFooter(context, command);
                                        if (context.Operation.Config.CheckConcurrency)
                                        {
                                            int expectedRows = context.StartOrdinal - context.EndOrdinal + 1;
                                            if (context.WorkTable != null && context.WorkTable.Rows.Count < expectedRows)
                                            {
                                                throw new DbBulkOperationConcurrencyException(context.WorkTable, context.RowIndex, context.EndOrdinal, context.StartOrdinal);
                                            }

                                            context.WorkTable = null;
                                        }
                                    }

                                    break;
                                    default:
                                    {
                                        throw new Exception("Unsupported Action");
                                    }
                                }

                                CompleteChunk(context);
                                // Position moves forward by a full BatchSize even after a short
                                // last chunk. That is harmless because the loop ends at that
                                // point.
                                position = position + context.BatchSize;
                                if (context.Operation.TransactionMode == InternalTransactionType.ByBatch)
                                {
                                    command.Transaction.Commit();
                                    ownsTransaction = false;
                                }

                                if (context.Kind == ActionKind.Bulk)
                                {
                                    // With a known count, readerBatch stays null and only position
                                    // < Count keeps the loop going. A reader source has a Count of
                                    // -1, so it continues until ReadTable returns no rows.
                                    hasMore = position < context.ColumnIndex.Count || readerBatch != null;
                                }
                                else
                                {
                                    hasMore = position < total;
                                }
                            }

                            CompleteBatch(context);
                        }

                        if (actionType == BulkOperationActionType.Synchronize)
                        {
                            SynchronizeAfter(context);
                        }

                        continue;
                    }

                    if (context.Kind == ActionKind.Bulk && actionType == BulkOperationActionType.DeleteFromQuery)
                    {
                        ExecuteDeleteFromQuery(context);
                    }
                    else if (context.Kind == ActionKind.Bulk && actionType == BulkOperationActionType.UpdateFromQuery)
                    {
                        ExecuteUpdateFromQuery(context);
                    }
                    else if (context.Kind == ActionKind.Command)
                    {
                        ExecuteRawCommand(context);
                    }
                    else if (context.Kind == ActionKind.Output)
                    {
                        PrepareTempTable(context);
                    }
                    else if (context.Kind == ActionKind.Query)
                    {
                        ExecuteQueryStep(context);
                    }
                    else if (context.Kind == ActionKind.Custom)
                    {
                        ExecuteSynchronizeStep(context);
                    }
                }

                // The Connection check skips a transaction that is already finished, since a
                // committed or rolled-back transaction reports a null Connection. ownsTransaction
                // is false after a ByBatch commit, so no second commit is attempted.
                if (ownsTransaction && transaction.Connection != null)
                {
                    transaction.Commit();
                    ownsTransaction = false;
                }

                return;
            }
            catch (System.Data.SqlClient.SqlException sqlException)
            {
                // Rollback failures are swallowed, so the caller sees the original SQL error
                // rather than one raised by the rollback.
                if (ownsTransaction && transaction.Connection != null)
                {
                    try
                    {
                        transaction.Rollback();
                    }
                    catch
                    {
                    }
                }

                // Three specific error numbers are rethrown as exceptions with a hint message and
                // the SQL error attached as the inner exception. Any other SQL error is rethrown
                // unchanged further down.
                if (sqlException.Number == -2)
                {
                    if (contexts[0].Operation.IsFromDbContext)
                    {
                        throw new Exception("A timeout error occured. Please increase the timeout globally: ctx.Database.CommandTimeout = 60; or BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = 60; or by operation: db.BulkSaveChanges(operation => operation.BatchTimeout = 60);", sqlException);
                    }
                    else
                    {
                        throw new Exception("A timeout error occured. Please increase the timeout globally: BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = 60; or by operation: bulkOperation.BatchTimeout = 60;", sqlException);
                    }
                }

                if (sqlException.Number == 8672)
                {
                    throw new Exception("An error occured because the primary key specified is not unique, you can set the property 'AllowDuplicateKeys' to true to allow duplicate key. See the inner exception for details.", sqlException);
                }

                if (sqlException.Number == 4186)
                {
                    throw new Exception("An error occurred because the OUTPUT clause cannot reference a column with a function (https://msdn.microsoft.com/en-us/library/cc645595.aspx). You can fix this issue by enabling the following option: BulkOperationManager.ForceSelectOutput = true;", sqlException);
                }

                if (first.Operation != null || first.Operation.UseLogDump)
                {
                    first.Operation.LogSqlError(sqlException);
                }

                // A bare throw keeps the original stack trace of the SQL error.
                throw;
            }
            catch (Exception exception)
            {
                foreach (BulkOperationContext context in contexts)
                {
                    // Reading Value forces the lazy list of column names to be built, if it was
                    // not built already.
                    if (context.LazyColumnNames.Value.Count > 0)
                    {
                        ResetOutputState(context);
                    }
                }

                if (ownsTransaction && transaction.Connection != null)
                {
                    try
                    {
                        transaction.Rollback();
                    }
                    catch
                    {
                    }
                }

                if (first.Operation != null || first.Operation.UseLogDump)
                {
                    first.Operation.LogException(exception);
                }

                throw;
            }
        }
    }

    /// <summary>
    /// This base version returns null. Execute uses the result's Connection straight away, so
    /// Execute depends on an override that returns a usable holder.
    /// </summary>
    public virtual ConnectionHolder CreateExecutionScope(BulkOperationContext context)
    {
        return null;
    }

    /// <summary>
    /// Runs two SqlCommandSet rounds on one connection and transaction. First come the chunked bulk
    /// commands with their result callbacks, then the Output commands, which are built only after
    /// the first round has run. Both casts require SQL Server connection and transaction types.
    /// </summary>
    public void ExecuteCommandSets(DbConnection connection, DbTransaction transaction, List<BulkOperationContext> contexts)
    {
        List<Tuple<DbCommand, Action<DataTable>>> commands = BuildCommandsWithCallbacks(connection, contexts);
        SqlCommandSet commandSet = new SqlCommandSet();
        commandSet.Connection = (System.Data.SqlClient.SqlConnection)connection;
        commandSet.Transaction = (System.Data.SqlClient.SqlTransaction)transaction;
        if (contexts.Count > 0)
        {
            // The timeout and logger are taken from the first context only, and an empty list
            // leaves the command set's defaults in place.
            commandSet.CommandTimeout = contexts[0].Operation.Config.CommandTimeout;
            if (contexts[0].Operation.Logger != null || contexts[0].Operation.UseLogDump)
            {
                commandSet.LogBulkOperation = contexts[0].Operation;
            }
        }

        foreach (Tuple<DbCommand, Action<DataTable>> item in commands)
        {
            commandSet.Add((System.Data.SqlClient.SqlCommand)item.Item1, item.Item2);
        }

        commandSet.Execute();
        // The output commands are built only after the first set has executed, so they are created
        // after the bulk writes have been sent.
        List<Tuple<DbCommand, Action<DataTable>>> outputCommands = BuildOutputCommands(connection, contexts);
        SqlCommandSet outputCommandSet = new SqlCommandSet();
        outputCommandSet.Connection = (System.Data.SqlClient.SqlConnection)connection;
        outputCommandSet.Transaction = (System.Data.SqlClient.SqlTransaction)transaction;
        if (contexts.Count > 0)
        {
            outputCommandSet.CommandTimeout = contexts[0].Operation.Config.CommandTimeout;
            if (contexts[0].Operation.Logger != null || contexts[0].Operation.UseLogDump)
            {
                outputCommandSet.LogBulkOperation = contexts[0].Operation;
            }
        }

        foreach (Tuple<DbCommand, Action<DataTable>> item in outputCommands)
        {
            outputCommandSet.Add((System.Data.SqlClient.SqlCommand)item.Item1, item.Item2);
        }

        outputCommandSet.Execute();
    }

    /// <summary>
    /// Forwards to RunActionsWithConnection, which runs only Query, Command and BulkRows contexts,
    /// unless the list is handed off as Parallel or Grouped.
    /// </summary>
    public void ExecuteSqlBulk(DbConnection connection, DbTransaction transaction, List<BulkOperationContext> contexts)
    {
        RunActionsWithConnection(connection, transaction, contexts);
    }

    /// <summary>
    /// Builds one command for each Custom context and sends them all as a single SqlCommandSet on
    /// the caller's connection and transaction.
    /// </summary>
    public void ExecuteCustomCommands(DbConnection connection, DbTransaction transaction, List<BulkOperationContext> contexts)
    {
        List<DbCommand> commands = BuildCustomCommands(contexts, connection);
        SqlCommandSet commandSet = new SqlCommandSet();
        commandSet.Connection = (System.Data.SqlClient.SqlConnection)connection;
        commandSet.Transaction = (System.Data.SqlClient.SqlTransaction)transaction;
        if (contexts.Count > 0)
        {
            commandSet.CommandTimeout = contexts[0].Operation.Config.CommandTimeout;
            if (contexts[0].Operation.Logger != null || contexts[0].Operation.UseLogDump)
            {
                commandSet.LogBulkOperation = contexts[0].Operation;
            }
        }

        foreach (DbCommand command in commands)
        {
            commandSet.Add((System.Data.SqlClient.SqlCommand)command);
        }

        commandSet.Execute();
    }

    /// <summary>
    /// Output contexts get commands with no callback, so their results are not passed back through
    /// On*Result.
    /// </summary>
    public List<Tuple<DbCommand, Action<DataTable>>> BuildOutputCommands(DbConnection connection, List<BulkOperationContext> contexts)
    {
        List<Tuple<DbCommand, Action<DataTable>>> commands = new List<Tuple<DbCommand, Action<DataTable>>>();
        foreach (BulkOperationContext context in contexts)
        {
            if (context.Kind != ActionKind.Output)
            {
                continue;
            }

            DbCommand command = connection.CreateCommand();
            context.Operation.Executor.Dialect.BuildOutputCommand(context, command);
            commands.Add(new Tuple<DbCommand, Action<DataTable>>(command, null));
        }

        return commands;
    }

    /// <summary>
    /// Splits each Bulk context into BatchSize slices and builds one header and body command per
    /// slice on the Dialect, with no footer. Non-Bulk contexts are skipped. A Count of 0 still
    /// produces one slice with ordinals 0 to -1.
    /// </summary>
    public List<Tuple<DbCommand, Action<DataTable>>> BuildCommandsWithCallbacks(DbConnection connection, List<BulkOperationContext> contexts)
    {
        List<Tuple<DbCommand, Action<DataTable>>> commands = new List<Tuple<DbCommand, Action<DataTable>>>();
        foreach (BulkOperationContext context in contexts)
        {
            if (context.Kind != ActionKind.Bulk)
            {
                continue;
            }

            int position = 0;
            int offset = 0;
            bool hasMore = true;
            while (hasMore)
            {
                // Each slice's ordinals are written to the shared context while its command is
                // built. The callbacks run only after every slice is built, so each one writes its
                // own slice's range back before it reads the result.
                context.RowIndex = context.ColumnIndex;
                int start = position;
                // Offset stays 0 here, so end is min(position + BatchSize, Count) - 1. For
                // example, 2500 rows in batches of 1000 give slices 0–999, 1000–1999 and
                // 2000–2499.
                int end = Math.Min(position + context.BatchSize, offset + context.RowIndex.Count) - 1;
                context.EndOrdinal = start;
                context.StartOrdinal = end;
                DbCommand command = connection.CreateCommand();
                Action<DataTable> callback = null;
                BulkOperation operation = context.Operation;
                if (operation.ActionType == BulkOperationActionType.Insert)
                {
                    operation.Executor.Dialect.BuildInsertHeader(context, command);
                    operation.Executor.Dialect.BuildInsertBody(context, command);
                    // Insert, Merge and Update get a callback only when auditing is on or output
                    // columns are configured. Otherwise the command is added with a null callback.
                    if (operation.CollectAudit || operation.Config.OutputColumns.Count > 0 && operation.ActionType != BulkOperationActionType.Delete)
                    {
                        callback = table => OnInsertResult(context, table);
                    }
                }
                else if (operation.ActionType == BulkOperationActionType.Merge)
                {
                    operation.Executor.Dialect.BuildMergeHeader(context, command);
                    operation.Executor.Dialect.BuildMergeBody(context, command);
                    if (operation.CollectAudit || operation.Config.OutputColumns.Count > 0 && operation.ActionType != BulkOperationActionType.Delete)
                    {
                        callback = table => OnMergeResult(context, table);
                    }
                }
                else if (operation.ActionType == BulkOperationActionType.Update)
                {
                    operation.Executor.Dialect.BuildUpdateHeader(context, command);
                    operation.Executor.Dialect.BuildUpdateBody(context, command);
                    if (operation.CollectAudit || operation.Config.OutputColumns.Count > 0 && operation.ActionType != BulkOperationActionType.Delete)
                    {
                        callback = table => OnUpdateResult(context, table);
                    }
                }
                else if (operation.ActionType == BulkOperationActionType.Delete)
                {
                    operation.Executor.Dialect.BuildDeleteHeader(context, command);
                    operation.Executor.Dialect.BuildDeleteBody(context, command);
                    // Delete also gets a callback when CheckConcurrency is on, so OnDeleteResult
                    // can compare the returned row count with the slice size.
                    if (operation.CollectAudit || operation.Config.CheckConcurrency)
                    {
                        callback = table => OnDeleteResult(context, table);
                    }
                }

                if (callback != null)
                {
                    Action<DataTable> onResult = callback;
                    // start and end are declared inside the loop, so each wrapper captures its own
                    // slice's ordinals. Declaring them outside the loop would make every callback
                    // see the last slice.
                    callback = table => { context.EndOrdinal = start; context.StartOrdinal = end; onResult(table); };
                }

                commands.Add(new Tuple<DbCommand, Action<DataTable>>(command, callback));
                position = position + context.BatchSize;
                hasMore = position < context.ColumnIndex.Count;
            }
        }

        return commands;
    }

    /// <summary>
    /// Sets the caller's connection and transaction, plus a new RetryingConnectionOpener, on each
    /// Query, Command and BulkRows context, then runs each one alone. Bulk, Output and Custom
    /// contexts are ignored here.
    /// </summary>
    public void RunActionsWithConnection(DbConnection connection, DbTransaction transaction, List<BulkOperationContext> contexts)
    {
        List<BulkOperationContext> actionsToRun = new List<BulkOperationContext>();
        foreach (BulkOperationContext context in contexts)
        {
            if (context.Kind == ActionKind.Parallel)
            {
                // TryRunParallel and TryRunGrouped look only at the first context of the whole
                // list. A Parallel or Grouped context further down runs its children only when the
                // first context has that same kind.
                if (context.Operation.Executor.Dialect.TryRunParallel(contexts))
                {
                    return;
                }
            }

            if (context.Kind == ActionKind.Grouped)
            {
                if (context.Operation.Executor.Dialect.TryRunGrouped(contexts))
                {
                    return;
                }
            }

            if (context.Kind == ActionKind.Query)
            {
                context.Transaction = transaction;
                context.Operation.Connection = connection;
                context.Metadata = new RetryingConnectionOpener(context.Operation);
                actionsToRun.Add(context);
            }

            if (context.Kind == ActionKind.Command)
            {
                context.Transaction = transaction;
                context.Operation.Connection = connection;
                context.Metadata = new RetryingConnectionOpener(context.Operation);
                actionsToRun.Add(context);
            }

            if (context.Kind != ActionKind.BulkRows)
            {
                continue;
            }

            context.Transaction = transaction;
            context.Operation.Connection = connection;
            context.Metadata = new RetryingConnectionOpener(context.Operation);
            actionsToRun.Add(context);
        }

        if (actionsToRun.Count > 0)
        {
            // Each action runs in its own Execute call. Execute first hands the context to
            // CreateExecutionScope and then replaces Metadata and Transaction with that scope's
            // values.
            actionsToRun.ForEach(RunSingleAction);
        }
    }

    /// <summary>
    /// Builds one command for each Custom context. The list follows context order and is what
    /// ExecuteCustomCommands sends.
    /// </summary>
    public List<DbCommand> BuildCustomCommands(List<BulkOperationContext> contexts, DbConnection connection)
    {
        List<DbCommand> commands = new List<DbCommand>();
        foreach (BulkOperationContext context in contexts)
        {
            if (context.Kind != ActionKind.Custom)
            {
                continue;
            }

            DbCommand command = connection.CreateCommand();
            command = BuildCustomCommand(context, command);
            commands.Add(command);
        }

        return commands;
    }

    /// <summary>
    /// The Parallel.ForEach body. Each parallel context runs its children as a separate Execute
    /// call.
    /// </summary>
    private void ExecuteChildren(BulkOperationContext context)
    {
        Execute(context.ChildContexts);
    }

    /// <summary>
    /// Applies an insert slice's result through the Dialect. It then replaces AuditEntries with a
    /// snapshot of everything audited so far and fires OperationCompleted. Both happen once per
    /// slice, not once per operation.
    /// </summary>
    private static void OnInsertResult(BulkOperationContext context, DataTable table)
    {
        BulkOperationExecutor dialect = context.Operation.Executor.Dialect;
        dialect.ApplyInsertResult(context, table);
        if (context.Operation.CollectAudit)
        {
            context.Operation.AuditEntries = context.Operation.AuditBag.ToList();
        }

        if (context.Operation.OperationCompleted != null)
        {
            context.Operation.OperationCompleted(context.Operation);
        }
    }

    /// <summary>
    /// Same sequence as OnInsertResult, but the result is applied through the merge hook.
    /// </summary>
    private static void OnMergeResult(BulkOperationContext context, DataTable table)
    {
        BulkOperationExecutor dialect = context.Operation.Executor.Dialect;
        dialect.ApplyMergeResult(context, table);
        if (context.Operation.CollectAudit)
        {
            context.Operation.AuditEntries = context.Operation.AuditBag.ToList();
        }

        if (context.Operation.OperationCompleted != null)
        {
            context.Operation.OperationCompleted(context.Operation);
        }
    }

    /// <summary>
    /// Applies an update slice's result, then checks concurrency against the size of the slice
    /// restored by the wrapper. For example, slice 0–999 with 998 returned rows throws.
    /// </summary>
    private static void OnUpdateResult(BulkOperationContext context, DataTable table)
    {
        BulkOperationExecutor dialect = context.Operation.Executor.Dialect;
        dialect.ApplyUpdateResult(context, table);
        if (context.Operation.Config.CheckConcurrency)
        {
            int expectedRows = context.StartOrdinal - context.EndOrdinal + 1;
            if (table.Rows.Count < expectedRows)
            {
                throw new DbBulkOperationConcurrencyException(table, context.RowIndex, context.EndOrdinal, context.StartOrdinal);
            }

            context.WorkTable = null;
        }

        if (context.Operation.CollectAudit)
        {
            context.Operation.AuditEntries = context.Operation.AuditBag.ToList();
        }

        if (context.Operation.OperationCompleted != null)
        {
            context.Operation.OperationCompleted(context.Operation);
        }
    }

    /// <summary>
    /// Applies a delete slice's result and makes the same row-count check as OnUpdateResult before
    /// recording audit entries and firing OperationCompleted.
    /// </summary>
    private static void OnDeleteResult(BulkOperationContext context, DataTable table)
    {
        BulkOperationExecutor dialect = context.Operation.Executor.Dialect;
        dialect.ApplyDeleteResult(context, table);
        if (context.Operation.Config.CheckConcurrency)
        {
            int expectedRows = context.StartOrdinal - context.EndOrdinal + 1;
            if (table.Rows.Count < expectedRows)
            {
                throw new DbBulkOperationConcurrencyException(table, context.RowIndex, context.EndOrdinal, context.StartOrdinal);
            }

            context.WorkTable = null;
        }

        if (context.Operation.CollectAudit)
        {
            context.Operation.AuditEntries = context.Operation.AuditBag.ToList();
        }

        if (context.Operation.OperationCompleted != null)
        {
            context.Operation.OperationCompleted(context.Operation);
        }
    }

    /// <summary>
    /// Runs one context through the Dialect's Execute. Afterwards only Command and BulkRows
    /// contexts record audit entries and fire OperationCompleted. Query contexts do neither here.
    /// </summary>
    private static void RunSingleAction(BulkOperationContext context)
    {
        BulkOperationExecutor dialect = context.Operation.Executor.Dialect;
        List<BulkOperationContext> single = new List<BulkOperationContext>();
        single.Add(context);
        dialect.Execute(single);
        if (context.Kind == ActionKind.Command || context.Kind == ActionKind.BulkRows)
        {
            if (context.Operation.CollectAudit)
            {
                context.Operation.AuditEntries = context.Operation.AuditBag.ToList();
            }

            if (context.Operation.OperationCompleted != null)
            {
                context.Operation.OperationCompleted(context.Operation);
            }
        }
    }
}
