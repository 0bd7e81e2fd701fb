/*
 * Reads Oracle table metadata for bulk operations and caches it per connection and table. Each
 * table name is quoted, then an empty "SELECT ... WHERE ROWNUM = 0" query is run with key info to
 * build a Table with typed columns and keys. When a table has an identity column, its backing
 * sequence name is looked up. The result is stored in InformationSchemaManager.TableCache under a
 * key made from the loader type, data source, database and quoted name. Reader execution retries
 * on transient SqlException up to the operation's RetryCount, and batch size is capped by the
 * staging column count.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using Z.BulkOperations;
using Z.BulkOperations.Internal;
using Z.BulkOperations.Internal.InformationSchema;

#pragma warning disable 618

/// <summary>
/// Schema loader and executor provider; the current BulkOperation is read through Operation.
/// </summary>
internal class OracleSchemaLoader : BulkOperationProviderBase
{
    /// <summary>
    /// Writes the contexts that ReadStep builds; it is also what Dialect returns.
    /// </summary>
    internal SqlBulkStrategy WriteStep = new SqlBulkStrategy();
    /// <summary>
    /// Builds the list of operation contexts from Operation in CreateActions.
    /// </summary>
    internal DefaultBulkExecutor ReadStep = new DefaultBulkExecutor();

    /// <summary>
    /// Runs the command as a reader, logging start and completion when a logger or log dump is on;
    /// i counts the retries so far and starts at 0.
    /// </summary>
    public virtual DbDataReader ExecuteReaderWithRetry(DbCommand command, CommandBehavior commandBehavior, BulkOperation bulkOperation, int i = 0)
    {
        try
        {
            if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
                bulkOperation.LogCommandStart(command);

            var reader = command.ExecuteReader(commandBehavior);

            if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
                bulkOperation.LogCommandCompleted(command, "SqlDataReader");

            return reader;
        }
        catch (SqlException ex)
        {
            // Only a SqlException judged transient is retried, by calling this method again with
            // the next retry count; other exceptions are logged and rethrown as they are.
            if (TransientErrorDetector.IsTransient(ex))
                return RetryOnTransientError(bulkOperation, i, ex, x => ExecuteReaderWithRetry(command, commandBehavior, bulkOperation, x));

            if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
                bulkOperation.LogException(ex);

            throw;
        }
    }

    /// <summary>
    /// Shared retry gate; func is called with the incremented count, so each nested failure passes
    /// through here again.
    /// </summary>
    public static T1 RetryOnTransientError<T1>(BulkOperation bulkOperation, int i, SqlException ex, Func<int, T1> func)
    {
        ++i;

        // With RetryCount 3, the first call leaves i at 0, and retries run with i = 1, 2 and 3; a
        // fourth failure makes i 4 and throws the wrapped exception.
        if (i <= bulkOperation.RetryCount)
        {
            // A zero RetryInterval retries at once without sleeping, but the retry is still
            // logged.
            if (bulkOperation.RetryInterval != default(TimeSpan))
            {
                if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
                    bulkOperation.LogRetry(ex, bulkOperation.RetryInterval);

                Thread.Sleep(bulkOperation.RetryInterval);
            }
            else
            {
                if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
                    bulkOperation.LogRetry(ex, bulkOperation.RetryInterval);
            }

            return func(i);
        }

        // The original SqlException is kept as the inner exception.
        var exception = new Exception(string.Format("The number of retry (RetryCount property) allowed for transient error is exceeded: {0}. See the inner exception for details.", bulkOperation.RetryCount), ex);

        if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
            bulkOperation.LogException(exception);

        throw exception;
    }

    internal override string QualifyTableName(string name)
    {
        return '"' + name + '"';
    }

    /// <summary>
    /// Quotes a name for Oracle SQL; the result is also the form used in cache keys, so equal
    /// tables map to one key.
    /// </summary>
    internal override string GetDropTableSql(string name)
    {
        // A name that already starts with a quote is returned unchanged, even when only some parts
        // of it are quoted.
        if (name.StartsWith_InvariantCulture_Core("\""))
            return name;

        // HR.EMP becomes "HR"."EMP"; only the first two dot segments are used, so a third segment
        // is dropped.
        if (name.Contains("."))
        {
            var schema = name.Split('.')[0];
            var table = name.Split('.')[1];

            return '"' + schema + '"' + '.' + '"' + table + '"';
        }
        else
            return '"' + name + '"';
    }

    /// <summary>
    /// Returns the first loaded Table, or null when no names remain; every loaded table is also put
    /// in the shared cache.
    /// </summary>
    internal Table LoadTables(bool onlyIdentityWithIdentity, params string[] tableNames)
    {
        // Names are quoted first, so the cache check and the later keys use the same form.
        tableNames = tableNames.Select(GetDropTableSql).ToArray();

        // When the flag is set, tables already in the cache are skipped, and null is returned if
        // all of them are cached.
        if (onlyIdentityWithIdentity)
            tableNames = tableNames.Where(QueryInformationSchemaTable).ToArray();

        if (tableNames.Length == 0)
            return null;

        var tables = new Dictionary<string, Table>();

        // The connection opener is disposed once the schemas are read; each later key lookup opens
        // its own.
        using (var context = new ProviderConnectionOpener(Operation))
        {
            // ToDictionary throws if two loaded tables share a name, for example when one name is
            // passed twice.
            tables = LoadTableSchemas(context, tableNames).ToDictionary(x => x.Name);
        }

        foreach (var item in tables)
        {
            var obj = new { table = item.Value };

            foreach (var column in obj.table.Columns)
            {
                obj.table.ColumnsByName.Add(column.Name, column);

                // A name that matches an existing entry in the case-insensitive map is recorded in
                // ColumnNameSet, and the first column keeps the map entry; ColumnsByName.Add
                // throws on an exact duplicate.
                if (obj.table.ColumnsByNameIgnoreCase.ContainsKey(column.Name))
                    obj.table.ColumnNameSet.Add(column.Name);
                else
                    obj.table.ColumnsByNameIgnoreCase.Add(column.Name, column);
            }

            var key = GetInformationSchemaKey(obj.table.Name);
            // An existing cache entry for the key is replaced with the new table.
            InformationSchemaManager.TableCache.AddOrUpdate(key, obj.table, (x, y) => obj.table);
        }

        return tables.First().Value;
    }

    /// <summary>
    /// Builds one Table per result set of each name's query, within the operation's transaction.
    /// </summary>
    internal List<Table> LoadTableSchemas(ProviderConnectionOpener context, params string[] tableNames)
    {
        var tables = new List<Table>();

        foreach (var item in tableNames)
        {
            var obj = new { tableName = item };

            // ROWNUM = 0 returns no rows, so only the column schema comes back.
            var selectQuery = string.Format(@"SELECT * FROM {0} WHERE ROWNUM = 0", obj.tableName);

            using (var command = context.Connection.CreateCommand())
            {
                try
                {
                    command.Transaction = Operation.Transaction;
                    command.CommandText = selectQuery;

                    // KeyInfo makes the schema table carry the IsKey values used below.
                    using (var reader = ExecuteReaderWithRetry(command, CommandBehavior.KeyInfo, Operation))
                    {
                        do
                        {
                            var schemaTable = reader.GetSchemaTable_Core();

                            var t = new Table { Name = obj.tableName };

                            tables.Add(t);

                            foreach (DataRow row in schemaTable.Rows)
                            {
                                // Fields are filled from schema columns as written here:
                                // IsIdentity takes IsKey, IsNullable takes IsIdentity, and
                                // Precision takes the ordinal.
                                var column = new ColumnInfo
                                {
                                    UdtName = "COL_" + Convert.ToInt32(row["ColumnOrdinal"]),
                                    TypeName = '"' + (string)row["ColumnName"] + '"',
                                    Name = row["ColumnName"].ToString(),
                                    Precision = Convert.ToInt32(row["ColumnOrdinal"]),
                                    Scale = Convert.ToInt32(row["ColumnSize"]),
                                    IsIdentity = Convert.ToBoolean(row["IsKey"]),
                                    IsNullable = Convert.ToBoolean(row["IsIdentity"]),
                                    DefaultValue = row["ProviderType"],
                                };

                                var providerType = (int)row["ProviderType"];
                                var size = Convert.ToInt32(row["ColumnSize"]);
                                var numericPrecision = row["NumericPrecision"] != DBNull.Value ? Convert.ToInt32(row["NumericPrecision"]) : (int?)null;
                                var numericScale = row["NumericScale"] != DBNull.Value ? Convert.ToInt32(row["NumericScale"]) : (int?)null;

                                // Turns the provider type code into Oracle column type text,
                                // stored in Schema; codes not listed leave Schema unset.
                                if (providerType == 101)
                                    column.Schema = "BFILE";
                                else if (providerType == 102)
                                    column.Schema = "BLOB";
                                else if (providerType == 103)
                                    column.Schema = "BYTE";
                                else if (providerType == 104)
                                    column.Schema = "CHAR(" + size + ")";
                                else if (providerType == 105)
                                    column.Schema = "CLOB";
                                else if (providerType == 106)
                                    column.Schema = "DATE";
                                else if (providerType == 107)
                                {
                                    if (providerType == 107)
                                    {
                                        // Precision 38 with scale 127, or no precision, gives
                                        // plain NUMBER; precision 10 with scale 2 gives
                                        // NUMBER(10,2).
                                        if ((numericPrecision == null && numericScale == 0) || (numericPrecision == null && numericScale == null) || (numericPrecision == 38 && numericScale == 127))
                                            column.Schema = "NUMBER";
                                        else
                                            column.Schema = "NUMBER(" + numericPrecision + "," + numericScale + ")";
                                    }
                                }
                                else if (providerType == 109)
                                    column.Schema = "LONG";
                                else if (providerType == 110)
                                    column.Schema = "LONGRAW";
                                else if (providerType == 114)
                                    column.Schema = string.Format("INTERVAL DAY({0}) TO SECOND({1})", numericPrecision, numericScale);
                                else if (providerType == 115)
                                    column.Schema = string.Format("INTERVAL YEAR({0}) TO MONTH", numericPrecision);
                                else if (providerType == 116)
                                    column.Schema = "NCLOB";
                                else if (providerType == 117)
                                    column.Schema = "NCHAR(" + size + ")";
                                else if (providerType == 119)
                                    column.Schema = "NVARCHAR2(" + size + ")";
                                else if (providerType == 120)
                                    column.Schema = "RAW(" + size + ")";
                                else if (providerType == 123)
                                    column.Schema = "TIMESTAMP(" + numericScale + ")";
                                else if (providerType == 126)
                                    column.Schema = "VARCHAR2(" + size + ")";

                                // IsNullable holds the schema's IsIdentity value, so a matching
                                // column becomes the table identity, and a later match replaces an
                                // earlier one.
                                if (column.IsNullable)
                                {
                                    t.Identity = column;
                                }

                                // IsIdentity holds IsKey here, so key columns form the primary key
                                // list.
                                if (column.IsIdentity)
                                    t.PrimaryKeyColumns.Add(column);

                                t.Columns.Add(column);
                            }
                        } while (reader.NextResult());
                    }


                    // Only the last table built for this name is checked for an identity.
                    if (tables.Last().Identity != null)
                    {
                        var tableNameWithoutQuotes = StripSchemaName(obj.tableName);

                        // Finds the sequence behind the identity column by its unqualified table
                        // and column names; single quotes are doubled so the names stay inside the
                        // SQL string literals.
                        command.CommandText = string.Format(@"
select  '""' || s.owner || '""' || '.""' || s.object_name sequence_name
from  all_objects s,
      all_objects o,
      all_tab_columns c,
      sys.idnseq$ i
where o.object_name = '{0}'
      and c.owner = o.owner
      and c.table_name = o.object_name
      and c.column_name = '{1}'
      and i.obj# = o.object_id
      and i.intcol# = c.column_id
      and s.object_id = i.seqobj#
", tableNameWithoutQuotes.Replace("'", "''"), tables.Last().Identity.Name.Replace("'", "''"));

                        // The query returns "OWNER"."NAME without the closing quote, so it is
                        // added here, and the full sequence name is stored in the table's Schema.
                        var identity = command.ExecuteScalar().ToString() + @"""";

                        tables.Last().Schema = identity;
                    }

                    // Creates the session temporary table once if tab does not list it; ON COMMIT
                    // PRESERVE ROWS keeps its rows across commits in the session.
                    if (Operation.UseOracleGlobalSequenceIndexTable)
                    {
                        try
                        {
                            command.CommandText = @"
declare n number(10);

begin
   select count(*) into n from tab where tname='QUARORIX_SEQUENCE_INDEX_V1';

   if (n = 0) then 
      execute immediate 
      'CREATE GLOBAL TEMPORARY TABLE QUARORIX_SEQUENCE_INDEX_V1 (DRALAVEL_INDEX NUMBER, SEQUENCE_NUMBER NUMBER) ON COMMIT PRESERVE ROWS';
   end if;
end;
";

                            command.ExecuteNonQuery();
                        }
                        catch (Exception)
                        {
                            // Any failure while creating the table turns the option off for the
                            // rest of the operation instead of failing the schema load.
                            Operation.UseOracleGlobalSequenceIndexTable = false;
                        }
                    }
                }
                finally
                {
                    if (command != null)
                        command.Dispose();
                }
            }
        }

        return tables;
    }

    /// <summary>
    /// Loads without the cache filter, so the destination table is always read again and its cache
    /// entry refreshed.
    /// </summary>
    internal override Table GetTableSchema()
    {
        return LoadTables(false, Operation.Config.DestinationTableName);
    }

    /// <summary>
    /// Caps BatchSize so that rows times columns stays within 2090: with 10 staging columns the cap
    /// is 2090 / 10 = 209, and a smaller existing BatchSize is kept.
    /// </summary>
    internal override void ReleaseResources()
    {
        const int max = 2090;
        // Delete operations count only key staging columns; other actions count all staging
        // columns.
        var number = Operation.ActionType == BulkOperationActionType.Delete ? Operation.Config.KeyStagingColumns.Count : Operation.Config.StagingColumns.Count;
        // Integer division; zero columns throws DivideByZeroException.
        var result = max / number;

        Operation.BatchSize = Math.Min(Operation.BatchSize, result);
    }

    /// <summary>
    /// Removes every quote and returns the part after the first dot, so "HR"."EMP" becomes EMP.
    /// </summary>
    internal string StripSchemaName(string name)
    {
        name = name.Replace("\"", "");

        if (name.Contains("."))
            return name.Split('.')[1];

        return name;
    }

    internal override BulkOperationExecutor Dialect { get { return WriteStep; } }

    /// <summary>
    /// Must run before ExecuteActions, which takes the returned contexts.
    /// </summary>
    internal override List<BulkOperationContext> CreateActions()
    {
        return ReadStep.Execute(Operation);
    }

    internal override void ExecuteActions(List<BulkOperationContext> mappings)
    {
        WriteStep.Execute(mappings);
    }

    internal override string GetWorkingTableName()
    {
        return GetInformationSchemaKey(Operation.Config.DestinationTableName);
    }

    /// <summary>
    /// Opens a connection to read DataSource and Database, so every key lookup connects; the key is
    /// the type's full name, a semicolon, then data source, database and quoted table joined by
    /// dots.
    /// </summary>
    internal virtual string GetInformationSchemaKey(string tableName)
    {
        using (var context = new ProviderConnectionOpener(Operation))
        {
            var conn = context.Connection;

            return this.GetType().FullName + ";" + conn.DataSource + "." + conn.Database + "." + GetDropTableSql(tableName);
        }
    }

    /// <summary>
    /// True when the table is not yet cached, which makes LoadTables keep it for loading.
    /// </summary>
    bool QueryInformationSchemaTable(string table)
    {
        return !InformationSchemaManager.TableCache.ContainsKey(GetInformationSchemaKey(table));
    }
}

#pragma warning restore 618
