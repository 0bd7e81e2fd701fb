/*
 * Holds the user-facing error texts of the bulk operations as compile-time string constants,
 * grouped by the area that raises them, with no behavior of its own. Entries whose text says "See
 * the inner exception" are meant to wrap an underlying exception as its inner exception. Entries
 * with a _Detail suffix carry the specific value and pair with a shorter summary of the same
 * prefix. Entries containing {0} or {1} are composite format strings, so string.Format needs at
 * least that many arguments or throws a FormatException. Because the fields are const, assemblies
 * compiled against them embed the text, so an edit reaches another assembly only after that
 * assembly is rebuilt.
 */
using System;

namespace Z.BulkOperations
{
    /// <summary>
    /// Static and made only of public const fields, so there is nothing to construct or initialize
    /// and every value is reached through the type name.
    /// </summary>
    public static class ExceptionMessage
    {
        /// <summary>
        /// Plain text with no placeholders, so it can be handed to an exception as-is; the text
        /// asks for the stack trace to be included in the report.
        /// </summary>
        public const string GeneralException = "Oops! A general error has occurred. Please report the issue including the stack trace to our support team: info@vendor.example";

        /// <summary>
        /// Same wording as GeneralException plus the code 0013 and two slots: argument 0 fills
        /// LicenseName and argument 1 fills LicenseKey, so formatting with a single argument throws
        /// a FormatException.
        /// </summary>
        public const string Error13 = "Error: 0013: Oops! A general error has occurred. Please report the issue including the stack trace to our support team: info@vendor.example. LicenseName:{0}; LicenseKey:{1}";

        /// <summary>
        /// The text states that a source that is only an IEnumerable is accepted only when it can
        /// be turned into a List.
        /// </summary>
        public const string AccessorIterator_ResolveEnumerableToList_IsFalse = "An error occured while converting the IEnumerable DataSource to a List. Enumerable are not supported yet unless it can be converted to a list. See the inner exception for details.";

        /// <summary>
        /// The text ties the memory data source requirement to two settings, parallel operation and
        /// a limited temporary table size; the next entry covers a source type that cannot be
        /// converted at all.
        /// </summary>
        public const string AccessorIterator_ResolveToMemory_IsFalse = "An error occured while converting the DataSource to a Memory DataSource. A Memory DataSource is required when using parallel operation or limiting the temporary table size. See the inner exception for details.";

        public const string AccessorIterator_ResolveToMemory_IsFalse_UnsupportedDataSource = "Unsupported DataSource Type. The DataSource cannot be converted to a Memory DataSource.";

        public const string AutoMap_ResolveSetByName_IsFalse = "An error occured while resolving AutoMap.ByName. See the inner exception for details.";
 
        public const string AutoMap_ResolveSetByOrdinal_IsFalse = "An error occured while resolving AutoMap.ByOrdinal. See the inner exception for details.";

        public const string AutoMap_ResolveSetByIndexerName_IsFalse = "An error occured while resolving AutoMap.ByIndexerName. See the inner exception for details.";

        public const string AutoMap_ValidateIsSourceOrdinalSupported_IsFalse = "An error occured while resolving SourceOrdinalSupported. See the inner exception for details.";

        public const string Batch_ValidateIsBatchDelayIntervalInRange_IsFalse = "Invalid BatchDelayInterval value. The value must be greater than or equal to Zero.";

        /// <summary>
        /// The other batch entries state only a lower bound of zero, but this one states both
        /// bounds, 0 through one million inclusive: 1,000,000 is described as valid and 1,000,001
        /// as not.
        /// </summary>
        public const string Batch_ValidateIsBatchSizeInRange_IsFalse = "Invalid BatchSize value. The value must be greater than or equal to Zero and less or equal to one million.";

        public const string Batch_ValidateIsBatchTimeoutInRange_IsFalse = "Invalid BatchTimeout value. The value must be greater than or equal to Zero.";

        public const string ColumnExpression_ResolveSetConcurrency_IsFalse = "An error occured while resolving ColumnConcurrency expression. See the inner exception for details.";

        public const string ColumnExpression_ResolveSetInput_IsFalse = "An error occured while resolving ColumnInput expression. See the inner exception for details.";

        public const string ColumnExpression_ResolveSetOutput_IsFalse = "An error occured while resolving ColumnOutput expression. See the inner exception for details.";

        public const string ColumnExpression_ResolveSetPrimaryKey_IsFalse = "An error occured while resolving ColumnPrimaryKey expression. See the inner exception for details.";

        public const string ColumnExpression_ResolveSetSynchronizeDeleteKey_IsFalse = "An error occured while resolving SynchronizeDeletekey expression. See the inner exception for details.";

        /// <summary>
        /// Shares its exact text with ColumnMapping_ResolveSetMapping_IsFalse, so the two are told
        /// apart only by which constant the raising code picks.
        /// </summary>
        public const string ColumnMapping_ResolveCombineColumnMappings_IsFalse = "An error occured while resolving column mapping. See the inner exception for details.";

        public const string ColumnMapping_ResolveSetMapping_IsFalse = "An error occured while resolving column mapping. See the inner exception for details.";

        public const string ColumnMappingDestination_ResolveDestination_IsFalse = "An error occured while resolving a column expression. See the inner exception for details.";

        /// <summary>
        /// Detail for the entry above. For example, string.Format with "Price" ends the text with
        /// "table schema: 'Price'"; the single quotes around {0} are part of the literal.
        /// </summary>
        public const string ColumnMappingDestination_ResolveDestination_IsFalse_Detail = "The following column could not be found in the table schema: '{0}'";

        public const string ColumnMappingDestination_ResolveDestinationCaseSensitive_IsFalse = "An error occured while resolving a column expression. See the inner exception for details.";

        /// <summary>
        /// Case-sensitive counterpart of the detail above; its wording covers both zero matches and
        /// more than one match in the schema, so one message serves either outcome.
        /// </summary>
        public const string ColumnMappingDestination_ResolveDestinationCaseSensitive_IsFalse_Detail = "The following column could not be found or has been found more than once in the table schema: '{0}'";

        public const string ColumnMappingDestination_ResolveSetFromOrdinal_IsFalse = "An error occured while resolving mapping by ordinal. See the inner exception for details.";
 
        public const string ColumnMappingDestination_ResolveSetFromExpression_IsFalse = "An error occured while resolving mapping by expression. See the inner exception for details.";

        public const string ColumnMappingDestination_ResolveSetFromName_IsFalse = "An error occured while resolving mapping by name. See the inner exception for details";

        /// <summary>
        /// Summary for a destination column that more than one mapping points at; the _Detail entry
        /// below names that column through {0}.
        /// </summary>
        public const string ColumnMappingDestination_ValidateIsAllMappingSingle_IsFalse = "One of your column have a destination mapped more than once. See the inner exception for details.";

        public const string ColumnMappingDestination_ValidateIsAllMappingSingle_IsFalse_Detail = "The following destination column is mapped more than once: '{0}'.";

        public const string ColumnMappingDestination_ValidateIsAllSetted_IsFalse = "An error occured while resolving the destination column mapping.";

        public const string ColumnMappingDestination_ValidateIsOrdinalInRange_IsFalse = "A destination column ordinal is out of range. See the inner exception for details.";

        /// <summary>
        /// {0} takes the offending ordinal and {1} the upper bound; for example, ordinal 7 with
        /// bound 5 begins "The destination ordinal: '7' is out of range".
        /// </summary>
        public const string ColumnMappingDestination_ValidateIsOrdinalInRange_IsFalse_Detail = "The destination ordinal: '{0}' is out of range. The ordinal value must be between 0 and '{1}.";

        public const string ColumnMappingSource_ResolveSetAccessor_IsFalse = "";

        public const string ColumnMappingSource_ResolveSetFromExpression_IsFalse = "An error occured while resolving a column expression. See the inner exception for details.";

        public const string ColumnMappingSource_ResolveSetFromName_IsFalse = "An error occured while resolving a column name. See the inner exception for details.";
        
        /// <summary>
        /// Two slots: {0} is the column name in single quotes, and {1} is the value in double
        /// quotes, written as \" escapes inside the C# literal.
        /// </summary>
        public const string ColumnMappingSource_ResolveSetFromName_IsFalse_Detail = "Column Name: '{0}', Valid Value: \"{1}\"";

        public const string ColumnMappingSource_ResolveSetFromOrdinal_IsFalse = "An error occured while resolving a column ordinal. See the inner exception for details.";

        public const string ColumnMappingSource_ResolveSetFromValue_IsFalse = "An error occured while resolving a column constant value. See the inner exception for details.";

        public const string ColumnMappingSource_ResolveSetFromValueFactory_IsFalse = "An error occured while resolving a column value factory. See the inner exception for details.";

        public const string ColumnMappingSource_ValidateIsOrdinalInRange_IsFalse = "A source column ordinal is out of range. See the inner exception for details.";

        public const string ColumnMappingSource_ValidateIsOrdinalInRange_IsFalse_Detail = "The source ordinal: '{0}' is out of range. The ordinal value must be between 0 and '{1}.";

        public const string ColumnMappingSource_ValidateIsAllSetted_IsFalse = "An error occured while resolving the source name mapping of one of your columns.";


        /// <summary>
        /// Shares its text with Connection_ResolveSetTypeFromAssembly_IsFalse, so either failure
        /// tells the user to set the provider explicitly.
        /// </summary>
        public const string Connection_ResolveSetTypeByConnection_IsFalse = "The Provider could not be resolved. You must explicitly set the Provider.";

        public const string Connection_ResolveSetTypeFromAssembly_IsFalse = "The Provider could not be resolved. You must explicitly set the Provider.";

        public const string Connection_ValidateIsDynamic_IsFalse = "The Connection must be created dynamically. You must set a valid _connectionString, ConnectionName or ConnectionFactory";

        public const string Connection_ValidateIsExclusive_IsFalse = "The Connection must be exclusive. You can only set one connection at a time.";

        public const string Connection_ValidateIsNameExists_IsFalse = "The ConnectionName doesn't exists. You must specify a valid ConnectionName.";

        /// <summary>
        /// Lists the ways a connection can be supplied. Connection_ValidateIsExclusive_IsFalse adds
        /// that only one may be set at a time, and Connection_ValidateIsStateOpen_IsFalse adds that
        /// the connection must already be open.
        /// </summary>
        public const string Connection_ValidateIsSetted_IsFalse = "The Connection cannot be null. You must specify a valid Connection, _connectionString, ConnectionName or ConnectionFactory.";

        public const string Connection_ValidateIsStateOpen_IsFalse = "The Connection State is invalid. The Connection State must be open.";

        public const string DataSource_ResolveToAccessorIterator_IsFalse = "An error occured while converting the DataSource to AccessorIterator. See the inner exception for details.";

        public const string DataSource_ValidateIsSetted_IsFalse = "The DataSource property cannot be null. You must specify a valid DataSource.";

        public const string DestinationTableName_ValidateIsSetted_IsFalse = "The DestinationTableName cannot be null or empty. You must specify a valid DestinationTableName.";

        /// <summary>
        /// The four InformationSchemaTable entries describe a schema lookup that uses an in-memory
        /// dictionary alongside a database read and a key step.
        /// </summary>
        public const string InformationSchemaTable_ResolveAddToMemory_IsFalse = "An error occured while adding the InformationSchemaTable to the Memory Dictionary. See the inner exception for details.";
        
        public const string InformationSchemaTable_ResolveSetFromDatabase_IsFalse = "An error occured while retrieving the InformationSchemaTable information. See the inner exception for details.";

        public const string InformationSchemaTable_ResolveSetFromMemory_IsFalse = "An error occured while retrieving the InformationSchemaTable from the Memory Dictionary. See the inner exception for details.";

        public const string InformationSchemaTable_ResolveSetKey_IsFalse = "An error occured while retrieving the InformationSchemaTable Key. See the inner exception for details.";
        
        public const string Notification_ValidateIsInRange_IsFalse = "Invalid NotificationAfter value. The value must be greater than or equal to Zero.";

        /// <summary>
        /// The only parallel setting whose text requires a value strictly greater than zero: 0 is
        /// described as invalid here, while ParallelMinBatch and ParallelMinRecord accept 0.
        /// </summary>
        public const string Parallel_ValidateIsBatchByTaskInRange_IsFalse = "Invalid ParallelBatchByTask value. The value must be greater than Zero.";

        public const string Parallel_ValidateIsMinBatchInRange_IsFalse = "Invalid ParallelMinBatch value. The value must be greater than or equal to Zero.";

        public const string Parallel_ValidateIsMinRecordInRange_IsFalse = "Invalid ParallelMinRecord value. The value must be greater than or equal to Zero.";

        public const string PrimaryKey_ValidateIsSetted_IsFalse = "An error occured, no primary could be found or resolved.";

        public const string Provider_ResolveSetProvider_IsFalse = "A general error occured. Unsupported Provider.";

        public const string TemporaryTable_ValidateIsBatchByTableInRange_IsFalse = "Invalid TemporaryTableBatchByTable value. The value must be greater than or equal to Zero.";

        public const string TemporaryTable_ValidateIsBatchInsertBatchSizeInRange_IsFalse = "Invalid TemporaryTableInsertBatchSize value. The value must be greater than or equal to Zero.";

        public const string TemporaryTable_ValidateIsMinRecordInRange_IsFalse = "Invalid TemporaryTableMinRecord value. The value must be greater than or equal to Zero.";

        public const string Transaction_ValidateIsExclusive_IsFalse = "The Transaction must be exclusive. You cannot use an external transaction and set an InternalTransaction value.";

        /// <summary>
        /// Together with the entries before and after it, this sets the transaction rules in the
        /// text. An external transaction excludes an InternalTransaction value, and parallel
        /// excludes both an external transaction and InternalTransactionType.ByOperation.
        /// </summary>
        public const string Transaction_ValidateIsValid_IsFalse = "An external transaction cannot be used with parallel. Use an internal transaction instead.";

        public const string Transaction_ValidateTypeIsValid_IsFalse = "The InternalTransaction value 'ByOperation' cannot be used with parallel.";

        public const string SqlBulkCopy_ValidateIsOptionsCompatible_IsFalse = "SqlBulkCopyOptions feature is not compatibe with auditing or outputting value features.";

        /// <summary>
        /// The number in the name matches a SQL Server error number; the text names the
        /// AllowDuplicateKeys property as the remedy for a non-unique key.
        /// </summary>
        public const string SqlServer_Error_8672 = "An error occured because the primary key specified is not unique, you can set the property 'AllowDuplicateKeys' to true to allow duplicate key. See the inner exception for details.";
        
        /// <summary>
        /// Also keyed by a SQL Server error number; the text names
        /// BulkOperationManager.ForceSelectOutput = true as the remedy.
        /// </summary>
        public const string SqlServer_Error_4186 = "An error occurred because the OUTPUT clause cannot reference a column with a function (https://msdn.microsoft.com/en-us/library/cc645595.aspx). You can fix this issue by enabling the following option: BulkOperationManager.ForceSelectOutput = true;";

        public const string SqlCe_ResolveColumnIndexOrdinal_IsFalse = "An error occured while setting index ordinal to column mapping. See the inner exception for details.";

        public const string SqlCe_ResolveUniqueIndex_IsFalse = "No unique index has been found with your primary keys. SQL Compact requires a primary key containing an index.";

        public const string SqlCe_ValidateHasAllSettingSupported_IsFalse = "Parallel and BulkSynchronize is not supported for SQL Compact provider. UseParallel must be set to false.";

        /// <summary>
        /// {0} takes the retry count; for example, 3 gives "...is exceeded: 3. See the inner
        /// exception for details."
        /// </summary>
        public const string RetryCount_Exceeded = "The number of retry (RetryCount property) allowed for transient error is exceeded: {0}. See the inner exception for details.";

        public const string LicenseKeys_TrialExpired = "The trial period is expired. Please buy a product license or go to http://www.vendor.example and download the latest trial version.";

        /// <summary>
        /// Entity Framework variant of SqlServer_Error_Timeout, adding the
        /// ctx.Database.CommandTimeout option first. The 60 values and the lambdas are literal
        /// example code, not placeholders, and contain no braces, so passing the text through
        /// string.Format leaves it unchanged.
        /// </summary>
        public const string SqlServer_Error_Timeout_EntityFramework = "A timeout error occured. Please increase the timeout globally: ctx.Database.CommandTimeout = 60; or BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = 60; or by operation: db.BulkSaveChanges(operation => operation.BatchTimeout = 60);";

        public const string SqlServer_Error_Timeout = "A timeout error occured. Please increase the timeout globally: BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = 60; or by operation: bulkOperation.BatchTimeout = 60;";

        public const string DbBulkOperationConcurrencyException = "A concurrency exception has occured. Entities may have been modified or deleted since entities were loaded.";
        
        /// <summary>
        /// {0} receives the unmapped source members. The next entry mirrors this one for
        /// destination columns, and each is tied to its own Validate option in the text.
        /// </summary>
        public const string Validator_ValidateAllSourceMapped = "One or more member(s) from the source has not been mapped to the destination: '{0}'. When ValidateAllSourceMapped option is enabled, all members from the source must be mapped.";

        public const string Validator_ValidateAllDestinationMapped = "One or more column(s) from the destination has not been mapped to the source: '{0}'. When ValidateAllDestinationMapped option is enabled, all columns from the destination must be mapped.";

        /// <summary>
        /// {0} is the unsupported type and {1} the provider, each shown inside single quotes.
        /// </summary>
        public const string Type_NotSupported = "The following type '{0}' is not yet supported for the provider '{1}'. Please report the issue to our support team: info@vendor.example";

        /// <summary>
        /// No placeholders; states that a merge needs at least one column to update or one to
        /// insert.
        /// </summary>
        public const string NothingToMerge = "A BulkMerge requires either columns to UPDATE or column to INSERT.";
    }
}
