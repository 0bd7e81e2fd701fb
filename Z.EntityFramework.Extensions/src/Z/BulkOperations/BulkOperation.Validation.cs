/*
 * Prepares and checks a bulk operation before it runs. InitializeContext puts a fresh
 * MappingContext into Config, CreateProvider picks an Executor from Provider, and
 * LoadSchemaTableKey asks that Executor for the working table name, so the Executor must exist
 * before the key is loaded. The key helpers fill Config.PrimaryKeys from the table's key columns
 * or its identity column, and FindUniqueIndex and AssignOrdinalMappings then tie those keys to a
 * primary-key index. Each Validate method throws on one bad setting or combination. The Log
 * methods build one text block per event and send it to _logDump, Logger or both, while the public
 * properties forward to backing members.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading;

namespace Z.BulkOperations
{
    public partial class BulkOperation : IDisposable
    {
        /// <summary>
        /// Stores the Executor's working table name in Config.Key. It reads Executor, so
        /// CreateProvider must already have run. Any failure, including a null Executor, is
        /// rethrown as an InvalidOperationException that carries the first exception as its inner
        /// exception.
        /// </summary>
        private void LoadSchemaTableKey()
        {
            // isLoaded is set only after the assignment succeeds, so a throw from
            // GetWorkingTableName leaves it false and leads to the wrapped rethrow below.
            bool isLoaded = false;
            Exception ex1 = null;
            try
            {
                Config.Key = Executor.GetWorkingTableName();
                isLoaded = true;
            }
            catch (Exception ex)
            {
                ex1 = ex;
            }
            if (!isLoaded)
            {
                throw new InvalidOperationException("An error occured while retrieving the InformationSchemaTable Key. See the inner exception for details.", ex1);
            }
        }

        /// <summary>
        /// Replaces Config with a new MappingContext, so anything set on the earlier Config is
        /// dropped. Mappings, keys and output columns must therefore be filled in after this call.
        /// </summary>
        private void InitializeContext()
        {
            var mappingContext = new MappingContext();
            mappingContext.ConnectionString = _connectionString;
            mappingContext.DestinationTableName = _destinationTableName;
            Config = mappingContext;
            // CaseSensitivity is read at call time, so CaseSensitive must be set before this runs.
            // Insensitive sets both flags, DestinationInsensitive sets only this one, and any
            // other value leaves both false.
            Config.IsDestinationCaseInsensitive = CaseSensitivity == CaseSensitiveType.Insensitive || CaseSensitivity == CaseSensitiveType.DestinationInsensitive;
            Config.IsSourceCaseInsensitive = CaseSensitivity == CaseSensitiveType.Insensitive || CaseSensitivity == CaseSensitiveType.SourceInsensitive;
        }

        #region Log
        /// <summary>
        /// Logs the start of a bulk copy.
        /// </summary>
        /// <param name="bulkCopy">The bulk copy.</param>
        internal void LogBulkCopyStart(SqlBulkCopy bulkCopy)
        {
            // Only the start methods create _logDump. The completed, retry and error methods
            // append without this check, so with UseLogDump set, a start call must come first in
            // the same operation.
            if (UseLogDump && _logDump == null)
            {
                _logDump = new StringBuilder();
            }

            // Every Log method builds its whole text first and then hands the same string to the
            // dump and to the logger, so both always receive identical text.
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("SqlBulkCopy: " + bulkCopy.DestinationTableName);
            stringBuilder.AppendLine("-- BulkCopyTimeout:" + bulkCopy.BulkCopyTimeout);
            // DateTime.Now is local time. The matching LogBulkCopyCompleted entry stamps its own
            // time, so a reader can compare the two stamps to see how long the copy took.
            stringBuilder.AppendLine("Executing at " + DateTime.Now);

            var output = stringBuilder.ToString();
            if (UseLogDump)
            {
                _logDump.Append(output);
            }
            // Logger is separate from UseLogDump. With a logger and no dump, the text still
            // reaches the logger and nothing is kept.
            if (Logger != null)
            {
                Logger(output);
            }
        }

        /// <summary>
        /// Logs the completion of a bulk copy.
        /// </summary>
        /// <param name="bulkCopy">The bulk copy.</param>
        internal void LogBulkCopyCompleted(SqlBulkCopy bulkCopy)
        {
            var stringBuilder = new StringBuilder();
            // Two blank lines follow each completion entry so that consecutive start and complete
            // pairs read as separate blocks in the dump.
            stringBuilder.AppendLine("Completed at " + DateTime.Now);
            stringBuilder.AppendLine();
            stringBuilder.AppendLine();

            var output = stringBuilder.ToString();
            if (UseLogDump)
            {
                _logDump.Append(output);
            }
            if (Logger != null)
            {
                Logger(output);
            }
        }

        /// <summary>
        /// Logs the start of a command.
        /// </summary>
        /// <param name="command">The command.</param>
        internal void LogCommandStart(DbCommand command)
        {
            // The dump is created lazily here as well as in the other start methods, so whichever
            // start method runs first creates it.
            if (UseLogDump && _logDump == null)
            {
                _logDump = new StringBuilder();
            }

            var stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("-- Executing Command:");

            // CommandText is written verbatim. Parameter values are logged on their own lines
            // below it and are not substituted into the text.
            stringBuilder.AppendLine(command.CommandText);
            foreach (DbParameter p in command.Parameters)
            {
                // Each parameter gives one line. A null Value adds nothing to the concatenation,
                // so the line shows "-- @p: (Type = ...". Size is logged as the parameter reports
                // it.
                stringBuilder.AppendLine("-- " + p.ParameterName + ": " + p.Value + " (Type = " + p.DbType + ", Size = " + p.Size + ")");
            }

            // The timeout comes from the command itself, so the log shows the value actually in
            // effect for this execution.
            stringBuilder.AppendLine("-- CommandTimeout:" + command.CommandTimeout);
            stringBuilder.AppendLine("-- Executing at " + DateTime.Now);

            var output = stringBuilder.ToString();
            if (UseLogDump)
            {
                _logDump.Append(output);
            }
            if (Logger != null)
            {
                Logger(output);
            }
        }

        /// <summary>
        /// Logs the completion of a command.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="result">The result.</param>
        internal void LogCommandCompleted(DbCommand command, string result)
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("-- Completed at " + DateTime.Now);
            // result is written as given. A null result leaves the text after "Result: " empty.
            stringBuilder.AppendLine("-- Result: " + result);
            stringBuilder.AppendLine();
            stringBuilder.AppendLine();

            var output = stringBuilder.ToString();
            if (UseLogDump)
            {
                _logDump.Append(output);
            }
            if (Logger != null)
            {
                Logger(output);
            }
        }

        /// <summary>
        /// Logs a SqlException that will be retried and the wait before the next attempt. For a
        /// delay of 1.5 seconds, TotalMilliseconds gives "Retry in: 1500ms".
        /// </summary>
        internal void LogRetry(SqlException exception, TimeSpan delay)
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("-- Failed with error: " + exception.Message);
            stringBuilder.AppendLine("-- Retry in: " + delay.TotalMilliseconds + "ms");
            stringBuilder.AppendLine();
            stringBuilder.AppendLine();

            var output = stringBuilder.ToString();
            if (UseLogDump)
            {
                _logDump.Append(output);
            }
            if (Logger != null)
            {
                Logger(output);
            }
        }

        /// <summary>
        /// Logs a SqlException that is not followed by a retry entry. The text matches LogRetry
        /// without the delay line.
        /// </summary>
        internal void LogSqlError(SqlException exception)
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("-- Failed with error: " + exception.Message);
            stringBuilder.AppendLine();
            stringBuilder.AppendLine();

            var output = stringBuilder.ToString();
            if (UseLogDump)
            {
                _logDump.Append(output);
            }
            if (Logger != null)
            {
                Logger(output);
            }
        }

        /// <summary>
        /// Logs a failure.
        /// </summary>
        /// <param name="exception">The exception.</param>
        internal void LogException(Exception exception)
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("-- Failed with error: " + exception.Message);
            // Only one level of inner exception is logged. Deeper nested messages are not written.
            if (exception.InnerException != null)
            {
                stringBuilder.AppendLine("-- Inner Exception: " + exception.InnerException.Message);
            }
            stringBuilder.AppendLine();
            stringBuilder.AppendLine();

            var output = stringBuilder.ToString();
            if (UseLogDump)
            {
                _logDump.Append(output);
            }
            if (Logger != null)
            {
                Logger(output);
            }
        }

        /// <summary>
        /// Logs the opening of a connection.
        /// </summary>
        /// <param name="connection">The connection.</param>
        internal void LogConnectionOpening(SqlConnection connection)
        {
            if (UseLogDump && _logDump == null)
            {
                _logDump = new StringBuilder();
            }

            // The connection string is parsed into a separate builder, so removing the Password
            // entry changes only the logged text and not the connection's own string.
            var connectionStringBuilder = new SqlConnectionStringBuilder(connection.ConnectionString);
            connectionStringBuilder.Remove("Password");

            var stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("Opening connection: " + connectionStringBuilder.ConnectionString);
            stringBuilder.AppendLine("Executing at " + DateTime.Now);

            var output = stringBuilder.ToString();
            if (UseLogDump)
            {
                _logDump.Append(output);
            }
            if (Logger != null)
            {
                Logger(output);
            }
        }

        /// <summary>
        /// Logs the completion of a connection opening.
        /// </summary>
        /// <param name="connection">The connection.</param>
        internal void LogConnectionCompleted(SqlConnection connection)
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("Completed at " + DateTime.Now);
            stringBuilder.AppendLine();
            stringBuilder.AppendLine();

            var output = stringBuilder.ToString();
            if (UseLogDump)
            {
                _logDump.Append(output);
            }
            if (Logger != null)
            {
                Logger(output);
            }
        }
        #endregion

        /// <summary>
        /// Output columns are chosen only when BulkOperationManager.ForceSelectOutput or _forceSelectOutput is set, and only
        /// for the three SQL Server provider types. If nothing matches, HasSelectOutput keeps its
        /// previous value.
        /// </summary>
        private void ApplyOutputColumns()
        {
            // The global BulkOperationManager.ForceSelectOutput setting and the per-operation
            // _forceSelectOutput field each turn this on independently. The method exits at once
            // only when both are off.
            if (!BulkOperationManager.ForceSelectOutput && !_forceSelectOutput)
            {
                return;
            }

            if (Provider != ProviderType.SqlServer && Provider != ProviderType.GlimpseSqlServer && Provider != ProviderType.HibernatingRhinosAppenderSqlServer)
            {
                return;
            }

            // First branch: if some mapping passes IsValidColumn and some table column passes
            // GetColumnFlag, the output columns come from the table's own columns and the
            // mapping-based branch below is skipped.
            if (Config.AllMappings.Count > 0 && Config.AllMappings.Any(AttributeFilters.Instance.IsValidColumn))
            {
                if (Config.Table.Columns.Any(AttributeFilters.Instance.GetColumnFlag))
                {
                    Config.HasSelectOutput = true;
                    Config.SelectOutputColumns = Config.Table.Columns.Where(AttributeFilters.Instance.GetColumnFlagAlt).ToList();
                    return;
                }
            }

            // Second branch: it is reached when the table-based branch did not return. Output
            // columns are then taken from the mappings that pass GetMappedFlagAlt, projected
            // through GetColumn.
            if (Config.AllMappings.Count > 0 && Config.AllMappings.Any(AttributeFilters.Instance.GetMappedFlag))
            {
                Config.HasSelectOutput = true;
                Config.SelectOutputColumns = Config.AllMappings.Where(AttributeFilters.Instance.GetMappedFlagAlt).Select(AttributeFilters.Instance.GetColumn).ToList();
            }
        }

        /// <summary>
        /// Reports only the _useParallel field and does no further check of record or batch counts.
        /// </summary>
        private bool IsParallelEnabled()
        {
            return _useParallel;
        }

        private void ValidateParallelBatchByTask()
        {
            // Zero is rejected here, while the two min settings below accept zero. Zero tasks per
            // batch would leave no work unit at all.
            if (ParallelBatchCount < 1)
            {
                throw new Exception("Invalid ParallelBatchByTask value. The value must be greater than Zero.");
            }
        }

        private void ValidateParallelMinBatch()
        {
            if (_parallelMinBatch < 0)
            {
                throw new Exception("Invalid ParallelMinBatch value. The value must be greater than or equal to Zero.");
            }
        }

        private void ValidateParallelMinRecord()
        {
            if (_parallelMinRecord < 0)
            {
                throw new Exception("Invalid ParallelMinRecord value. The value must be greater than or equal to Zero.");
            }
        }

        /// <summary>
        /// For a Delete whose mappings all carry the pending flag, this returns
        /// _allowUpdatePrimaryKeys. Every other case returns true. Because All is true on an empty
        /// list, a Delete with no mappings also takes the first branch.
        /// </summary>
        private bool ShouldValidateOutput()
        {
            if (ActionType == BulkOperationActionType.Delete && Config.AllMappings.All(AttributeFilters.Instance.GetPendingFlag))
            {
                return _allowUpdatePrimaryKeys;
            }
            return true;
        }

        /// <summary>
        /// Returns true for an Insert with InsertIfNotExists or IsReadOnly and for each of the six
        /// non-insert action types listed. It returns false for a plain Insert and for any action
        /// type not listed.
        /// </summary>
        private bool ShouldSkipInsert()
        {
            if (ActionType == BulkOperationActionType.Insert && InsertIfNotExists)
            {
                return true;
            }
            if (ActionType == BulkOperationActionType.Insert && IsReadOnly)
            {
                return true;
            }
            return ActionType == BulkOperationActionType.Update
                || ActionType == BulkOperationActionType.Delete
                || ActionType == BulkOperationActionType.Merge
                || ActionType == BulkOperationActionType.Synchronize
                || ActionType == BulkOperationActionType.DeleteFromQuery
                || ActionType == BulkOperationActionType.UpdateFromQuery;
        }

        private bool HasPrimaryKeys()
        {
            return Config.PrimaryKeys.Count > 0;
        }

        /// <summary>
        /// Adds the mappings of all the table's primary-key columns to Config.PrimaryKeys, or adds
        /// none. With key columns (A, B) and only A mapped, the loop stops at B, allFound is false,
        /// and PrimaryKeys is left unchanged.
        /// </summary>
        private bool MatchPrimaryKeyColumns()
        {
            bool result = false;
            var keyMappings = new List<ColumnMapping2>();
            bool allFound = true;

            foreach (ColumnInfo column in Config.Table.PrimaryKeyColumns)
            {
                bool found = false;
                foreach (ColumnMapping2 mapping in Config.AllMappings)
                {
                    // Reference comparison on ColumnInfo. The first mapping for a column
                    // wins, so duplicate mappings of a key column add it only once.
                    if (mapping.Column == column)
                    {
                        keyMappings.Add(mapping);
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    allFound = false;
                    break;
                }
            }

            // keyMappings.Count > 0 makes a table with no primary-key columns return false instead
            // of matching vacuously.
            if (allFound && keyMappings.Count > 0)
            {
                // Each key mapping is flagged before it is added, so the flag and membership in
                // PrimaryKeys stay in step for every mapping added here.
                keyMappings.ForEach(AttributeFilters.Instance.SetPendingFlag);
                Config.PrimaryKeys.AddRange(keyMappings);
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Falls back to a single identity mapping as the key. It returns false when the table has
        /// no identity and no mapping passes GetSkipFlag. Otherwise the first mapping whose Column
        /// is the table identity, or whose IsIdentity is set, becomes the only added key.
        /// </summary>
        private bool MatchIdentityColumn()
        {
            bool result = false;
            ColumnInfo identity = Config.Table.Identity;

            if (identity == null && !Config.AllMappings.Exists(AttributeFilters.Instance.GetSkipFlag))
            {
                return result;
            }

            foreach (ColumnMapping2 mapping in Config.AllMappings)
            {
                // When identity is null, the first test is true for any mapping with a non-null
                // Column, so only mappings marked IsIdentity can be chosen.
                if (mapping.Column != identity && !mapping.IsIdentity)
                {
                    continue;
                }
                // IsPrimaryKey is set on this mapping before it is added, and break keeps the
                // added count at one even if several mappings qualify.
                mapping.IsPrimaryKey = true;
                Config.PrimaryKeys.Add(mapping);
                result = true;
                break;
            }
            return result;
        }

        /// <summary>
        /// Meant to run after the key matchers. It throws when neither the column match nor the
        /// identity match added anything to Config.PrimaryKeys.
        /// </summary>
        private void ValidatePrimaryKeyFound()
        {
            if (!(Config.PrimaryKeys.Count > 0))
            {
                throw new Exception("An error occured, no primary could be found or resolved.");
            }
        }

        /// <summary>
        /// Maps Provider to one Executor instance and gives each the back-reference Operation =
        /// this so the Executor can reach this operation's settings. Oracle and OracleDevArt also
        /// depend on BulkOperationManager.UseOracleArray. A ProviderType with no branch leaves flag
        /// false and throws.
        /// </summary>
        private void CreateProvider()
        {
            var flag = false;

            if (Provider == ProviderType.SqlServer)
            {
                Executor = new SqlServerSchemaProvider
                {
                    Operation = this
                };
                flag = true;
            }
            else if (Provider == ProviderType.SqlServerCompact)
            {
                Executor = new SqlServerProvider
                {
                    Operation = this
                };
                flag = true;
            }
            else if (Provider == ProviderType.MySql)
            {
                Executor = new BulkSettingsBase
                {
                    Operation = this
                };
                flag = true;
            }
            else if (Provider == ProviderType.MySqlDevArt)
            {
                Executor = new MySqlMetadata
                {
                    Operation = this
                };
                flag = true;
            }
            else if (Provider == ProviderType.SQLite)
            {
                Executor = new ProcessorBase
                {
                    Operation = this
                };
                flag = true;
            }
            else if (Provider == ProviderType.SQLiteMicrosoft)
            {
                Executor = new SQLiteMicrosoftProvider
                {
                    Operation = this
                };
                flag = true;
            }
            else if (Provider == ProviderType.GlimpseSqlServer)
            {
                Executor = new SqlBulkContext
                {
                    Operation = this
                };
                flag = true;
            }
            else if (Provider == ProviderType.HibernatingRhinosAppenderSqlServer)
            {
                Executor = new SqlBulkContextAlt
                {
                    Operation = this
                };
                flag = true;
            }
            else if (Provider == ProviderType.HibernatingRhinosAppenderOracle)
            {
                // This type is also used for HibernatingRhinosAppenderOracleDevArt below, so those
                // two provider types share one Executor type.
                Executor = new BulkSettingsDefault
                {
                    Operation = this
                };
                flag = true;
            }
            else if (Provider == ProviderType.HibernatingRhinosAppenderOracleManaged)
            {
                Executor = new BulkSettingsSecondary
                {
                    Operation = this
                };
                flag = true;
            }
            else if (Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt)
            {
                Executor = new BulkSettingsDefault
                {
                    Operation = this
                };
                flag = true;
            }
            else if (Provider == ProviderType.PostgreSql)
            {
                Executor = new BulkTableProvider
                {
                    Operation = this
                };
                flag = true;
            }
            else if (Provider == ProviderType.PostgreSqlDevArt)
            {
                Executor = new PostgresSchemaReader
                {
                    Operation = this
                };
                flag = true;
            }
            else if (Provider == ProviderType.Firebird)
            {
                Executor = new StandardSqlMetadata
                {
                    Operation = this
                };
                flag = true;
            }
            else if (Provider == ProviderType.Oracle)
            {
                // UseOracleArray is a global setting read at creation time. Changing it later does
                // not swap an Executor that already exists.
                if (BulkOperationManager.UseOracleArray)
                {
                    Executor = new OracleSchemaReader
                    {
                        Operation = this
                    };
                }
                else
                {
                    Executor = new OracleSchemaLoader
                    {
                        Operation = this
                    };
                }
                flag = true;
            }
            else if (Provider == ProviderType.OracleManaged)
            {
                Executor = new TableSchemaLoaderAlt
                {
                    Operation = this
                };
                flag = true;
            }
            else if (Provider == ProviderType.OracleDevArt)
            {
                if (BulkOperationManager.UseOracleArray)
                {
                    Executor = new TableSchemaLoader
                    {
                        Operation = this
                    };
                }
                else
                {
                    Executor = new TableSchemaLoader2
                    {
                        Operation = this
                    };
                }
                flag = true;
            }
            else if (Provider == ProviderType.Effort)
            {
                Executor = new EffortProvider
                {
                    Operation = this
                };
                flag = true;
            }

            // flag exists only to detect the unmatched case. Every branch that assigns Executor
            // also sets it.
            if (!flag)
            {
                throw new Exception("A general error occured. Unsupported Provider.");
            }
        }

        /// <summary>
        /// HasValue reports only whether options were set. An explicit value still counts as set
        /// for ValidateAuditOptions.
        /// </summary>
        private bool HasSqlBulkCopyOptions()
        {
            return BulkCopyOptions.HasValue;
        }

        /// <summary>
        /// Passes only if !HasSqlBulkCopyOptions() is set, or if there are no output mappings and
        /// auditing is off. Any output mapping without the skip fails.
        /// </summary>
        private void ValidateAuditOptions()
        {
            bool isValid;
            if (!HasSqlBulkCopyOptions())
            {
                isValid = true;
            }
            else if (Config.OutputColumns.Count == 0)
            {
                // With options set and no output columns, the result depends only on auditing. For
                // example, CollectAudit false passes and CollectAudit true throws.
                isValid = !CollectAudit;
            }
            else
            {
                isValid = false;
            }

            if (!isValid)
            {
                throw new Exception("SqlBulkCopyOptions feature is not compatibe with auditing or outputting value features.");
            }
        }

        /// <summary>
        /// Requires Config.UniqueIndex, which FindUniqueIndex sets. Each index column name at
        /// position i gives i to the key mapping whose property name matches. For index columns
        /// [Id, Code], Id gets 0 and Code gets 1.
        /// </summary>
        private void AssignOrdinalMappings()
        {
            IndexInfo uniqueIndex = Config.UniqueIndex;
            for (int i = 0; i < uniqueIndex.ColumnNames.Count; i++)
            {
                var ordinalMapping = new OrdinalMapping();
                ordinalMapping.PropertyNameText = uniqueIndex.ColumnNames[i];
                // Find returns the first match, so if two keys match the same name only the first
                // gets this ordinal. Names with no matching key are skipped here and caught by the
                // check below.
                ColumnMapping2 mapping = Config.PrimaryKeys.Find(ordinalMapping.MatchesPropertyName);
                if (mapping != null)
                {
                    mapping.IndexOrdinal = i;
                }
            }

            // Every key mapping must end with an index ordinal. A key whose column is not in the
            // index makes this throw, even though no inner exception is attached.
            if (!Config.PrimaryKeys.All(AttributeFilters.Instance.HasIndex))
            {
                throw new Exception("An error occured while setting index ordinal to column mapping. See the inner exception for details.");
            }
        }

        /// <summary>
        /// Picks a primary-key index that contains the ColumnName of every key mapping. There is no
        /// break, so when several qualify the last one checked is kept in Config.UniqueIndex.
        /// </summary>
        private void FindUniqueIndex()
        {
            bool found = false;
            foreach (IndexInfo index in Config.Table.Indexes)
            {
                if (!index.IsPrimaryKey)
                {
                    continue;
                }

                // containsAll starts true, so with an empty PrimaryKeys list any primary-key index
                // qualifies.
                bool containsAll = true;
                foreach (ColumnMapping2 mapping in Config.PrimaryKeys)
                {
                    // Membership is tested with ColumnNames.Contains, so the comparison follows
                    // that collection's equality and is not adjusted by the case-sensitivity
                    // settings.
                    containsAll = index.ColumnNames.Contains(mapping.ColumnName);
                    if (!containsAll)
                    {
                        break;
                    }
                }
                if (!containsAll)
                {
                    continue;
                }

                Config.UniqueIndex = index;
                found = true;
            }

            if (!found)
            {
                throw new Exception("No unique index has been found with your primary keys. SQL Compact requires a primary key containing an index.");
            }
        }

        private void ValidateParallelSynchronize()
        {
            // Either setting alone is enough to fail: Synchronize is rejected even when
            // _useParallel is off.
            if (_useParallel || ActionType == BulkOperationActionType.Synchronize)
            {
                throw new Exception("Parallel and BulkSynchronize is not supported for SQL Compact provider. UseParallel must be set to false.");
            }
        }

        /// <summary>
        /// Together with the two checks below, zero passes and negative values throw. Each method
        /// checks only its own field.
        /// </summary>
        private void ValidateTemporaryTableBatchByTable()
        {
            if (_temporaryTableBatchByTable < 0)
            {
                throw new Exception("Invalid TemporaryTableBatchByTable value. The value must be greater than or equal to Zero.");
            }
        }

        private void ValidateTemporaryTableInsertBatchSize()
        {
            if (_temporaryTableInsertBatchSize < 0)
            {
                throw new Exception("Invalid TemporaryTableInsertBatchSize value. The value must be greater than or equal to Zero.");
            }
        }

        private void ValidateTemporaryTableMinRecord()
        {
            // This check reads the TempTableMinRecordCount member while its message names
            // TemporaryTableMinRecord.
            if (TempTableMinRecordCount < 0)
            {
                throw new Exception("Invalid TemporaryTableMinRecord value. The value must be greater than or equal to Zero.");
            }
        }

        /// <summary>
        /// True for any InternalTransactionType other than None, with no check of whether an
        /// external Transaction is also set.
        /// </summary>
        private bool HasInternalTransaction()
        {
            return TransactionMode != InternalTransactionType.None;
        }

        private void ValidateTransactionExclusive()
        {
            // An external Transaction and any internal mode other than None together throw. None
            // with an external transaction passes.
            if (Transaction != null && TransactionMode != InternalTransactionType.None)
            {
                throw new Exception("The Transaction must be exclusive. You cannot use an external transaction and set an InternalTransaction value.");
            }
        }

        private void ValidateParallelTransaction()
        {
            // Parallel runs reject any external Transaction. The two checks below it cover the
            // remaining parallel and transaction-mode combinations.
            if (_useParallel && Transaction != null)
            {
                throw new Exception("An external transaction cannot be used with parallel. Use an internal transaction instead.");
            }
        }

        private void ValidateParallelByOperation()
        {
            // ByOperation is the one internal mode rejected with parallel. Other modes other than
            // None pass this check.
            if (_useParallel && TransactionMode == InternalTransactionType.ByOperation)
            {
                throw new Exception("The InternalTransaction value 'ByOperation' cannot be used with parallel.");
            }
        }

        /// <summary>
        /// With _validateAllSourceMapped on, every source name must be a table column that some
        /// mapping uses. All failing names are collected before one exception is thrown.
        /// </summary>
        private void ValidateSourceMapped()
        {
            if (!_validateAllSourceMapped)
            {
                return;
            }

            bool isValid = true;
            var unmappedNames = new List<string>();
            List<string> sourceNames = GetSourceColumnNames();

            if (sourceNames.Count > 0)
            {
                foreach (string name in sourceNames)
                {
                    if (Config.Table.ColumnsByName.ContainsKey(name))
                    {
                        var filter = new ExcludeColumnFilter();
                        // The resolved column uses the source case setting, so with
                        // IsSourceCaseInsensitive true the lookup is made with case sensitivity
                        // off.
                        filter.ExcludedColumn = ResolveColumn(name, !Config.IsSourceCaseInsensitive, AllowFallback, false);
                        // If not every mapping passes IsNotExcludedColumn, the name counts as
                        // mapped and is skipped. Otherwise it falls through and is reported as
                        // unmapped.
                        if (!Config.AllMappings.All(filter.IsNotExcludedColumn))
                        {
                            continue;
                        }
                        isValid = false;
                        unmappedNames.Add(name);
                        continue;
                    }
                    // A source name that is missing from ColumnsByName is reported directly,
                    // without resolving a column.
                    isValid = false;
                    unmappedNames.Add(name);
                }
            }

            if (!isValid)
            {
                // The names are joined with commas and no spaces, so a failure on Code and Name
                // shows 'Code,Name'.
                throw new Exception(string.Format("One or more member(s) from the source has not been mapped to the destination: '{0}'. When ValidateAllSourceMapped option is enabled, all members from the source must be mapped.", string.Join(",", unmappedNames)));
            }
        }

        /// <summary>
        /// With _validateAllDestinationMapped on, a table column is reported when every mapping
        /// passes IsNotOtherColumn for it. All reported names are collected and thrown in one
        /// exception.
        /// </summary>
        private void ValidateDestinationMapped()
        {
            if (!_validateAllDestinationMapped)
            {
                return;
            }

            bool isValid = true;
            var unmappedNames = new List<string>();
            foreach (ColumnInfo column in Config.Table.Columns)
            {
                var lookup = new ColumnLookup();
                // A new lookup is made per column because IsNotOtherColumn reads
                // ExcludedOtherColumn, so a shared instance would need resetting on every pass.
                lookup.ExcludedOtherColumn = column;
                if (!Config.AllMappings.All(lookup.IsNotOtherColumn))
                {
                    continue;
                }
                isValid = false;
                unmappedNames.Add(lookup.ExcludedOtherColumn.Name);
            }

            if (!isValid)
            {
                throw new Exception(string.Format("One or more column(s) from the destination has not been mapped to the source: '{0}'. When ValidateAllDestinationMapped option is enabled, all columns from the destination must be mapped.", string.Join(",", unmappedNames)));
            }
        }

        internal CancellationToken CancellationToken
        {
            get { return OperationCancellationToken; }
            set { OperationCancellationToken = value; }
        }

        public List<AuditEntry> AuditEntries
        {
            get { return _auditEntries; }
            set { _auditEntries = value; }
        }

        public AuditModeType AuditMode
        {
            get { return _auditMode; }
            set { _auditMode = value; }
        }

        public bool UseAudit
        {
            // CollectAudit is what ValidateAuditOptions reads, so turning this on together with
            // BulkCopyOptions makes that check throw.
            get { return CollectAudit; }
            set { CollectAudit = value; }
        }

        public AutoMapType AutoMap
        {
            get { return AutoMapMode; }
            set { AutoMapMode = value; }
        }

        public string AutoMapKeyName
        {
            get { return ByNameText; }
            set { ByNameText = value; }
        }

        public string AutoMapIdentityName
        {
            get { return ByIndexerNameText; }
            set { ByIndexerNameText = value; }
        }

        public Expression<Func<object, object>> AutoMapKeyExpression
        {
            // The getter casts the stored value back. A null returns null, and a stored value of
            // another expression type would make the cast throw InvalidCastException.
            get { return (Expression<Func<object, object>>)ByNameExpression; }
            set { ByNameExpression = value; }
        }

        public Expression<Func<object, object>> AutoMapIdentityExpression
        {
            // Uses the same cast as AutoMapKeyExpression, here on ByIndexerNameExpression.
            get { return (Expression<Func<object, object>>)ByIndexerNameExpression; }
            set { ByIndexerNameExpression = value; }
        }

        public Func<string, object, object> AutoMapValueFactory
        {
            get { return ValueConverter; }
            set { ValueConverter = value; }
        }

        public int BatchDelayInterval
        {
            get { return DelayInterval; }
            set { DelayInterval = value; }
        }

        public int BatchSize
        {
            get { return BatchSize2; }
            set { BatchSize2 = value; }
        }

        public int BatchTimeout
        {
            get { return TimeOutSeconds; }
            set { TimeOutSeconds = value; }
        }

        public CaseSensitiveType CaseSensitive
        {
            // Read by InitializeContext to set both case flags, so changing it after that call has
            // no effect on the Config already built.
            get { return CaseSensitivity; }
            set { CaseSensitivity = value; }
        }

        public List<string> ColumnPrimaryKeyNames
        {
            get { return _columnPrimaryKeyNames; }
            set { _columnPrimaryKeyNames = value; }
        }

        public LambdaExpression LambdaInputExpression
        {
            get { return _columnInputExpression; }
            set { _columnInputExpression = value; }
        }

        public LambdaExpression LambdaInputOutputExpression
        {
            get { return _columnInputOutputExpression; }
            set { _columnInputOutputExpression = value; }
        }

        public LambdaExpression LambdaOutputExpression
        {
            get { return _columnOutputExpression; }
            set { _columnOutputExpression = value; }
        }

        public LambdaExpression LambdaPrimaryKeyExpression
        {
            get { return _columnPrimaryKeyExpression; }
            set { _columnPrimaryKeyExpression = value; }
        }

        public LambdaExpression LambdaSynchronizeDeleteKeySubsetExpression
        {
            get { return _columnSynchronizeDeleteKeySubsetExpression; }
            set { _columnSynchronizeDeleteKeySubsetExpression = value; }
        }

        public LambdaExpression LambdaIgnoreOnInsertExpression
        {
            get { return _ignoreOnInsertExpression; }
            set { _ignoreOnInsertExpression = value; }
        }
    }
}
