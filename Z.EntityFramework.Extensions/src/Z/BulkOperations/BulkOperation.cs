/*
 * Runs one bulk database action (delete, insert, merge, synchronize or update) over a source of
 * rows, configured through the many fields of this partial class. The Bulk* methods store the
 * source and the action type and call Execute. Execute prepares the run in a fixed order: data
 * source, validations, connection and provider, table schema, column mappings, per-action column
 * rules, and a provider-specific batch size and timeout. Executor then builds the action contexts
 * and runs them. ExecuteFast takes a shorter path through the same steps, and the async variants
 * keep their cancellation token in a shared field before running the synchronous method on the
 * thread pool.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Runtime = System.Runtime.Caching;

namespace Z.BulkOperations
{
    /// <summary>Represents a BulkOperation.</summary>
    public partial class BulkOperation : IDisposable
    {
        #region Fields

        #region Advanced

        /// <summary>The cancellation token.</summary>
        private CancellationToken OperationCancellationToken;

        /// <summary>Gets or sets the audit entries.</summary>
        internal List<AuditEntry> _auditEntries;

        internal AuditModeType _auditMode;

        /// <summary>
        /// When true, Execute and ExecuteFast copy AuditBag into AuditEntries after the actions
        /// have run.
        /// </summary>
        internal bool CollectAudit;

        /// <summary>
        /// Picks at most one automatic mapping in Execute (ByName, ByOrdinal or ByIndexerName), and
        /// only when HasCustomKeys is false. ExecuteFast honors ByName alone.
        /// </summary>
        internal AutoMapType AutoMapMode;

        internal string ByNameText;

        internal string ByIndexerNameText;

        internal LambdaExpression ByNameExpression;

        internal LambdaExpression ByIndexerNameExpression;

        internal Func<string, object, object> ValueConverter;

        internal int DelayInterval;

        /// <summary>
        /// Requested batch size. Zero means the provider default chosen in Execute: for example 200
        /// on MySQL, 25 on SQLite and 10000 on SQL Server. The Firebird branch ignores this value.
        /// </summary>
        internal int BatchSize2;

        /// <summary>
        /// Command timeout in seconds. Zero lets Execute derive one from the connection, with a
        /// floor of 120, and lets ExecuteFast use the connection timeout, or 15 when there is no
        /// connection.
        /// </summary>
        internal int TimeOutSeconds;

        /// <summary>
        /// When true, Execute stops once the contexts are built. It stores them in ResultList and
        /// runs nothing against the database.
        /// </summary>
        internal bool ResultsOnly;

        /// <summary>
        /// Filled by Execute only when ResultsOnly is set. It holds the contexts that
        /// Executor.CreateActions returned.
        /// </summary>
        internal List<BulkOperationContext> ResultList;

        internal CaseSensitiveType CaseSensitivity;

        internal bool AllowFallback;

        private List<string> _columnPrimaryKeyNames;

        internal LambdaExpression _columnInputExpression;

        internal LambdaExpression _columnInputOutputExpression;

        internal LambdaExpression _columnOutputExpression;

        internal LambdaExpression _columnPrimaryKeyExpression;

        internal LambdaExpression _columnSynchronizeDeleteKeySubsetExpression;

        internal LambdaExpression _ignoreOnMergeInsertExpression;

        internal LambdaExpression _ignoreOnMergeUpdateExpression;

        internal LambdaExpression _ignoreOnSynchronizeInsertExpression;

        internal LambdaExpression _ignoreOnSynchronizeUpdateExpression;

        internal LambdaExpression _ignoreOnInsertExpression;

        internal LambdaExpression _ignoreOnUpdateExpression;

        internal LambdaExpression _mergeMatchedAndConditionExpression;

        internal LambdaExpression _mergeMatchedAndOneNotConditionExpression;

        internal LambdaExpression _coalesceOnMergeUpdateExpression;

        internal LambdaExpression _coalesceDestinationOnMergeUpdateExpression;

        internal List<BasicColumnMapping> ColumnMappings2;

        internal IEnumerable<ColumnMapping> MappedItems;

        internal IEnumerable<object> DataItems;

        internal bool _commandParameterAddRowIndex;

        internal string _commandParameterPrefix;

        internal string _commandParameterSuffix;

        /// <summary>
        /// Read by HasCompiledMapper. Recompile clears it, and Execute sets it at the end of
        /// preparation when _useCompile is true.
        /// </summary>
        internal bool IsCompiled;

        /// <summary>
        /// When true, Execute marks the operation compiled (IsCompiled) once a full preparation has
        /// finished.
        /// </summary>
        internal bool _useCompile;

        /// <summary>The connection instance</summary>
        internal DbConnection connection;

        internal Func<DbConnection> _connectionFactory;

        internal string _connectionName;

        internal string _connectionString;

        internal CustomProvider CustomProviderSettings;

        /// <summary>The data source</summary>
        internal object Source;

        private bool _debug;

        internal string _destinationTableName;

        /// <summary>
        /// When true, Execute converts boolean column values after the column lists are built. The
        /// flag is also passed to the license check.
        /// </summary>
        internal bool UseBooleanConversion;

        /// <summary>
        /// In the code shown, this flag is only passed to SamplingConfig.IsValid.
        /// </summary>
        public bool _isDapperPlus;

        /// <summary>
        /// In the code shown, this flag is only passed to SamplingConfig.IsValid.
        /// </summary>
        public bool _isLinqToSql;

        /// <summary>
        /// Forces a command timeout of zero, but only in the SQL Server branch of Execute and in
        /// ExecuteFast. Other providers keep the derived timeout.
        /// </summary>
        internal bool UseNoTimeout;

        internal bool KeepIdentity;

        internal bool IsParallel;

        internal bool IsTempTableRequired;

        internal bool IsTempTableCreated;

        internal bool UseTableLock;

        internal bool _includeJunctionTable;

        private bool _includeGraph;

        private Action<BulkOperation> _includeGraphOperationBuilder;

        private Dictionary<string, string> items;

        internal bool IgnoreNestedErrors;

        /// <summary>True when the operation was made for an Entity Framework context.</summary>
        internal bool IsFromDbContext;

        /// <summary>True to run again with the state prepared by an earlier run, skipping the preparation.</summary>
        internal bool UseDirectInsert;

        /// <summary>True when the operation writes the rows of a many-to-many link table.</summary>
        internal bool IsAssociationTable;

        private bool _onMergeUpdateUseCoalesce;

        #endregion

        #region Public

        /// <summary>Gets or sets the context factory.</summary>
        /// <value>The context factory.</value>
        public Func<System.Data.Entity.DbContext, System.Data.Entity.DbContext> ContextFactory;

        private bool? _forceUpdateUnmodifiedValues;

        public int _StreamSize;


        public object _postConfiguration;

        private bool isConfigured;

        /// <summary>
        /// Callback run after the actions and the audit copy in Execute. It does not run on an
        /// early return: empty source, ResultsOnly, or the compile stop.
        /// </summary>
        internal Action<BulkOperation> OperationCompleted;

        /// <summary>
        /// Callback run after preparation and just before the actions are built. It runs even when
        /// the preparation block is skipped, so it sees the settings and mappings in their final
        /// state.
        /// </summary>
        internal Action<BulkOperation> BeforeOperation;

        private Action<BulkOperation> _deleteFromQueryExecuted;

        internal string _mergeMatchedAndFormula;

        internal string _updateMatchedAndFormula;

        internal string _updatePrimaryKeyAndFormula;

        internal object CurrentItem;

        internal object TransformedData;

        internal bool IsNewEntry;

        internal object CompiledData;

        internal Expression CompiledExpression;

        internal Type ElementType;

        internal Action<string> Logger;

        /// <summary>
        /// Replaced with a new builder at the start of every run when UseSqlLogging is set, so it
        /// only ever holds the log of the latest run.
        /// </summary>
        internal StringBuilder _logDump;

        internal bool UseSqlLogging;

        internal bool _useOracleGlobalSequenceIndexTable;

        private bool _forceSelectOutput;

        internal int _parallelMinBatch;

        internal int _parallelMinRecord;

        /// <summary>
        /// When true, a streaming data source is loaded fully into memory before execution (see
        /// ConvertDataSourceToMemory).
        /// </summary>
        internal bool _useParallel;

        internal bool _allowDuplicateKeys;

        internal bool _allowUpdatePrimaryKeys;

        internal bool _insertIfNotExists;

        /// <summary>
        /// Kept as is when already set. Otherwise Execute resolves it from configuration, the
        /// connection string or the connection. The branch it lands on decides batch size and
        /// timeout.
        /// </summary>
        internal ProviderType Provider2;

        internal ResolutionType ConflictResolution;

        private int _rowsAffected;

        internal bool _autoTruncate;

        internal bool _hasColumnEncrypted;

        internal bool _insertKeepIdentity;

        internal bool _mergeKeepIdentity;

        internal bool _synchronizeKeepIdentity;

        internal bool _isReadOnly;

        internal SqlBulkCopyOptions? BulkCopyOptions;

        internal int _temporaryTableBatchByTable;

        internal int _temporaryTableInsertBatchSize;

        internal string _temporaryTableSchemaName;

        internal bool _usePermanentTable;

        internal string _temporaryTableName;

        internal bool _temporaryTablePersist;

        internal bool _temporaryTableIsMemory;

        /// <summary>
        /// The SQLite branch of Execute changes None to ByOperation when no transaction is set. The
        /// new value stays on the instance for later runs.
        /// </summary>
        internal InternalTransactionType TransactionMode;

        /// <summary>The transaction instance</summary>

        internal int _retryCount;

        internal TimeSpan _retryInterval;

        internal bool _unsafeMode;

        internal bool _validateAllSourceMapped;

        internal bool _validateAllDestinationMapped;

        /// <summary>The type of the operation.</summary>
        internal BulkOperationActionType ActionType;

        /// <summary>
        /// Built by CreateProvider. It creates the action contexts and executes them, and in the
        /// SQL Server branch its ReleaseResources is called during preparation.
        /// </summary>
        internal BulkOperationProviderBase Executor;

        #endregion

        #endregion

        #region Methods

        #region Execute

        /// <summary>Performs a bulk delete</summary>
        public virtual void BulkDelete()
        {
            // Only the action type is set here. Source keeps whatever an earlier call or
            // assignment left in it.
            ActionType = BulkOperationActionType.Delete;
            Execute();
        }

        /// <summary>Performs a bulk delete</summary>
        /// <param name="datasource">The datasource.</param>
        public virtual void BulkDelete(object datasource)
        {
            // Source is overwritten on every call, so an instance reused for several calls always
            // works on the datasource passed last.
            Source = datasource;
            BulkDelete();
        }

        /// <summary>Performs a bulk delete.</summary>
        /// <param name="datasource">The datasource.</param>
        /// <param name="dataRowState">State of the data row.</param>
        public virtual void BulkDelete(DataTable datasource, DataRowState dataRowState)
        {
            // Only the rows in the given state are kept, copied into a List<DataRow>. That list
            // becomes Source instead of the table itself.
            Source = SqlTypeMapper.GetRowsByState(datasource, dataRowState).ToList();

            BulkDelete();
        }

        /// <summary>
        /// Performs a bulk delete
        /// </summary>
        /// <returns>The asynchronous result.</returns>
        public virtual Task BulkDeleteAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // The token goes into a field shared by the whole instance. It stays there after the
            // task ends, so it also applies to later runs of this instance, and two concurrent
            // async calls overwrite each other's token.
            OperationCancellationToken = cancellationToken;
            // Task.Run uses the token only to avoid starting an already cancelled task. Inside,
            // Execute checks it once, just before the actions are built.
            return Task.Run(() => BulkDelete(), cancellationToken);
        }

        /// <summary>
        /// Performs a bulk delete
        /// </summary>
        /// <param name="datasource">The datasource.</param>
        /// <param name="cancellationToken">Token used to propagate notification that this operation should be canceled.</param>
        /// <returns>The asynchronous result.</returns>
        public virtual Task BulkDeleteAsync(object datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The token is stored before the task is queued, so Execute can see it when it runs on
            // the pool thread.
            OperationCancellationToken = cancellationToken;
            // The object overload replaces Source before delegating to the parameterless
            // BulkDelete.
            return Task.Run(() => BulkDelete(datasource), cancellationToken);
        }

        /// <summary>
        /// Performs a bulk delete
        /// </summary>
        /// <param name="datasource">The datasource.</param>
        /// <param name="dataRowState">State of the data row.</param>
        /// <param name="cancellationToken">Token used to propagate notification that this operation should be canceled.</param>
        /// <returns>The asynchronous result.</returns>
        public virtual Task BulkDeleteAsync(DataTable datasource, DataRowState dataRowState, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The same shared token field is used by every async wrapper in this class.
            OperationCancellationToken = cancellationToken;
            // The row-state filter runs on the pool thread, inside the task, not on the caller's
            // thread.
            return Task.Run(() => BulkDelete(datasource, dataRowState), cancellationToken);
        }

        /// <summary>Performs a bulk insert.</summary>
        public virtual void BulkInsert()
        {
            // An Insert that matches no rows still goes through full preparation unless the source
            // is empty, in which case Execute returns early.
            ActionType = BulkOperationActionType.Insert;
            Execute();
        }

        /// <summary>Performs a bulk insert.</summary>
        /// <param name="datasource">The datasource.</param>
        public virtual void BulkInsert(object datasource)
        {
            // A datasource that is already a DataTable comes here too when it is passed as object.
            // Execute's conversion code then decides how it is read.
            Source = datasource;
            BulkInsert();
        }

        /// <summary>Performs a bulk insert.</summary>
        /// <param name="datasource">The datasource.</param>
        /// <param name="dataRowState">State of the data row.</param>
        public virtual void BulkInsert(DataTable datasource, DataRowState dataRowState)
        {
            // With DataRowState.Added this sends only new rows, as BulkSaveChanges does with its
            // Added list.
            Source = SqlTypeMapper.GetRowsByState(datasource, dataRowState).ToList();

            BulkInsert();
        }

        /// <summary>
        /// Performs a bulk insert.
        /// </summary>
        /// <returns>The asynchronous result.</returns>
        public virtual Task BulkInsertAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // The token stored here is checked by Execute once, right before
            // Executor.CreateActions.
            OperationCancellationToken = cancellationToken;
            return Task.Run(() => BulkInsert(), cancellationToken);
        }

        /// <summary>
        /// Performs a bulk insert.
        /// </summary>
        /// <param name="datasource">The datasource.</param>
        /// <param name="cancellationToken">Token used to propagate notification that this operation should be canceled.</param>
        /// <returns>The asynchronous result.</returns>
        public virtual Task BulkInsertAsync(object datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The delegate captures datasource, so Source is assigned on the pool thread when the
            // task starts, not when this method returns.
            OperationCancellationToken = cancellationToken;
            return Task.Run(() => BulkInsert(datasource), cancellationToken);
        }

        /// <summary>
        /// Performs a bulk insert.
        /// </summary>
        /// <param name="datasource">The datasource.</param>
        /// <param name="dataRowState">State of the data row.</param>
        /// <param name="cancellationToken">Token used to propagate notification that this operation should be canceled.</param>
        /// <returns>The asynchronous result.</returns>
        public virtual Task BulkInsertAsync(DataTable datasource, DataRowState dataRowState, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Cancellation before the task starts makes the returned task cancelled without
            // touching Source.
            OperationCancellationToken = cancellationToken;
            return Task.Run(() => BulkInsert(datasource, dataRowState), cancellationToken);
        }

        /// <summary>Performs a Bulk merge.</summary>
        public virtual void BulkMerge()
        {
            // Merge goes through every per-action rule in Execute, including the merge ignore,
            // coalesce and matched-condition expressions.
            ActionType = BulkOperationActionType.Merge;
            Execute();
        }

        /// <summary>Performs a Bulk merge.</summary>
        /// <param name="datasource">The datasource.</param>
        public virtual void BulkMerge(object datasource)
        {
            // Replaces Source, then delegates so that ActionType is set to Merge.
            Source = datasource;
            BulkMerge();
        }

        /// <summary>Performs a Bulk merge.</summary>
        /// <param name="datasource">The datasource.</param>
        /// <param name="dataRowState">State of the data row.</param>
        public virtual void BulkMerge(DataTable datasource, DataRowState dataRowState)
        {
            // Filtering by state yields a List<DataRow>. Execute later turns row lists into a list
            // data source when needed.
            Source = SqlTypeMapper.GetRowsByState(datasource, dataRowState).ToList();

            BulkMerge();
        }

        /// <summary>
        /// Performs a Bulk merge.
        /// </summary>
        /// <returns>The asynchronous result.</returns>
        public virtual Task BulkMergeAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Same token handling as the other async wrappers: stored in the shared field, then
            // passed to Task.Run.
            OperationCancellationToken = cancellationToken;
            return Task.Run(() => BulkMerge(), cancellationToken);
        }

        /// <summary>
        /// Performs a Bulk merge.
        /// </summary>
        /// <param name="datasource">The datasource.</param>
        /// <param name="cancellationToken">Token used to propagate notification that this operation should be canceled.</param>
        /// <returns>The asynchronous result.</returns>
        public virtual Task BulkMergeAsync(object datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The merge runs on a pool thread, and the caller must await the task to see its
            // exceptions.
            OperationCancellationToken = cancellationToken;
            return Task.Run(() => BulkMerge(datasource), cancellationToken);
        }

        /// <summary>
        /// Performs a Bulk merge.
        /// </summary>
        /// <param name="datasource">The datasource.</param>
        /// <param name="dataRowState">State of the data row.</param>
        /// <param name="cancellationToken">Token used to propagate notification that this operation should be canceled.</param>
        /// <returns>The asynchronous result.</returns>
        public virtual Task BulkMergeAsync(DataTable datasource, DataRowState dataRowState, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The row-state filter and the merge both run inside the task.
            OperationCancellationToken = cancellationToken;
            return Task.Run(() => BulkMerge(datasource, dataRowState), cancellationToken);
        }

        /// <summary>Save changes into its data table source.</summary>
        /// <param name="dt">The dt.</param>
        public virtual void BulkSaveChanges(DataTable dt)
        {
            // All three row lists are taken before any operation runs, so the operations below do
            // not change which rows fall into each list.
            List<DataRow> dataRowAdded = SqlTypeMapper.GetRowsByState(dt, DataRowState.Added).ToList();
            List<DataRow> dataRowModified = SqlTypeMapper.GetRowsByState(dt, DataRowState.Modified).ToList();
            List<DataRow> dataRowRemoved = SqlTypeMapper.GetRowsByState(dt, DataRowState.Deleted).ToList();

            // Insert runs first, then update, then delete, each on this same instance. Each call
            // overwrites Source and ActionType, and an empty list skips its call. The object cast
            // selects the object overload, not the DataTable one.
            if (dataRowAdded.Count > 0)
                BulkInsert((object)dataRowAdded);

            if (dataRowModified.Count > 0)
                BulkUpdate((object)dataRowModified);

            if (dataRowRemoved.Count > 0)
                BulkDelete((object)dataRowRemoved);
        }

        /// <summary>Save changes into its data table source.</summary>
        /// <param name="dt">The dt.</param>
        /// <param name="cancellationToken">Token used to propagate notification that this operation should be canceled.</param>
        /// <returns>The asynchronous result.</returns>
        public virtual Task BulkSaveChangesAsync(DataTable dt, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The three operations run one after another inside a single task, and the token is
            // checked in each Execute.
            OperationCancellationToken = cancellationToken;
            return Task.Run(() => BulkSaveChanges(dt), cancellationToken);
        }

        /// <summary>Performs a bulk synchronize.</summary>
        public virtual void BulkSynchronize()
        {
            // Synchronize is the only action that Execute does not skip when the data source has
            // no rows.
            ActionType = BulkOperationActionType.Synchronize;
            Execute();
        }

        /// <summary>Performs a bulk synchronize.</summary>
        /// <param name="datasource">The datasource.</param>
        public virtual void BulkSynchronize(object datasource)
        {
            // Source is replaced even when it is empty, and Execute still runs for Synchronize.
            Source = datasource;
            BulkSynchronize();
        }

        /// <summary>
        /// Performs a bulk synchronize.
        /// </summary>
        /// <returns>The asynchronous result.</returns>
        public virtual Task BulkSynchronizeAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Stores the token and runs the synchronize on the thread pool.
            OperationCancellationToken = cancellationToken;
            return Task.Run(() => BulkSynchronize(), cancellationToken);
        }

        /// <summary>
        /// Performs a bulk synchronize.
        /// </summary>
        /// <param name="datasource">The datasource.</param>
        /// <param name="cancellationToken">Token used to propagate notification that this operation should be canceled.</param>
        /// <returns>The asynchronous result.</returns>
        public virtual Task BulkSynchronizeAsync(object datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The datasource is captured and assigned inside the task.
            OperationCancellationToken = cancellationToken;
            return Task.Run(() => BulkSynchronize(datasource), cancellationToken);
        }

        /// <summary>Performs a bulk update.</summary>
        public virtual void BulkUpdate()
        {
            // Update needs key columns. PrepareDestinationColumns finds them from the table when
            // none were mapped.
            ActionType = BulkOperationActionType.Update;
            Execute();
        }

        /// <summary>Performs a bulk update.</summary>
        /// <param name="datasource">The datasource.</param>
        public virtual void BulkUpdate(object datasource)
        {
            // Replaces Source, then delegates so that ActionType is set to Update.
            Source = datasource;
            BulkUpdate();
        }

        /// <summary>Performs a bulk update.</summary>
        /// <param name="datasource">The datasource.</param>
        /// <param name="dataRowState">State of the data row.</param>
        public virtual void BulkUpdate(DataTable datasource, DataRowState dataRowState)
        {
            // With DataRowState.Modified this sends the rows BulkSaveChanges would update.
            Source = SqlTypeMapper.GetRowsByState(datasource, dataRowState).ToList();

            BulkUpdate();
        }

        /// <summary>
        /// Performs a bulk update.
        /// </summary>
        /// <returns>The asynchronous result.</returns>
        public virtual Task BulkUpdateAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // The token in the shared field is checked once in Execute before the actions are
            // built.
            OperationCancellationToken = cancellationToken;
            return Task.Run(() => BulkUpdate(), cancellationToken);
        }

        /// <summary>
        /// Performs a bulk update.
        /// </summary>
        /// <param name="datasource">The datasource.</param>
        /// <param name="cancellationToken">Token used to propagate notification that this operation should be canceled.</param>
        /// <returns>The asynchronous result.</returns>
        public virtual Task BulkUpdateAsync(object datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The update runs on a pool thread, so callers see its exceptions only through the
            // returned task.
            OperationCancellationToken = cancellationToken;
            return Task.Run(() => BulkUpdate(datasource), cancellationToken);
        }

        /// <summary>
        /// Performs a bulk update.
        /// </summary>
        /// <param name="datasource">The datasource.</param>
        /// <param name="dataRowState">State of the data row.</param>
        /// <param name="cancellationToken">Token used to propagate notification that this operation should be canceled.</param>
        /// <returns>The asynchronous result.</returns>
        public virtual Task BulkUpdateAsync(DataTable datasource, DataRowState dataRowState, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The row-state filter and the update both run inside the task.
            OperationCancellationToken = cancellationToken;
            return Task.Run(() => BulkUpdate(datasource, dataRowState), cancellationToken);
        }

        /// <summary>Cache a Bulk Operation for better performance.</summary>
        /// <param name="key">The key.</param>
        /// <param name="operation">The operation.</param>
        public static void Cache(string key, BulkOperation operation)
        {
            // The entry is added with no expiration policy. Add does not replace an existing entry
            // with the same key and its result is ignored, so a duplicate key leaves the first
            // operation cached.
            BulkOperationManager.Cache.Add(new Runtime.CacheItem(key, operation), null);
        }

        /// <summary>Remove an existing Bulk Operation from the cache.</summary>
        /// <param name="key">The key.</param>
        public static void RemoveFromCache(string key)
        {
            // A key that is not present is ignored by the cache. The null argument is the region
            // name.
            BulkOperationManager.Cache.Remove(key, null);
        }

        /// <summary>Gets the existing aggregate from cache.</summary>
        /// <param name="key">The key.</param>
        /// <returns>The Bulk Operation.</returns>
        public static BulkOperation GetFromCache(string key)
        {
            // Shorthand for the generic overload with BulkOperation as the type.
            return GetFromCache<BulkOperation>(key);
        }

        /// <summary>Gets the existing aggregate from cache.</summary>
        /// <typeparam name="T">Bulk Operation Type.</typeparam>
        /// <param name="key">The key.</param>
        /// <returns>The Bulk Operation.</returns>
        public static T GetFromCache<T>(string key) where T : BulkOperation
        {
            // A missing key gives null and the cast passes it through. An entry of another
            // BulkOperation type throws InvalidCastException.
            return (T)BulkOperationManager.Cache[key];
        }

        #endregion

        #region Internal

        /// <summary>To recompile the static code-generation.</summary>
        public void Recompile()
        {
            // With IsCompiled cleared, HasCompiledMapper is false, so the next Execute that enters
            // the compile block calls CompileMapper again.
            IsCompiled = false;
        }

        /// <summary>Executes this bulk operation.</summary>
        internal void Execute()
        {
            // RowsAffected starts at -1 on every run. If the run returns early, for example on an
            // empty source, it keeps that value.
            RowsAffected = -1;

            // A new builder per run keeps log text from earlier runs out of this one.
            if (UseSqlLogging)
            {
                _logDump = new StringBuilder();
            }

            // When IsDirectInsertEnabled reports true, the whole preparation block is skipped and
            // the run goes straight to BeforeOperation using the fields and Config as they stand.
            if (!IsDirectInsertEnabled())
            {
                // The source must be wrapped in an iterator before the streaming checks below,
                // because they read Config.DataSource.
                InitializeContext();
                ValidateDataSourceNotNull();
                ConvertDataSourceToIterator();

                // A streaming source that is an IEnumerable<object> is turned into a list. Other
                // streaming sources are loaded into memory only when _useParallel is set, since
                // CanConvertToMemory is its negation.
                if (IsInMemoryObjectSource())
                {
                    ConvertEnumerableToMemory();
                }
                if (HasMemorySource() && !CanConvertToMemory())
                {
                    ConvertDataSourceToMemory();
                }
                // The empty check runs after any conversion, so it counts the materialized rows.
                // Returning here skips BeforeOperation and OperationCompleted.
                if (ShouldSkipExecution())
                {
                    return;
                }

                // Batch delay, size and timeout are checked before anything touches the connection
                // or schema.
                ValidateBatchDelayInterval();
                ValidateBatchSize();
                ValidateBatchTimeout();

                // The destination table name is resolved only when none was given, and it is
                // checked either way.
                if (!HasDestinationTableName())
                    ResolveDestinationTableName();

                ValidateDestinationTableName();

                // RequiresContextSetup always returns false in this class, so the three setup
                // calls never run here.
                if (RequiresContextSetup())
                {
                    SetupContext();
                    SetupContextMapping();
                    SetupContextOptions();
                }

                // These checks run before the provider is known, so they depend only on the
                // settings fields.
                ValidateAuditSettings();
                ValidateTemporaryTableSettings();
                ValidateBatchSettings();
                ValidateTransactionExclusive();

                // Parallel runs get extra checks on transactions and per-operation settings. The
                // default branch has nothing to check.
                if (IsParallelEnabled())
                {
                    ApplyCustomOperationOptions();
                }
                else
                {
                    ApplyDefaultOperationOptions();
                }

                ValidateConnectionNotNull();
                ValidateExclusiveConnection();

                // Connection creation is validated only when parallel is used.
                if (IsParallelUsed())
                {
                    ValidateConnectionCreation();
                }

                // A named connection string is validated and loaded first. A provider named in
                // configuration is taken from it only when one is present.
                if (HasConnectionStringName())
                {
                    ValidateConnectionName();
                    LoadConnectionString();
                    if (HasConnectionProvider())
                    {
                        ResolveProviderFromConfiguration();
                    }
                }

                // An existing connection is checked for being open before the provider is resolved
                // from it.
                if (HasConnection())
                {
                    ValidateConnectionOpen();
                }

                // An explicit provider is kept as is. Otherwise the provider comes from the
                // connection string when one exists, and from the connection itself when
                // it does not.
                if (!HasProvider())
                {
                    if (HasConnectionString())
                    {
                        ResolveProviderFromConnectionString();
                    }
                    else
                    {
                        ResolveProviderFromConnection();
                    }
                }

                // The provider is known at this point, so Executor can be built and the table name
                // normalized for it.
                CreateProvider();
                NormalizeDestinationTableName();
                LoadSchemaTableKey();

                // On a cache miss the schema is loaded from the database and then stored, so later
                // runs can take the cached branch.
                if (IsInformationSchemaCached())
                {
                    GetCachedInformationSchema();
                }
                else
                {
                    LoadInformationSchema();
                    CacheInformationSchema();
                }

                // Mappings are built and classified first. The resolution steps below then run
                // only for the kinds of mapping present, in the order expressions, ordinals,
                // names, constants, value factories, and then the three mapping-by kinds.
                BuildColumnMappings();
                ClassifyColumnMappings();

                if (HasColumnMappings())
                {
                    if (HasExpressionColumns())
                    {
                        ResolveExpressionColumns();
                    }

                    if (HasOrdinalColumns())
                    {
                        // Source ordinals are checked only when the source is a table or a reader.
                        // Other sources go straight to ordinal resolution.
                        if (IsTableOrReaderSource())
                        {
                            ValidateSourceOrdinals();
                        }
                        ResolveOrdinalColumns();
                    }

                    if (HasNameColumns())
                    {
                        ResolveColumnNames();
                    }

                    if (HasConstantColumns())
                    {
                        ResolveConstantColumns();
                    }

                    if (HasValueFactoryColumns())
                    {
                        ResolveValueFactoryColumns();
                    }

                    if (HasMappingByExpressions())
                    {
                        ResolveMappingByExpressions();
                    }

                    if (HasMappingByOrdinal())
                    {
                        // Destination ordinals are validated before they are used to resolve
                        // mappings by ordinal.
                        ValidateDestinationOrdinals();
                        ResolveMappingByOrdinal();
                    }

                    if (HasMappingByName())
                    {
                        ResolveMappingByName();
                    }
                }

                // The column expressions are applied after the mappings: input, input-output,
                // output, primary key, then synchronize delete-key subset.
                if (HasColumnInputExpression())
                {
                    ResolveInputColumns();
                }

                if (HasColumnInputOutputExpression())
                {
                    ResolveColumnExpressions();
                }

                if (HasColumnOutputExpression())
                {
                    ResolveOutputColumns();
                }

                if (HasColumnPrimaryKeyExpression())
                {
                    ResolvePrimaryKeys();
                }

                if (HasColumnSynchronizeDeleteKeySubsetExpression())
                {
                    ResolveSynchronizeDeleteKeys();
                }

                // Key names given as strings are resolved after any primary-key expression has
                // been applied.
                if (ColumnPrimaryKeyNames != null && ColumnPrimaryKeyNames.Count > 0)
                {
                    ResolvePrimaryKeyColumns();
                }

                // Source names, destination mappings and destination uniqueness are all checked
                // before any automatic mapping is added.
                ValidateSourceNameMappings();
                ValidateDestinationMappings();
                ValidateUniqueDestinations();

                // Automatic mapping runs only without custom keys. AutoMapMode holds one value, so
                // at most one of the three branches runs.
                if (!HasCustomKeys())
                {
                    if (IsMappedByName())
                    {
                        MapByName();
                    }
                    else if (IsMappedByOrdinal())
                    {
                        MapByOrdinal();
                    }
                    else if (IsMappedByIndexer())
                    {
                        MapByIndexerName();
                    }
                }

                // Each expression below is applied only when set, and each adjusts the column
                // mappings for one action: merge match conditions, insert and update ignores,
                // merge and synchronize ignores, and merge update coalescing.
                if (HasMergeMatchedAndConditionExpression())
                {
                    ApplyMergeMatchedAndConditionExpression();
                }

                if (HasMergeMatchedAndOneNotConditionExpression())
                {
                    ApplyMergeMatchedAndOneNotConditionExpression();
                }

                if (HasIgnoreOnInsertExpression())
                {
                    ApplyIgnoreOnInsertExpression();
                }

                if (HasIgnoreOnUpdateExpression())
                {
                    ApplyIgnoreOnUpdateExpression();
                }

                if (HasIgnoreOnMergeInsertExpression())
                {
                    ApplyIgnoreOnMergeInsertExpression();
                }

                // A merge-update ignore expression is handled by MarkMatchedColumns, not by an
                // Apply method like the others.
                if (HasIgnoreOnMergeUpdateExpression())
                {
                    MarkMatchedColumns();
                }

                if (HasIgnoreOnSynchronizeInsertExpression())
                {
                    ApplyIgnoreOnSynchronizeInsertExpression();
                }

                if (HasIgnoreOnSynchronizeUpdateExpression())
                {
                    ApplyIgnoreOnSynchronizeUpdateExpression();
                }

                if (HasCoalesceOnMergeUpdateExpression())
                {
                    ApplyCoalesceOnMergeUpdateExpression();
                }

                if (HasCoalesceDestinationOnMergeUpdateExpression())
                {
                    ApplyCoalesceDestinationOnMergeUpdateExpression();
                }

                // IsCompilationRequired is always false in this class, so this block runs only
                // when UseCompile is true. Even then ApplyCompiledMapper and the stop check are
                // not reached.
                bool compilationRequired = IsCompilationRequired();

                if (compilationRequired || UseCompile)
                {
                    // TryLoadCompiledMapper returns false here, so an uncompiled operation always
                    // reaches CompileMapper.
                    if (!HasCompiledMapper())
                    {
                        if (!TryLoadCompiledMapper())
                            CompileMapper();
                    }

                    if (compilationRequired)
                    {
                        ApplyCompiledMapper();
                        if (!ShouldContinueAfterCompile())
                        {
                            return;
                        }
                    }
                }

                // The column lists are built in dependency order: destination keys first, then
                // update, input and insert columns, audit columns, identity, truncation, and
                // output columns last.
                ValidateSourceMapped();
                PrepareDestinationColumns();
                CollectKeyColumns();
                CollectUpdateColumns();
                PartitionInputColumns();
                CollectInsertColumns();
                BuildInsertAuditColumns();
                BuildDeleteAuditColumns();
                AddIdentityColumns();
                ApplyAutoTruncate();
                ApplyOutputColumns();

                if (UseBooleanConversion)
                {
                    ConvertBooleanColumnValues();
                }

                // When TimeOutSeconds is zero, the connection timeout is used only if it exceeds
                // 120. A connection timeout of 30 gives 120 and one of 300 gives 300, while an
                // explicit TimeOutSeconds of 45 gives 45.
                Config.CommandTimeout = TimeOutSeconds == 0 ? connection != null && connection.ConnectionTimeout > 120 ? connection.ConnectionTimeout : 120 : TimeOutSeconds;
                // The bulk copy timeout is fixed, whatever TimeOutSeconds says.
                Config.BulkCopyTimeout = 100000;

                // Each provider family gets its own default batch size when BatchSize2 is zero. A
                // provider not listed keeps whatever Config.BatchSize already holds.
                if (Provider2 == ProviderType.MySql || Provider2 == ProviderType.MySqlDevArt)
                {
                    Config.BatchSize = BatchSize2 == 0 ? 200 : BatchSize2;
                }
                else if (Provider2 == ProviderType.SQLite || Provider2 == ProviderType.SQLiteMicrosoft)
                {
                    Config.BatchSize = BatchSize2 == 0 ? 25 : BatchSize2;

                    // SQLite with no transaction and no transaction mode is switched to one
                    // transaction per operation.
                    if (Transaction == null && TransactionMode == InternalTransactionType.None)
                    {
                        TransactionMode = InternalTransactionType.ByOperation;
                    }
                }
                else if (Provider2 == ProviderType.SqlServer || Provider2 == ProviderType.GlimpseSqlServer || Provider2 == ProviderType.HibernatingRhinosAppenderSqlServer)
                {
                    // Only this family honors UseNoTimeout in Execute. It overrides the derived
                    // timeout with zero.
                    if (UseNoTimeout)
                    {
                        Config.CommandTimeout = 0;
                    }

                    Config.BatchSize = BatchSize2 == 0 ? 10000 : BatchSize2;

                    // The audit options are checked again here, now that the output columns exist.
                    if (HasSqlBulkCopyOptions())
                    {
                        ValidateAuditOptions();
                    }

                    Executor.ReleaseResources();
                }
                else if (Provider2 == ProviderType.SqlServerCompact)
                {
                    // SQL Server Compact always runs with no command timeout, even when
                    // TimeOutSeconds is set.
                    Config.BatchSize = BatchSize2 == 0 ? 10000 : BatchSize2;
                    Config.CommandTimeout = 0;

                    ValidateParallelSynchronize();

                    // A unique index and ordinal mappings are set up for every action except None.
                    if (ActionType != BulkOperationActionType.None)
                    {
                        FindUniqueIndex();
                        AssignOrdinalMappings();
                    }
                }
                else if (Provider2 == ProviderType.PostgreSql || Provider2 == ProviderType.PostgreSqlDevArt)
                {
                    Config.BatchSize = BatchSize2 == 0 ? 10000 : BatchSize2;
                }
                else if (Provider2 == ProviderType.Oracle || Provider2 == ProviderType.OracleManaged || Provider2 == ProviderType.OracleDevArt || Provider2 == ProviderType.HibernatingRhinosAppenderOracle || Provider2 == ProviderType.HibernatingRhinosAppenderOracleDevArt || Provider2 == ProviderType.HibernatingRhinosAppenderOracleManaged)
                {
                    // Oracle defaults to 2000 rows for None and Delete and to 200 for the other
                    // actions, when BatchSize2 is zero.
                    if (ActionType == BulkOperationActionType.None || ActionType == BulkOperationActionType.Delete)
                    {
                        Config.BatchSize = BatchSize2 == 0 ? 2000 : BatchSize2;
                    }
                    else
                    {
                        Config.BatchSize = BatchSize2 == 0 ? 200 : BatchSize2;
                    }
                }
                else if (Provider2 == ProviderType.Firebird)
                {
                    // Firebird ignores BatchSize2. It sends one row per batch when auditing or
                    // output columns are used, and 125 rows otherwise.
                    Config.BatchSize = UseAudit || Config.OutputColumns.Count > 0 ? 1 : 125;
                }
                else if (Provider2 == ProviderType.Effort)
                {
                    // The Effort provider is given no batch limit.
                    Config.BatchSize = Int32.MaxValue;
                }
                else if (Provider2 == ProviderType.EFCoreInMemory)
                {
                    // The EF Core in-memory provider is also given no batch limit.
                    Config.BatchSize = Int32.MaxValue;
                }

                // The check runs after all preparation and before BeforeOperation, so a failure
                // leaves no action built or run.
                if (!SamplingConfig.IsValid(Provider2, UseBooleanConversion, _isDapperPlus, _isLinqToSql))
                {
                    throw new Exception("Invalid License.");
                }

                // Marking the operation compiled here makes HasCompiledMapper true on later runs,
                // until Recompile clears it.
                if (_useCompile)
                {
                    IsCompiled = true;
                }
            }

            // This runs on both the prepared and the direct-insert paths.
            if (BeforeOperation != null)
            {
                BeforeOperation(this);
            }

            // Diagnostics are built only when Debug1 is true, after preparation and before
            // cancellation is checked.
            if (Debug1)
            {
                BuildIteratorDiagnostics();
            }

            // This is the only cancellation check in Execute. A token cancelled after this point
            // does not stop the actions.
            OperationCancellationToken.ThrowIfCancellationRequested();

            // When SamplingGate.ShouldSample returns true for the provider, the run stops with a
            // general error that carries the license name and key.
            if (SamplingGate.ShouldSample(Provider2))
                throw new Exception(string.Format("Error: 0013: Oops! A general error has occurred. Please report the issue including the stack trace to our support team: support@bulkvendor.example. LicenseName:{0}; LicenseKey:{1}", SamplingConfig.LicenseName, SamplingConfig.LicenseKey));

            List<BulkOperationContext> contexts = Executor.CreateActions();

            // With ResultsOnly, the built contexts are handed back through ResultList and nothing
            // is executed. Audit and OperationCompleted are skipped too.
            if (ResultsOnly)
            {
                ResultList = contexts;
                return;
            }

            // Read-only columns are unlocked only for the execution of the actions and restored
            // right after.
            UnlockReadOnlyColumns();
            Executor.ExecuteActions(contexts);
            RestoreReadOnlyColumns();

            // The audit bag is copied into a new list, so later changes to the bag do not affect
            // AuditEntries.
            if (CollectAudit)
                AuditEntries = AuditBag.ToList();

            if (OperationCompleted != null)
                OperationCompleted(this);
        }

        /// <summary>
        /// A shorter run that skips the null-source check, the empty-source return, the audit,
        /// temporary-table and batch validations, the ordinal, constant and value-factory mappings,
        /// and the per-action expressions. It uses one batch size for every provider and never
        /// stops for ResultsOnly or cancellation.
        /// </summary>
        internal void ExecuteFast()
        {
            RowsAffected = -1;

            if (UseSqlLogging)
            {
                _logDump = new StringBuilder();
            }

            // Unlike Execute, there is no null check on the source and no return on an empty
            // source.
            InitializeContext();
            ConvertDataSourceToIterator();

            ValidateBatchDelayInterval();
            ValidateBatchSize();
            ValidateBatchTimeout();

            if (!HasDestinationTableName())
                ResolveDestinationTableName();

            ValidateDestinationTableName();
            // The transaction check still runs, because it comes before the parallel checks just
            // as in Execute.
            ValidateTransactionExclusive();

            if (IsParallelEnabled())
            {
                ApplyCustomOperationOptions();
            }
            else
            {
                ApplyDefaultOperationOptions();
            }

            ValidateConnectionNotNull();
            ValidateExclusiveConnection();

            if (IsParallelUsed())
            {
                ValidateConnectionCreation();
            }

            if (HasConnectionStringName())
            {
                ValidateConnectionName();
                LoadConnectionString();
                if (HasConnectionProvider())
                {
                    ResolveProviderFromConfiguration();
                }
            }

            if (HasConnection())
            {
                ValidateConnectionOpen();
            }

            // The provider is resolved in the same order as in Execute: explicit first, then
            // connection string, then connection.
            if (!HasProvider())
            {
                if (HasConnectionString())
                {
                    ResolveProviderFromConnectionString();
                }
                else
                {
                    ResolveProviderFromConnection();
                }
            }

            CreateProvider();
            NormalizeDestinationTableName();
            LoadSchemaTableKey();

            if (IsInformationSchemaCached())
            {
                GetCachedInformationSchema();
            }
            else
            {
                LoadInformationSchema();
                CacheInformationSchema();
            }

            // Only expression, name and mapping-by mappings are resolved here. Ordinal, constant
            // and value-factory columns are not handled on this path.
            BuildColumnMappings();
            ClassifyColumnMappings();

            if (HasColumnMappings())
            {
                if (HasExpressionColumns())
                {
                    ResolveExpressionColumns();
                }

                if (HasNameColumns())
                {
                    ResolveColumnNames();
                }

                if (HasMappingByExpressions())
                {
                    ResolveMappingByExpressions();
                }

                if (HasMappingByName())
                {
                    ResolveMappingByName();
                }
            }

            if (HasColumnInputExpression())
            {
                ResolveInputColumns();
            }

            if (HasColumnPrimaryKeyExpression())
            {
                ResolvePrimaryKeys();
            }

            ValidateSourceNameMappings();
            ValidateDestinationMappings();
            ValidateUniqueDestinations();

            // Only ByName automatic mapping is applied here. ByOrdinal and ByIndexerName are
            // ignored.
            if (!HasCustomKeys() && IsMappedByName())
            {
                MapByName();
            }

            // IsCompilationRequired is false in this class, so this block does not run here.
            if (IsCompilationRequired())
            {
                if (!HasCompiledMapper())
                {
                    if (!TryLoadCompiledMapper())
                        CompileMapper();
                }

                ApplyCompiledMapper();
                if (!ShouldContinueAfterCompile())
                {
                    return;
                }
            }

            // Only key and update columns are collected, so an action that needs insert or output
            // columns must use Execute.
            CollectKeyColumns();
            CollectUpdateColumns();

            // Every provider gets 10000 rows per batch when BatchSize2 is zero.
            Config.BatchSize = BatchSize2 == 0 ? 10000 : BatchSize2;
            // Unlike Execute there is no floor of 120: a connection timeout of 30 gives 30, and no
            // connection gives 15.
            Config.CommandTimeout = TimeOutSeconds == 0 ? connection != null ? connection.ConnectionTimeout : 15 : TimeOutSeconds;

            if (UseNoTimeout)
            {
                Config.CommandTimeout = 0;
            }

            // As in Execute, an invalid license stops the operation before any action is built.
            if (!SamplingConfig.IsValid(Provider2, UseBooleanConversion, _isDapperPlus, _isLinqToSql))
            {
                throw new Exception("Invalid License.");
            }

            if (BeforeOperation != null)
            {
                BeforeOperation(this);
            }

            // The contexts are always executed here. ResultsOnly is not consulted.
            List<BulkOperationContext> contexts = Executor.CreateActions();

            Executor.ExecuteActions(contexts);

            if (CollectAudit)
                AuditEntries = AuditBag.ToList();

            if (OperationCompleted != null)
            {
                BulkOperationExecuted(this);
            }
        }

        /// <summary>
        /// An empty source stops the run for every action except Synchronize.
        /// </summary>
        private bool ShouldSkipExecution()
        {
            return Config.DataSource.Count == 0 && ActionType != BulkOperationActionType.Synchronize;
        }

        private bool IsInMemoryObjectSource()
        {
            // Only a streaming source that is an IEnumerable<object> is turned into a list without
            // parallel mode. Other streaming sources wait for ConvertDataSourceToMemory.
            return Config.DataSource.IsStreaming && Source is IEnumerable<object>;
        }

        private bool HasMemorySource()
        {
            return Config.DataSource.IsStreaming;
        }

        private bool CanConvertToMemory()
        {
            // Inverted by its caller: the memory conversion runs only when _useParallel is set.
            return !_useParallel;
        }

        private void ConvertEnumerableToMemory()
        {
            // Every failure, including the unsupported-type exception thrown below, is caught and
            // rethrown wrapped with this method's message and the original as inner exception.
            bool converted = false;
            Exception error = null;

            try
            {
                // DataRow is checked first because a DataRow sequence also matches
                // IEnumerable<object> through covariance, and it needs the row-based list source.
                if (Source is IEnumerable<DataRow>)
                {
                    Config.DataSource = ListDataSource.CreateFromRows(((IEnumerable<DataRow>)Source).ToList());
                }
                else if (Source is IEnumerable<object>)
                {
                    Config.DataSource = ListDataSource.CreateFromList<object>(((IEnumerable<object>)Source).ToList());
                }
                else
                {
                    throw new Exception("Unsupported DataSource Type. The DataSource cannot be converted to a Memory DataSource.");
                }

                // This is reached only when a list source was built. Any exception skips it, so
                // the check below rethrows.
                converted = true;
            }
            catch (Exception ex)
            {
                error = ex;
            }

            if (!converted)
            {
                throw new Exception("An error occured while converting the IEnumerable DataSource to a List. Enumerable are not supported yet unless it can be converted to a list. See the inner exception for details.", error);
            }
        }

        private void ConvertDataSourceToMemory()
        {
            bool converted = false;
            Exception error = null;

            try
            {
                // A reader is read fully into a DataTable, so all its rows are held in memory
                // before the run starts.
                if (Source is IDataReader)
                {
                    DataTable dt = new DataTable();
                    dt.Load((IDataReader)Source);

                    Config.DataSource = new DataTableSource(dt);
                }
                else if (Source is IEnumerable<DataRow>)
                {
                    // DataRow sequences are checked before the general IEnumerable branch so that
                    // they get the row-based list source.
                    Config.DataSource = ListDataSource.CreateFromRows(((IEnumerable<DataRow>)Source).ToList());
                }
                else if (Source is IEnumerable)
                {
                    // The sequence is cast to IEnumerable<object>. If the cast or the enumeration
                    // fails, the exception is wrapped below.
                    Config.DataSource = ListDataSource.CreateFromList<object>(((IEnumerable<object>)Source).ToList());
                }
                else
                {
                    throw new Exception("Unsupported DataSource Type. The DataSource cannot be converted to a Memory DataSource.");
                }

                converted = true;
            }
            catch (Exception ex)
            {
                error = ex;
            }

            // Any failure is rethrown with a message that points to parallel or limited
            // temporary-table runs, and the original as inner exception.
            if (!converted)
            {
                throw new Exception("An error occured while converting the DataSource to a Memory DataSource. A Memory DataSource is required when using parallel operation or limiting the temporary table size. See the inner exception for details.", error);
            }
        }

        /// <summary>
        /// Any custom property mapping, or a column input (or input-output) expression, disables
        /// automatic mapping in Execute and ExecuteFast.
        /// </summary>
        private bool HasCustomKeys()
        {
            return Config.CustomPropertyMappings.Count > 0 || HasColumnInputExpression() || HasColumnInputOutputExpression();
        }

        private bool IsMappedByIndexer()
        {
            // True only for ByIndexerName, which Execute maps through MapByIndexerName.
            return AutoMapMode == AutoMapType.ByIndexerName;
        }

        private bool IsMappedByName()
        {
            // True only for ByName, the one mode that both Execute and ExecuteFast honor.
            return AutoMapMode == AutoMapType.ByName;
        }

        private bool IsMappedByOrdinal()
        {
            // True only for ByOrdinal, which Execute maps through MapByOrdinal.
            return AutoMapMode == AutoMapType.ByOrdinal;
        }

        private void ValidateAuditSettings()
        {
            // SqlBulkCopyOptions cannot be combined with auditing; the output columns are checked
            // again once the mappings are resolved.
            if (HasSqlBulkCopyOptions())
            {
                ValidateAuditOptions();
            }
        }

        private void ValidateTemporaryTableSettings()
        {
            // The batch-by-table, insert batch size and minimum record settings for temporary
            // tables are checked together, before any connection work.
            ValidateTemporaryTableBatchByTable();
            ValidateTemporaryTableInsertBatchSize();
            ValidateTemporaryTableMinRecord();
        }

        private void ValidateBatchSettings()
        {
            // The parallel batch-by-task, minimum batch and minimum record settings are checked
            // together.
            ValidateParallelBatchByTask();
            ValidateParallelMinBatch();
            ValidateParallelMinRecord();
        }

        private void ApplyCustomOperationOptions()
        {
            // Runs only for parallel runs: transaction settings first, then per-operation
            // settings.
            ValidateParallelTransaction();
            ValidateParallelByOperation();
        }

        private void ApplyDefaultOperationOptions()
        {
            // A run that is not parallel has no further option to check.
        }

        /// <summary>
        /// The actions that match rows (every action but a plain insert) need primary keys: the
        /// table's key columns, or else its identity column, unless keys were mapped.
        /// </summary>
        private void PrepareDestinationColumns()
        {
            ValidateDestinationMapped();

            // Keys are looked up only when the action is not a plain insert and no keys were
            // given. The identity column is tried only if no primary key columns matched.
            if (ShouldSkipInsert() && !HasPrimaryKeys())
            {
                if (!MatchPrimaryKeyColumns())
                {
                    MatchIdentityColumn();
                }

                // A missing key is reported only when ShouldValidateOutput says so. Otherwise the
                // run goes on without keys.
                if (ShouldValidateOutput())
                {
                    ValidatePrimaryKeyFound();
                }
            }
        }

        // A bare BulkOperation has no context to set up.
        private bool RequiresContextSetup()
        {
            return false;
        }

        /// <summary>
        /// Empty here: RequiresContextSetup returns false, so Execute never calls it.
        /// </summary>
        private void SetupContext()
        {
        }

        /// <summary>
        /// Empty here for the same reason as SetupContext.
        /// </summary>
        private void SetupContextMapping()
        {
        }

        /// <summary>
        /// Empty here for the same reason as SetupContext.
        /// </summary>
        private void SetupContextOptions()
        {
        }

        // No compiled mapper is kept: the mappings are resolved on every run.
        private bool IsCompilationRequired()
        {
            return false;
        }

        private bool HasCompiledMapper()
        {
            // Reports the IsCompiled flag, which Execute sets and Recompile clears.
            return IsCompiled;
        }

        private bool TryLoadCompiledMapper()
        {
            // Always false, so the compile block falls through to CompileMapper.
            return false;
        }

        /// <summary>
        /// Empty here, so compiling changes no state in this class.
        /// </summary>
        private void CompileMapper()
        {
        }

        /// <summary>
        /// Empty here, and never reached because IsCompilationRequired is false.
        /// </summary>
        private void ApplyCompiledMapper()
        {
        }

        private bool ShouldContinueAfterCompile()
        {
            // Always true, so neither Execute nor ExecuteFast stops after the compile step.
            return true;
        }

        #endregion

        #endregion
    }
}
