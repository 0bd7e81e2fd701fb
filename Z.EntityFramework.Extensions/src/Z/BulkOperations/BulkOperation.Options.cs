using System;
using System.Data.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Linq.Mapping;
using System.Data.SqlClient;
using System.Linq.Expressions;
using System.Text;
using Z.EntityFramework.Extensions;

namespace Z.BulkOperations
{
    #region BulkOperation

    /// <summary>
    ///     Represents the options and hooks of a bulk operation.
    /// </summary>
    public partial class BulkOperation : IDisposable
    {
        #region Constructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="BulkOperation" /> class.
        /// </summary>
        public BulkOperation()
        {
            if (BulkOperationManager.BulkOperationBuilder != null)
            {
                // The global builder runs on every new instance before any caller code. Values it
                // sets act as defaults that object initializers and later assignments override.
                BulkOperationManager.BulkOperationBuilder(this);
            }
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="BulkOperation" /> class.
        /// </summary>
        /// <param name="connection">The connection.</param>
        public BulkOperation(DbConnection connection)
        {
            if (BulkOperationManager.BulkOperationBuilder != null)
            {
                // The builder runs before the connection is assigned below. It therefore sees a
                // null Connection, and any connection it sets is replaced by the argument, even
                // when that argument is null.
                BulkOperationManager.BulkOperationBuilder(this);
            }

            // This writes the field directly, so an override of the virtual Connection property is
            // not called during construction.
            this.connection = connection;
        }

        #endregion

        #region Private

        #region Method

        private void RunBulkDelete()
        {
            BulkDelete();
        }

        private void RunBulkInsert()
        {
            BulkInsert();
        }

        private void RunBulkMerge()
        {
            BulkMerge();
        }

        private void RunBulkSynchronize()
        {
            BulkSynchronize();
        }

        private void RunBulkUpdate()
        {
            BulkUpdate();
        }

        /// <summary>
        /// This drops one mapping from AllMappings, ColumnMappingsAutoMatch and InputMappings of Config. Only InputMappings is checked with
        /// Contains before Remove is called.
        /// </summary>
        private void RemoveFromTracker(ColumnMapping2 mapping)
        {
            Config.AllMappings.Remove(mapping);
            Config.ColumnMappingsAutoMatch.Remove(mapping);
            if (Config.InputMappings.Contains(mapping))
            {
                Config.InputMappings.Remove(mapping);
            }
        }

        #endregion

        #endregion

        #region Public

        #region ColumnToExclude/Include Expression

        /// <summary>
        ///     Gets or sets the Lambda Expression to exclude columns when updating.
        /// </summary>
        /// <value>
        ///     The lambda method used to exclude columns when updating.
        /// </value>
        public System.Linq.Expressions.LambdaExpression LambdaIgnoreOnUpdateExpression
        {
            // This is the same storage as IgnoreOnUpdateExpression. Any LambdaExpression is
            // accepted here, but only one typed Func<object, object> can later be read through
            // that property.
            get => _ignoreOnUpdateExpression;
            set => _ignoreOnUpdateExpression = value;
        }

        /// <summary>
        ///     Gets or sets the Lambda Expression to exclude columns when merging inserting.
        /// </summary>
        /// <value>
        ///     The lambda method used to exclude columns when merging inserting.
        /// </value>
        public System.Linq.Expressions.LambdaExpression LambdaIgnoreOnMergeInsertExpression
        {
            // This is the same storage as IgnoreOnMergeInsertExpression. A value assigned here
            // replaces one set there.
            get => _ignoreOnMergeInsertExpression;
            set => _ignoreOnMergeInsertExpression = value;
        }

        /// <summary>
        ///     Gets or sets the Lambda Expression to exclude columns when merging updating.
        /// </summary>
        /// <value>
        ///     The lambda method used to exclude columns when merging updating.
        /// </value>
        public System.Linq.Expressions.LambdaExpression LambdaIgnoreOnMergeUpdateExpression
        {
            // This is the same storage as IgnoreOnMergeUpdateExpression. A value assigned here
            // replaces one set there.
            get => _ignoreOnMergeUpdateExpression;
            set => _ignoreOnMergeUpdateExpression = value;
        }

        /// <summary>
        ///     Gets or sets the Lambda Expression to exclude columns when synchronizing inserting.
        /// </summary>
        /// <value>
        ///     The lambda method used to exclude columns when synchronizing inserting.
        /// </value>
        public System.Linq.Expressions.LambdaExpression LambdaIgnoreOnSynchronizeInsertExpression
        {
            // This is the same storage as IgnoreOnSynchronizeInsertExpression. A value assigned
            // here replaces one set there.
            get => _ignoreOnSynchronizeInsertExpression;
            set => _ignoreOnSynchronizeInsertExpression = value;
        }

        /// <summary>
        ///     Gets or sets the Lambda Expression to exclude columns when synchronizing updating.
        /// </summary>
        /// <value>
        ///     The lambda method used to exclude columns when synchronizing updating.
        /// </value>
        public System.Linq.Expressions.LambdaExpression LambdaIgnoreOnSynchronizeUpdateExpression
        {
            // This is the same storage as IgnoreOnSynchronizeUpdateExpression. A value assigned
            // here replaces one set there.
            get => _ignoreOnSynchronizeUpdateExpression;
            set => _ignoreOnSynchronizeUpdateExpression = value;
        }

        /// <summary>
        ///     Determines the additional conditions for the MATCHED clause to create a semantic test.
        ///     When this element is not specified, UPDATE or DELETE operations are performed unconditionally for all matching rows.
        /// </summary>
        /// <value>
        ///     The lambda method used to determines the additional conditions for the MATCHED clause to create a semantic test.
        /// </value>
        public System.Linq.Expressions.LambdaExpression LambdaMergeMatchedAndConditionExpression
        {
            // This is the same storage as MergeMatchedAndConditionExpression. A value assigned
            // here replaces one set there.
            get => _mergeMatchedAndConditionExpression;
            set => _mergeMatchedAndConditionExpression = value;
        }

        /// <summary>
        ///     Determines the additional conditions for the NOT MATCHED clause to create a semantic test.
        ///     When this element is not specified, UPDATE or DELETE operations are performed unconditionally for all matching rows.
        /// </summary>
        /// <value>
        ///     The lambda method used to determines the additional conditions for the MATCHED clause to create a semantic test.
        /// </value>
        public System.Linq.Expressions.LambdaExpression LambdaMergeMatchedAndOneNotConditionExpression
        {
            // This is the same storage as MergeMatchedAndOneNotConditionExpression. A value
            // assigned here replaces one set there.
            get => _mergeMatchedAndOneNotConditionExpression;
            set => _mergeMatchedAndOneNotConditionExpression = value;
        }

        /// <summary>
        ///     Gets or sets the Lambda Expression to use SQL Server isnull when merging updating.
        /// </summary>
        /// <value>
        ///     The lambda method.
        /// </value>
        public System.Linq.Expressions.LambdaExpression LambdaCoalesceOnMergeUpdateExpression
        {
            // This is the same storage as CoalesceOnMergeUpdateExpression. A value assigned here
            // replaces one set there.
            get => _coalesceOnMergeUpdateExpression;
            set => _coalesceOnMergeUpdateExpression = value;
        }

        /// <summary>
        ///     Gets or sets the Lambda Expression to use SQL Server isnull when merging updating based
        ///     on entity destination.
        /// </summary>
        /// <value>
        ///     The lambda method.
        /// </value>
        public System.Linq.Expressions.LambdaExpression LambdaCoalesceDestinationOnMergeUpdateExpression
        {
            // This is the same storage as CoalesceDestinationOnMergeUpdateExpression. A value
            // assigned here replaces one set there.
            get => _coalesceDestinationOnMergeUpdateExpression;
            set => _coalesceDestinationOnMergeUpdateExpression = value;
        }

        #endregion

        #region ColumnToExclude/Include Method

        /// <summary>
        ///     Gets or sets the Column Input for the TEntity.
        /// </summary>
        /// <value>
        ///     The expression method.
        /// </value>
        public System.Linq.Expressions.Expression<Func<object, object>> ColumnInputExpression
        {
            // The getter casts the stored expression. If that member holds an expression that is
            // not an Expression<Func<object, object>>, reading here throws InvalidCastException. A
            // null value comes back as null.
            get => (Expression<Func<object, object>>) _columnInputExpression;
            set => _columnInputExpression = value;
        }

        /// <summary>
        ///     Gets or sets the Column InputOutput for the TEntity.
        /// </summary>
        /// <value>
        ///     The expression method.
        /// </value>
        public System.Linq.Expressions.Expression<Func<object, object>> ColumnInputOutputExpression
        {
            get => (Expression<Func<object, object>>) _columnInputOutputExpression;
            set => _columnInputOutputExpression = value;
        }

        /// <summary>
        ///     Gets or sets the Column Output for the TEntity.
        /// </summary>
        /// <value>
        ///     The expression method.
        /// </value>
        public System.Linq.Expressions.Expression<Func<object, object>> ColumnOutputExpression
        {
            get => (Expression<Func<object, object>>) _columnOutputExpression;
            set => _columnOutputExpression = value;
        }

        /// <summary>
        ///     Gets or sets the Column Primary Key for the TEntity.
        /// </summary>
        /// <value>
        ///     The expression method.
        /// </value>
        public System.Linq.Expressions.Expression<Func<object, object>> ColumnPrimaryKeyExpression
        {
            get => (Expression<Func<object, object>>) _columnPrimaryKeyExpression;
            set => _columnPrimaryKeyExpression = value;
        }

        /// <summary>
        ///     Gets or sets the column when synichronize is used with a subset and we want to synchronize with out deleting.
        /// </summary>
        /// <value>
        ///     The expression method.
        /// </value>
        public System.Linq.Expressions.Expression<Func<object, object>> ColumnSynchronizeDeleteKeySubsetExpression
        {
            get => (Expression<Func<object, object>>) _columnSynchronizeDeleteKeySubsetExpression;
            set => _columnSynchronizeDeleteKeySubsetExpression = value;
        }

        /// <summary>
        ///     Gets or sets the Ignore on Insert for the TEntity.
        /// </summary>
        /// <value>
        ///     The expression method.
        /// </value>
        public System.Linq.Expressions.Expression<Func<object, object>> IgnoreOnInsertExpression
        {
            get => (Expression<Func<object, object>>) _ignoreOnInsertExpression;
            set => _ignoreOnInsertExpression = value;
        }

        /// <summary>
        ///     Gets or sets the Ignore on Update for the TEntity.
        /// </summary>
        /// <value>
        ///     The expression method.
        /// </value>
        public System.Linq.Expressions.Expression<Func<object, object>> IgnoreOnUpdateExpression
        {
            // This shares _ignoreOnUpdateExpression with LambdaIgnoreOnUpdateExpression, so assigning
            // either replaces both. A lambda of any other delegate type assigned there makes this
            // getter throw InvalidCastException.
            get => (Expression<Func<object, object>>) _ignoreOnUpdateExpression;
            set => _ignoreOnUpdateExpression = value;
        }

        /// <summary>
        ///     Gets or sets the Ignore on merge Insert for the TEntity.
        /// </summary>
        /// <value>
        ///     The expression method.
        /// </value>
        public System.Linq.Expressions.Expression<Func<object, object>> IgnoreOnMergeInsertExpression
        {
            // This shares _ignoreOnMergeInsertExpression with LambdaIgnoreOnMergeInsertExpression. The last
            // assignment through either property wins, and a lambda of another signature set there
            // breaks the cast here.
            get => (Expression<Func<object, object>>) _ignoreOnMergeInsertExpression;
            set => _ignoreOnMergeInsertExpression = value;
        }

        /// <summary>
        ///     Gets or sets the Ignore on Merge Update for the TEntity.
        /// </summary>
        /// <value>
        ///     The expression method.
        /// </value>
        public System.Linq.Expressions.Expression<Func<object, object>> IgnoreOnMergeUpdateExpression
        {
            // This shares _ignoreOnMergeUpdateExpression with LambdaIgnoreOnMergeUpdateExpression. A
            // non-matching lambda assigned through that property makes this getter throw
            // InvalidCastException.
            get => (Expression<Func<object, object>>) _ignoreOnMergeUpdateExpression;
            set => _ignoreOnMergeUpdateExpression = value;
        }

        /// <summary>
        ///     Gets or sets the Ignore on synchronize Insert for the TEntity.
        /// </summary>
        /// <value>
        ///     The expression method.
        /// </value>
        public System.Linq.Expressions.Expression<Func<object, object>> IgnoreOnSynchronizeInsertExpression
        {
            // This shares _ignoreOnSynchronizeInsertExpression with LambdaIgnoreOnSynchronizeInsertExpression. The
            // cast fails if a lambda of another shape was stored through that property.
            get => (Expression<Func<object, object>>) _ignoreOnSynchronizeInsertExpression;
            set => _ignoreOnSynchronizeInsertExpression = value;
        }

        /// <summary>
        ///     Gets or sets the Ignore on synchronize Update for the TEntity.
        /// </summary>
        /// <value>
        ///     The expression method.
        /// </value>
        public System.Linq.Expressions.Expression<Func<object, object>> IgnoreOnSynchronizeUpdateExpression
        {
            // This shares _ignoreOnSynchronizeUpdateExpression with LambdaIgnoreOnSynchronizeUpdateExpression. The
            // value read back is whichever of the two was set last.
            get => (Expression<Func<object, object>>) _ignoreOnSynchronizeUpdateExpression;
            set => _ignoreOnSynchronizeUpdateExpression = value;
        }

        /// <summary>
        ///     Determines the additional conditions for the MATCHED clause to create a semantic test.
        ///     When this element is not specified, UPDATE or DELETE operations are performed unconditionally for all matching rows.
        /// </summary>
        /// <value>
        ///     The lambda method used to determines the additional conditions for the MATCHED clause to create a semantic test.
        /// </value>
        public System.Linq.Expressions.Expression<Func<object, object>> MergeMatchedAndConditionExpression
        {
            // This shares _mergeMatchedAndConditionExpression with LambdaMergeMatchedAndConditionExpression. Only
            // lambdas typed as Func<object, object> survive the cast here.
            get => (Expression<Func<object, object>>) _mergeMatchedAndConditionExpression;
            set => _mergeMatchedAndConditionExpression = value;
        }

        /// <summary>
        ///     Determines the additional conditions for the NOT MATCHED clause to create a semantic test.
        ///     When this element is not specified, UPDATE or DELETE operations are performed unconditionally for all matching rows.
        /// </summary>
        /// <value>
        ///     The lambda method used to determines the additional conditions for the MATCHED clause to create a semantic test.
        /// </value>
        public System.Linq.Expressions.Expression<Func<object, object>> MergeMatchedAndOneNotConditionExpression
        {
            // This shares _mergeMatchedAndOneNotConditionExpression with LambdaMergeMatchedAndOneNotConditionExpression.
            // Setting one overwrites the other, and a mismatched lambda makes this getter throw.
            get => (Expression<Func<object, object>>) _mergeMatchedAndOneNotConditionExpression;
            set => _mergeMatchedAndOneNotConditionExpression = value;
        }

        /// <summary>
        ///     Gets or sets the SQL Server isnull on Merge Update for the TEntity.
        /// </summary>
        /// <value>
        ///     The expression method.
        /// </value>
        public System.Linq.Expressions.Expression<Func<object, object>> CoalesceOnMergeUpdateExpression
        {
            // This shares _coalesceOnMergeUpdateExpression with LambdaCoalesceOnMergeUpdateExpression. The cast
            // fails for a lambda stored there with a different delegate type.
            get => (Expression<Func<object, object>>) _coalesceOnMergeUpdateExpression;
            set => _coalesceOnMergeUpdateExpression = value;
        }

        /// <summary>
        ///     Gets or sets the SQL Server isnull on Merge Update for the TEntity based on entity destination.
        /// </summary>
        /// <value>
        ///     The expression method.
        /// </value>
        public System.Linq.Expressions.Expression<Func<object, object>> CoalesceDestinationOnMergeUpdateExpression
        {
            // This shares _coalesceDestinationOnMergeUpdateExpression with
            // LambdaCoalesceDestinationOnMergeUpdateExpression. The last writer through either
            // property wins.
            get => (Expression<Func<object, object>>) _coalesceDestinationOnMergeUpdateExpression;
            set => _coalesceDestinationOnMergeUpdateExpression = value;
        }

        #endregion


        /// <summary>
        /// A new instance always starts with an empty list, not null. The public setter accepts
        /// null, and code reading ColumnMappings after such an assignment must allow for it.
        /// </summary>
        internal List<ColumnMapping> columnMappings = new List<ColumnMapping>();

        /// <summary>
        ///     Gets or sets the column mappings.
        /// </summary>
        /// <value>
        ///     The column mappings.
        /// </value>
        public List<ColumnMapping> ColumnMappings { get => columnMappings; set => columnMappings = value; }



        /// <summary>
        ///     Gets or sets a value indicating whether [command parameter contains row index].
        /// </summary>
        /// <value>
        ///     <c>true</c> if [command parameter contains row index]; otherwise, <c>false</c>.
        /// </value>
        public bool CommandParameterAddRowIndex
        {
            // This is stored in _commandParameterAddRowIndex, so this property and that member always hold
            // the same value.
            get => _commandParameterAddRowIndex;
            set => _commandParameterAddRowIndex = value;
        }

        /// <summary>
        ///     Gets or sets the command parameter prefix.
        /// </summary>
        /// <value>
        ///     The command parameter prefix.
        /// </value>
        public string CommandParameterPrefix
        {
            // This is stored in _commandParameterPrefix. Any code reading that member sees the prefix
            // assigned here.
            get => _commandParameterPrefix;
            set => _commandParameterPrefix = value;
        }

        /// <summary>
        ///     Gets or sets the command parameter suffix.
        /// </summary>
        /// <value>
        ///     The command parameter suffix.
        /// </value>
        public string CommandParameterSuffix
        {
            // This is stored in _commandParameterSuffix. Any code reading that member sees the suffix
            // assigned here.
            get => _commandParameterSuffix;
            set => _commandParameterSuffix = value;
        }


        /// <summary>
        /// This is on by default, so the output direction is mapped unless a caller turns it off.
        /// </summary>
        private bool AutoMapDirectionFlag = true;
        /// <summary>
        ///     Gets or sets a value indicating whether [automatic map of the input and output direction].
        /// </summary>
        /// <value>
        ///     <c>true</c> if [automatic map input and output direction]; otherwise, <c>false</c>.
        /// </value>
        public bool AutoMapOutputDirection
        {
            get => AutoMapDirectionFlag;
            set => AutoMapDirectionFlag = value;
        }

        /// <summary>
        ///     Gets or sets a value indicating whether [on merge update use coalesce].
        /// </summary>
        /// <value>
        ///     <c>true</c> if [on merge update use coalesce]; otherwise, <c>false</c>.
        /// </value>
        public bool OnMergeUpdateUseCoalesce
        {
            // This is backed by _onMergeUpdateUseCoalesce. Setting the coalesce option changes that member too.
            get => _onMergeUpdateUseCoalesce;
            set => _onMergeUpdateUseCoalesce = value;
        }

        /// <summary>
        ///     Gets or sets a value indicating whether [use compile].
        /// </summary>
        /// <value>
        ///     <c>true</c> if [use compile]; otherwise, <c>false</c>.
        /// </value>
        public bool UseCompile
        {
            // This is backed by _useCompile, so both always agree.
            get => _useCompile;
            set => _useCompile = value;
        }

        /// <summary>
        ///     Gets or sets the connection.
        /// </summary>
        /// <value>
        ///     The connection.
        /// </value>
        public virtual DbConnection Connection
        {
            // This reads the same field the DbConnection constructor sets, so a derived override
            // only applies to access made through this property.
            get => connection;
            set => connection = value;
        }

        /// <summary>
        ///     Gets or sets the name of the connection.
        /// </summary>
        /// <value>
        ///     The name of the connection.
        /// </value>
        public string ConnectionName { get => _connectionName; set => _connectionName = value; }

        /// <summary>
        ///     Gets or sets the connection string.
        /// </summary>
        /// <value>
        ///     The connection string.
        /// </value>
        public string ConnectionString { get => _connectionString; set => _connectionString = value; }

        /// <summary>
        ///     Gets or sets the connection factory.
        /// </summary>
        /// <value>
        ///     The connection factory.
        /// </value>
        public Func<DbConnection> ConnectionFactory { get => _connectionFactory; set => _connectionFactory = value; }


        /// <summary>
        ///     Gets or sets the custom provider.
        /// </summary>
        /// <value>
        ///     The custom provider.
        /// </value>
        public CustomProvider CustomProvider
        {
            // The instance setting wins. When it is null, the global
            // BulkOperationManager.CustomProvider is read on each access, so assigning null
            // restores the global fallback rather than clearing the provider.
            get { return CustomProviderSettings ?? BulkOperationManager.CustomProvider; }
            set => CustomProviderSettings = value;
        }


        /// <summary>
        ///     Gets or sets the data source.
        /// </summary>
        /// <value>
        ///     The data source.
        /// </value>
        public object DataSource { get => Source; set => Source = value; }

        /// <summary>
        ///     Gets or sets a value indicating whether [debug mode].
        /// </summary>
        /// <value>
        ///     <c>true</c> if [debug mode]; otherwise, <c>false</c>.
        /// </value>
        public bool Debug1 { get => _debug; set => _debug = value; }


        /// <summary>
        ///     Gets or sets the name of the destination table.
        /// </summary>
        /// <value>
        ///     The name of the destination table.
        /// </value>
        public string DestinationTableName
        {
            // This is stored in _destinationTableName. The destination name assigned here is what that member
            // returns.
            get => _destinationTableName;
            set => _destinationTableName = value;
        }

        /// <summary>
        ///     Gets or sets a value indicating whether [include graph].
        /// </summary>
        /// <value>
        ///     <c>true</c> if [include graph]; otherwise, <c>false</c>.
        /// </value>
        public bool IncludeGraph
        {
            // This is backed by _includeGraph. Assigning IncludeGraph writes that member.
            get => _includeGraph;
            set => _includeGraph = value;
        }


        /// <summary>
        /// This is on by default, so AllowConcurrency reads true on a new instance.
        /// </summary>
        private bool ConcurrencyEnabledFlag = true;

        /// <summary>
        ///     Gets or sets a value indicating whether [allow concurrency] is enabled.
        /// </summary>
        /// <value>
        ///     <c>true</c> if [allow concurrency]; otherwise, <c>false</c>.
        /// </value>
        public bool AllowConcurrency { get => ConcurrencyEnabledFlag; set => ConcurrencyEnabledFlag = value; }

        /// <summary>
        ///     Gets or sets a value indicating whether [include child graph].
        /// </summary>
        /// <value>
        ///     <c>true</c> if [include child graph]; otherwise, <c>false</c>.
        /// </value>
        public Action<BulkOperation> IncludeGraphOperationBuilder
        {
            // This is stored in _includeGraphOperationBuilder. The builder assigned here is that same
            // delegate.
            get => _includeGraphOperationBuilder;
            set => _includeGraphOperationBuilder = value;
        }

        /// <summary>
        ///     This dictionnary allow you to change the name of a property.
        /// </summary>
        private Dictionary<string, string> columnNameMap;

        /// <summary>Set once the entity helpers have configured the operation, before PostConfiguration runs.</summary>
        internal bool PostConfigurationDone
        {
            get => isConfigured;
            set => isConfigured = value;
        }

        internal Dictionary<string, string> ColumnNameMapProperty
        {
            // This is the same dictionary instance as columnNameMap, not a copy, so changes
            // through either reference are visible to both.
            get => columnNameMap;
            set => columnNameMap = value;
        }

        /// <summary>
        ///     Gets or sets a value indicating whether [include junction table].
        /// </summary>
        /// <value>
        ///     <c>true</c> if [include junction table]; otherwise, <c>false</c>.
        /// </value>
        public bool IncludeJunctionTable
        {
            // This is stored in _includeJunctionTable, so turning on junction tables sets that member as
            // well.
            get => _includeJunctionTable;
            set => _includeJunctionTable = value;
        }

        /// <summary>
        ///     Gets or sets a value indicating whether [force update unmodified values].
        /// </summary>
        /// <value>
        ///     <c>true</c> if [force update unmodified values]; otherwise, <c>false</c>.
        /// </value>
        public bool? ForceUpdateUnmodifiedValues { get => _forceUpdateUnmodifiedValues; set => _forceUpdateUnmodifiedValues = value; }

        /// <summary>
        ///     Gets or sets the type of entity.
        /// </summary>
        /// <value>
        ///     The type of entity.
        /// </value>
        public Type EntityType { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether [skip propagation and accept changes].
        /// </summary>
        /// <value>
        ///     <c>true</c> if [skip propagation and accept changes]; otherwise, <c>false</c>.
        /// </value>
        private bool skipPropagationAndAcceptChanges;

        public bool SkipPropagationAndAcceptChanges { get => skipPropagationAndAcceptChanges; set => skipPropagationAndAcceptChanges = value; }

        /// <summary>
        ///     Gets or sets the size of the stream.
        /// </summary>
        /// <value>
        ///     The size of the stream.
        /// </value>
        public int StreamSize { get => _StreamSize; set => _StreamSize = value; }

        /// <summary>
        ///     Gets or sets the action method to perform when the bulk operation is executing.
        /// </summary>
        /// <value>
        ///     The action method to perform when the bulk operation is executing.
        /// </value>
        public Action<BulkOperation> BulkOperationExecuting { get => BeforeOperation; set => BeforeOperation = value; }

        /// <summary>
        ///     Gets or sets the action method to perform when the bulk operation has been executed.
        /// </summary>
        /// <value>
        ///     The action method to perform when the bulk operation has been executed.
        /// </value>
        public Action<BulkOperation> BulkOperationExecuted { get => OperationCompleted; set => OperationCompleted = value; }

        /// <summary>
        ///     Gets or sets the action method to perform when the delete from query has been executed.
        /// </summary>
        /// <value>
        ///     The action method to perform when the delete from query has been executed.
        /// </value>
        public Action<BulkOperation> DeleteFromQueryExecuted { get => _deleteFromQueryExecuted; set => _deleteFromQueryExecuted = value; }

        /// <summary>
        ///     Gets or sets the server UPDATE query formula to replace when using MERGE ... UPDATE... WHEN MATCHED.
        /// </summary>
        /// <value>
        ///     The SQL formula.
        /// </value>
        public string MergeMatchedAndFormula { get => _mergeMatchedAndFormula; set => _mergeMatchedAndFormula = value; }

        /// <summary>
        ///     Gets or sets the server UPDATE query formula to replace when using UPDATE... WHERE.
        /// </summary>
        /// <value>
        ///     The SQL formula.
        /// </value>
        public string UpdateMatchedAndFormula { get => _updateMatchedAndFormula; set => _updateMatchedAndFormula = value; }

        /// <summary>
        ///     Gets or sets the server UPDATE formula to replace when using UPDATE ... WHERE on primary key.
        /// </summary>
        /// <value>
        ///     The SQL formula.
        /// </value>
        public string UpdatePrimaryKeyAndFormula { get => _updatePrimaryKeyAndFormula; set => _updatePrimaryKeyAndFormula = value; }

        #region Unexposed

        /// <summary>Query the database.</summary>
        /// <param name="context">The data context.</param>
        /// <exception cref="Exception">Not implemented</exception>
        internal virtual System.Linq.IQueryable BuildSourceQuery(DataContext context)
        {
            throw new Exception("Not implemented");
        }

        /// <summary>Creates the command to execute against the database.</summary>
        /// <param name="context">The data context.</param>
        /// <param name="methodTypes">The query method types.</param>
        /// <param name="lambda">The lambda Expression.</param>
        /// <returns>
        ///     The command to execute.
        /// </returns>
        /// <exception cref="Exception">Not implemented</exception>
        internal virtual DbCommand CreateQueryCommand(DataContext context, Type[] methodTypes, LambdaExpression lambda)
        {
            throw new Exception("Not implemented");
        }

        #endregion

        /// <summary>
        ///     Gets or sets the log.
        /// </summary>
        /// <value>
        ///     The log.
        /// </value>
        public Action<string> Log
        {
            get => Logger;
            set => Logger = value;
        }

        /// <summary>
        ///     Gets or sets the log dump.
        /// </summary>
        /// <value>
        ///     The log dump.
        /// </value>
        public StringBuilder LogDump
        {
            // This returns the StringBuilder itself, so text appended by the caller or by the
            // operation appears in both places.
            get => _logDump;
            set => _logDump = value;
        }

        private bool useLogDump;

        /// <summary>
        ///     Gets or sets a value indicating whether [use log dump].
        /// </summary>
        /// <value>
        ///     <c>true</c> if [use log dump]; otherwise, <c>false</c>.
        /// </value>
        public bool UseLogDump
        {
            get => useLogDump;
            set => useLogDump = value;
        }

        /// <summary>
        ///     Gets or sets a value indicating whether [use oracle global sequence index table].
        /// </summary>
        /// <value>
        ///     <c>true</c> if [use oracle global sequence index table]; otherwise, <c>false</c>.
        /// </value>
        public bool UseOracleGlobalSequenceIndexTable
        {
            // This is stored in _useOracleGlobalSequenceIndexTable. Assigning the Oracle sequence option writes that member.
            get => _useOracleGlobalSequenceIndexTable;
            set => _useOracleGlobalSequenceIndexTable = value;
        }


        /// <summary>
        ///     Gets or sets a value indicating whether [ForceSelectOutput].
        /// </summary>
        /// <value>
        ///     <c>true</c> if ForceSelectOutput]; otherwise, <c>false</c>.
        /// </value>
        public bool ForceSelectOutput
        {
            // This is stored in _forceSelectOutput. Assigning ForceSelectOutput writes that member.
            get => _forceSelectOutput;
            set => _forceSelectOutput = value;
        }


        /// <summary>
        /// With the default of 1, each task runs a single batch. Following the example in the
        /// summary, 10000 items at a batch size of 1000 give 10 batches and therefore 10 tasks,
        /// where a value of 5 gives 2 tasks.
        /// </summary>
        internal int ParallelBatchCount = 1;

        /// <summary>
        ///     Gets or sets the number of batch to process by task.
        ///     Each task will process by bulk the batch.
        ///     For ex: You have 10000 items, a batch size of 1000, 5 parallel batch players. This will split bulk to 10 real batch.
        ///     Because we have 5 batch players by task, only 2 tasks will be created and each will execute 5 batch.
        ///     What can be the appropriate number for batch by task? Will depend on how your SQL server is performing on your
        ///     network.
        ///     Please test and try out with your value as we can not evaluate the performance ratio vs the batch size.
        /// </summary>
        /// <value>
        ///     The number of batch to process by task in parallel.
        /// </value>
        public int ParallelBatchByTask { get => ParallelBatchCount; set => ParallelBatchCount = value; }


        /// <summary>
        ///     Gets or sets the number of entity to process in parallel. This value should be the same, higher or a multiple of
        ///     BulkBatchSize.
        /// </summary>
        /// <value>
        ///     The number of entity to process in parallel.
        /// </value>
        public int ParallelMinBatch
        {
            // This is stored in _parallelMinBatch. Code reading that member sees this parallel value.
            get => _parallelMinBatch;
            set => _parallelMinBatch = value;
        }


        /// <summary>
        ///     Gets or sets the minimum number of entity to start using a parallel processing.
        ///     If the number of entity is less than the minimum, parallel processing will not be used.
        /// </summary>
        /// <value>
        ///     The minimum number of entity to start using the parallel method.
        /// </value>
        public int ParallelMinRecord
        {
            // This is stored in _parallelMinRecord. Code reading that member sees this threshold.
            get => _parallelMinRecord;
            set => _parallelMinRecord = value;
        }

        /// <summary>
        ///     Gets or sets a value indicating whether [use parallel].
        /// </summary>
        /// <value>
        ///     <c>true</c> if [use parallel]; otherwise, <c>false</c>.
        /// </value>
        public bool UseParallel
        {
            // This is stored in _useParallel, so UseParallel and that member move
            // together.
            get => _useParallel;
            set => _useParallel = value;
        }

        /// <summary>
        ///     Gets or sets a value indicating whether [allow duplicate keys] such as cluster index.
        ///     By default, if duplicate is found using delete, update or merge, an error is thrown.
        /// </summary>
        /// <value>
        ///     <c>true</c> if [allow duplicate keys]; otherwise, <c>false</c>.
        /// </value>
        public bool AllowDuplicateKeys
        {
            // This is stored in _allowDuplicateKeys. Assigning AllowDuplicateKeys writes that member.
            get => _allowDuplicateKeys;
            set => _allowDuplicateKeys = value;
        }

        /// <summary>
        ///     Gets or sets a value indicating whether [allow update primary keys].
        /// </summary>
        /// <value>
        ///     <c>true</c> if [allow update primary keys]; otherwise, <c>false</c>.
        /// </value>
        public bool AllowUpdatePrimaryKeys
        {
            // This is stored in _allowUpdatePrimaryKeys. Assigning AllowUpdatePrimaryKeys writes that
            // member.
            get => _allowUpdatePrimaryKeys;
            set => _allowUpdatePrimaryKeys = value;
        }

        /// <summary>
        ///     Gets or sets a value indicating whether [insert if not exists].
        /// </summary>
        /// <value>
        ///     <c>true</c> if [insert if not exists]; otherwise, <c>false</c>.
        /// </value>
        public bool InsertIfNotExists
        {
            // This is stored in _insertIfNotExists. Assigning InsertIfNotExists writes that member.
            get => _insertIfNotExists;
            set => _insertIfNotExists = value;
        }

        /// <summary>
        ///     Gets or sets the provider.
        /// </summary>
        /// <value>
        ///     The provider.
        /// </value>
        public ProviderType Provider
        {
            get => Provider2;
            set => Provider2 = value;
        }

        /// <summary>
        ///     Gets or sets the resolution.
        /// </summary>
        /// <value>
        ///     The resolution.
        /// </value>
        public ResolutionType Resolution { get => ConflictResolution; set => ConflictResolution = value; }

        /// <summary>
        ///     Gets or sets the rows affected.
        /// </summary>
        /// <value>
        ///     The rows affected.
        /// </value>
        public int RowsAffected
        {
            // This is stored in _rowsAffected, which is a different member from the _retryCount
            // used by RetryCount.
            get => _rowsAffected;
            set => _rowsAffected = value;
        }

        /// <summary>
        ///     Gets or sets a value indicating whether [automatic truncate] destination table before performing bulk operation.
        /// </summary>
        /// <value>
        ///     <c>true</c> if [automatic truncate]; otherwise, <c>false</c>.
        /// </value>
        public bool AutoTruncate
        {
            // This is stored in _autoTruncate. Assigning AutoTruncate writes that member.
            get => _autoTruncate;
            set => _autoTruncate = value;
        }

        /// <summary>
        ///     Gets or sets a value indicating whether entities are read only and can not be synchronized to the database.
        /// </summary>
        /// <value>
        ///     <c>true</c> if entities are read only; otherwise, <c>false</c>.
        /// </value>
        public bool IsReadOnly
        {
            // This is stored in _isReadOnly. Assigning IsReadOnly writes that member.
            get => _isReadOnly;
            set => _isReadOnly = value;
        }


        /// <summary>
        ///     Gets or sets the SQL Bulk Copy options.
        /// </summary>
        /// <value>
        ///     The SQL Bulk Copy options.
        /// </value>
        public SqlBulkCopyOptions? SqlBulkCopyOptions { get => BulkCopyOptions; set => BulkCopyOptions = value; }



        /// <summary>
        ///     When using MERGE INSERT will keep identity by default.
        /// </summary>
        /// <value>
        ///     <c>true</c> if identity are keeped; otherwise, <c>false</c>.
        /// </value>
        public bool MergeKeepIdentity
        {
            // This is stored in _mergeKeepIdentity. Assigning MergeKeepIdentity writes that member.
            get => _mergeKeepIdentity;
            set => _mergeKeepIdentity = value;
        }

        /// <summary>
        ///     When using Synchronize Insert will keep identity by default.
        /// </summary>
        /// <value>
        ///     <c>true</c> if identity are keeped; otherwise, <c>false</c>.
        /// </value>
        public bool SynchronizeKeepidentity
        {
            // This is stored in _synchronizeKeepIdentity. Assigning SynchronizeKeepidentity writes that
            // member.
            get => _synchronizeKeepIdentity;
            set => _synchronizeKeepIdentity = value;
        }

        /// <summary>
        ///     When using INSERT will keep identity by default.
        /// </summary>
        /// <value>
        ///     <c>true</c> if identity are keeped; otherwise, <c>false</c>.
        /// </value>
        public bool InsertKeepIdentity
        {
            // This is stored in _insertKeepIdentity. Assigning InsertKeepIdentity writes that member.
            get => _insertKeepIdentity;
            set => _insertKeepIdentity = value;
        }


        /// <summary>
        ///     Gets or sets a value indicating whether the connection has column encrypted option.
        /// </summary>
        /// <value>
        ///     <c>true</c> if <see cref="P:SqlConnection.ColumnEncryptionSetting" /> has
        ///     <see cref="P:SqlCommandColumnEncryptionSetting.Enabled" />; otherwise, <c>false</c>.
        /// </value>
        public bool HasColumnEncrypted
        {
            // This is stored in _hasColumnEncrypted. Assigning HasColumnEncrypted writes that member.
            get => _hasColumnEncrypted;
            set => _hasColumnEncrypted = value;
        }

        /// <summary>
        ///     Gets or sets the number of batch by table for temporary table.
        /// </summary>
        /// <value>
        ///     The number of batch by table for temporary table.
        /// </value>
        public int TemporaryTableBatchByTable
        {
            // This is stored in _temporaryTableBatchByTable. Assigning the batch-by-table count writes that member.
            get => _temporaryTableBatchByTable;
            set => _temporaryTableBatchByTable = value;
        }

        /// <summary>
        ///     Gets or sets the number of entity to process for each temporary table.
        /// </summary>
        /// <value>
        ///     The number of entity to process for each temporary table.
        /// </value>
        public int TemporaryTableInsertBatchSize
        {
            // This is stored in _temporaryTableInsertBatchSize. Assigning the insert batch size writes that member.
            get => _temporaryTableInsertBatchSize;
            set => _temporaryTableInsertBatchSize = value;
        }

        /// <summary>
        /// The default is 11. By the rule in the summary below, a set of 10 entities is under the
        /// minimum and uses SQL WHERE IN, while 11 or more use the temporary table method.
        /// </summary>
        internal int TempTableMinRecordCount = 11;
        /// <summary>
        ///     Gets or sets the minimum number of entity to start using temporary table method.
        ///     If the number of entity is less than the minimum SQL WHERE IN will be used.
        /// </summary>
        /// <value>
        ///     The minimum number of entity to start using the temporary method.
        /// </value>
        public int TemporaryTableMinRecord
        {
            get => TempTableMinRecordCount;
            set => TempTableMinRecordCount = value;
        }

        /// <summary>
        /// A whole-table lock is the default. Set this to false to get row locks instead.
        /// </summary>
        internal bool TempTableLockFlag = true;
        /// <summary>
        ///     Caution!!!
        ///     Gets or sets a value indicating whether to lock the table [Whole] or [Row] by default.
        /// </summary>
        /// <value>
        ///     <c>true</c> if the lock is [Whole]; otherwise, <c>false</c> to lock [Row].
        /// </value>
        public bool TemporaryTableUseTableLock
        {
            get => TempTableLockFlag;
            set => TempTableLockFlag = value;
        }

        /// <summary>
        ///     Gets or sets the name of the schema for temporary table.
        /// </summary>
        /// <value>
        ///     The name of the schema for temporary table.
        /// </value>
        public string TemporaryTableSchemaName
        {
            // This is stored in _temporaryTableSchemaName. The schema name assigned here is what that member
            // returns.
            get => _temporaryTableSchemaName;
            set => _temporaryTableSchemaName = value;
        }

        /// <summary>
        ///     Gets or sets a value indicating whether to use permanent table instead of Temporary [Session] table.
        /// </summary>
        /// <value>
        ///     <c>true</c> if [use permanent]; otherwise, <c>false</c>.
        /// </value>
        public bool UsePermanentTable
        {
            // This is stored in _usePermanentTable. Assigning UsePermanentTable writes that member.
            get => _usePermanentTable;
            set => _usePermanentTable = value;
        }

        /// <summary>
        ///     Gets or sets the name of the temporary table.
        /// </summary>
        /// <value>
        ///     The name of the temporary table.
        /// </value>
        public string TemporaryTableName
        {
            // This is stored in _temporaryTableName. The table name assigned here is what that member
            // returns.
            get => _temporaryTableName;
            set => _temporaryTableName = value;
        }

        /// <summary>
        ///     Gets or sets a value indicating whether to leave temporary table in database instead of dropping it after use.
        /// </summary>
        /// <value>
        ///     <c>true</c> if [persist]; otherwise, <c>false</c>.
        /// </value>
        public bool TemporaryTablePersist
        {
            // This is stored in _temporaryTablePersist. Assigning TemporaryTablePersist writes that
            // member.
            get => _temporaryTablePersist;
            set => _temporaryTablePersist = value;
        }

        /// <summary>
        ///     Gets or sets a value indicating whether the temporary table is memory or disk.
        /// </summary>
        /// <value>
        ///     <c>true</c> if [memory]; otherwise, <c>false</c> and disk.
        /// </value>
        public bool TemporaryTableIsMemory { get => _temporaryTableIsMemory; set => _temporaryTableIsMemory = value; }


        /// <summary>
        ///     Gets or sets the transaction.
        /// </summary>
        /// <value>
        ///     The transaction.
        /// </value>
        public DbTransaction Transaction { get; set; }


        /// <summary>
        ///     Gets or sets the type of the internal transaction.
        /// </summary>
        /// <value>
        ///     The type of the internal transaction.
        /// </value>
        public InternalTransactionType InternalTransaction
        {
            // This is stored in TransactionMode. It is separate from the public
            // UseInternalTransaction field, which defaults to true on its own.
            get => TransactionMode;
            set => TransactionMode = value;
        }


        /// <summary>
        ///     Gets or sets the number of retry by default.
        /// </summary>
        /// <value>
        ///     The number of retry.
        /// </value>
        public int RetryCount { get => _retryCount; set => _retryCount = value; }

        /// <summary>
        ///     Gets or sets the timeout interval between retry.
        /// </summary>
        /// <value>
        ///     The time out interval.
        /// </value>
        public TimeSpan RetryInterval { get => _retryInterval; set => _retryInterval = value; }


        /// <summary>
        ///     Gets or sets a value indicating whether to continue when there is no mapping found for a column [Attribute/Name] or
        ///     [NotMapped Attribute].
        /// </summary>
        /// <value>
        ///     <c>true</c> if [unsafe mode]; otherwise, <c>false</c>.
        /// </value>
        public bool UnsafeMode
        {
            // This is stored in _unsafeMode. Assigning UnsafeMode writes that member.
            get => _unsafeMode;
            set => _unsafeMode = value;
        }

        /// <summary>
        ///     Gets or sets a value indicating whether all source properties must be mapped. If one property is not mapped an
        ///     exception is thrown.
        /// </summary>
        /// <value>
        ///     <c>true</c> if validate all source properties are mapped;  otherwise, <c>false</c>.
        /// </value>
        public bool ValidateAllSourceMapped
        {
            // This is stored in _validateAllSourceMapped. Assigning ValidateAllSourceMapped writes that member.
            get => _validateAllSourceMapped;
            set => _validateAllSourceMapped = value;
        }

        /// <summary>
        ///     If mapping are used, indicates wether all destination properties must be mapped. If one property is not mapped an
        ///     exception is thrown.
        /// </summary>
        /// <value>
        ///     <c>true</c> if validate all destination properties are mapped;  otherwise, <c>false</c>.
        /// </value>
        public bool ValidateAllDestinationMapped { get => _validateAllDestinationMapped; set => _validateAllDestinationMapped = value; }



        /// <summary>
        ///     These values are used with audit purpose.
        /// </summary>
        internal ConcurrentBag<AuditEntry> AuditBag = new ConcurrentBag<AuditEntry>();

        /// <summary>
        /// Each instance creates its own MappingContext, so mappings tracked for one operation are
        /// not shared with another instance.
        /// </summary>
        internal MappingContext Config = new MappingContext();

        /// <summary>
        ///     Indicates whether an internal transaction is used.
        /// </summary>
        public bool UseInternalTransaction = true;

        /// <summary>Dispose instance.</summary>
        public void Dispose()
        {
            // Only DataSource is cleared here. Connection, Transaction, the hooks and Config keep
            // their values, so whoever supplied the connection remains responsible for closing it.
            DataSource = null;
        }

        #endregion
    }

    #endregion
}
