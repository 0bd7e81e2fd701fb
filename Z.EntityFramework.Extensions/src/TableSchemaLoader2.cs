/*
 * Reads Oracle table metadata for a bulk operation and stores it in the shared
 * InformationSchemaManager.TableCache. LoadTableSchema converts the requested names, optionally
 * skips names already cached, and calls ReadColumnSchemas. ReadColumnSchemas runs a zero-row
 * SELECT with key info per table to build Table and ColumnInfo objects, finds the sequence behind
 * an identity column, and may create a global temporary table. LoadTableSchema then indexes the
 * columns by name and caches each table under a key of loader type, data source, database and
 * table name. Readers run through ExecuteReaderWithRetry, which retries transient SqlException
 * errors.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using Z.BulkOperations;
using Z.BulkOperations.Internal;
using Z.BulkOperations.Internal.InformationSchema;

internal class TableSchemaLoader2 : OracleSchemaLoader
{
    /// <summary>
    /// Logs the command start and, with the label SqlDataReader, its completion when a logger or
    /// log dump is active. Only SqlException is caught, so exceptions of other types propagate
    /// without being logged here.
    /// </summary>
    public override DbDataReader ExecuteReaderWithRetry(DbCommand dbCommand, CommandBehavior commandBehavior, BulkOperation bulkOperation, int numberOfRetries = 0)
    {
        try
        {
            if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
            {
                bulkOperation.LogCommandStart(dbCommand);
            }

            var dataReader = dbCommand.ExecuteReader(commandBehavior);
            if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
            {
                bulkOperation.LogCommandCompleted(dbCommand, "SqlDataReader");
            }

            return dataReader;
        }
        catch (SqlException ex)
        {
            // A transient error goes to RetryOnTransientError with a callback that reruns this
            // method with the retry count it is given. Any other SqlException is logged and
            // rethrown with its original stack trace.
            if (TransientErrorDetector.IsTransient(ex))
            {
                return RetryOnTransientError<DbDataReader>(bulkOperation, numberOfRetries, ex, retry => ExecuteReaderWithRetry(dbCommand, commandBehavior, bulkOperation, retry));
            }

            if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
            {
                bulkOperation.LogException(ex);
            }

            throw;
        }
    }

    /// <summary>
    /// The write step becomes OracleBulkWriter and the read step DefaultSchemaLoader.
    /// </summary>
    public TableSchemaLoader2()
    {
        WriteStep = new OracleBulkWriter();
        ReadStep = new DefaultSchemaLoader();
    }

    /// <summary>
    /// For loader type T, data source S, database D and converted name N, the key is "T;S.D.N",
    /// where N is the GetDropTableSql result. Each call opens its own connection scope through
    /// FallbackConnectionOpener.
    /// </summary>
    internal override string GetInformationSchemaKey(string tableName)
    {
        using (var dbProviderContext = new FallbackConnectionOpener(Operation))
        {
            var dbConnection = dbProviderContext.Connection;
            return GetType().FullName + ";" + dbConnection.DataSource + "." + dbConnection.Database + "." + GetDropTableSql(tableName);
        }
    }

    /// <summary>
    /// Returns the schema of the first loaded table. It returns null when no names are given or,
    /// with forceUpdate, when every name is already cached.
    /// </summary>
    internal Table LoadTableSchema(bool forceUpdate, params string[] tableName)
    {
        var tableNames = tableName.Select(GetDropTableSql).ToArray();

        if (tableNames.Length == 0)
        {
            return null;
        }

        if (forceUpdate)
        {
            // With forceUpdate, only names whose cache key is absent are kept; each check opens a
            // connection to build the key.
            tableNames = tableNames.Where(IsRelevantTableName).ToArray();

            if (tableNames.Length == 0)
            {
                return null;
            }
        }

        var tables = new Dictionary<string, Table>();

        using (var dbProviderContext = new FallbackConnectionOpener(Operation))
        {
            // Tables are keyed by Name, so a repeated input name produces two Tables with one key
            // and makes ToDictionary throw.
            tables = ReadColumnSchemas(dbProviderContext, tableNames).ToDictionary(x => x.Name);
        }

        foreach (var table in tables)
        {
            var tableRef = table.Value;

            foreach (var column in tableRef.Columns)
            {
                // Every column goes into ColumnsByName. A name already present in
                // ColumnsByNameIgnoreCase goes into ColumnNameSet instead, and the first column
                // with that name stays in the ignore-case index.
                tableRef.ColumnsByName.Add(column.Name, column);
                if (tableRef.ColumnsByNameIgnoreCase.ContainsKey(column.Name)) // Duplicate column in source columns are not valid
                {
                    tableRef.ColumnNameSet.Add(column.Name);
                }
                else
                {
                    tableRef.ColumnsByNameIgnoreCase.Add(column.Name, column);
                }
            }

            var keyTable = GetInformationSchemaKey(tableRef.Name);
            // The update callback returns tableRef, so any cached entry is replaced and a reload
            // always refreshes the cache.
            InformationSchemaManager.TableCache.AddOrUpdate(keyTable, tableRef, (key, oldValue) => tableRef);
        }

        // The do-while body runs at least once per reader, so every name yields a Table and First
        // cannot find the dictionary empty.
        return tables.First().Value;
    }

    internal List<Table> ReadColumnSchemas(FallbackConnectionOpener dbProviderContext, params string[] tableName)
    {
        var tables = new List<Table>();
        foreach (var item in tableName)
        {
            // ROWNUM = 0 matches no row, so only column metadata comes back. The name is placed
            // into the SQL text as given.
            var sql = string.Format("SELECT * FROM {0} WHERE ROWNUM = 0", item);
            using (var dbCommand = dbProviderContext.Connection.CreateCommand())
            {
                // The operation's transaction is attached, so the query runs within it when one is
                // active.
                dbCommand.Transaction = Operation.Transaction;
                dbCommand.CommandText = sql;

                // KeyInfo makes the schema table carry key information, which fills the IsKey
                // values read below.
                using (var dataReader = ExecuteReaderWithRetry(dbCommand, CommandBehavior.KeyInfo, Operation))
                {
                    // Each result set of the reader becomes its own Table with the same name.
                    do
                    {
                        var tableSchema = CoreExtensions.GetSchemaTable_Core(dataReader);
                        var tableTmp = new Table { Name = item };
                        tables.Add(tableTmp);

                        foreach (DataRow row in tableSchema.Rows)
                        {
                            // Some properties hold other schema fields. Ordinal 3 gives UdtName
                            // COL_3 and Precision 3, ColumnSize goes into Scale, IsKey into
                            // IsIdentity, and ProviderType into DefaultValue. IsNullable is true
                            // when IdentityType is 2 or 3. TypeName is the column name in double
                            // quotes.
                            var column = new ColumnInfo
                                {
                                    UdtName = string.Concat("COL_", Convert.ToInt32(row["ColumnOrdinal"])),
                                    TypeName = string.Concat('"', row["ColumnName"], '"'),
                                    Name = row["ColumnName"].ToString(),
                                    Precision = Convert.ToInt32(row["ColumnOrdinal"]),
                                    Scale = Convert.ToInt32(row["ColumnSize"]),
                                    IsIdentity = Convert.ToBoolean(row["IsKey"]),
                                    IsNullable = Convert.ToInt32(row["IdentityType"]) == 3 || Convert.ToInt32(row["IdentityType"]) == 2,
                                    DefaultValue = (int)row["ProviderType"],
                                };
                            var specificType = (int)row["ProviderType"];
                            var size = Convert.ToInt32(row["ColumnSize"]);
                            // A DBNull precision or scale becomes null. The int? comparisons below
                            // are then false for == and true for !=.
                            var precision = row["NumericPrecision"] == DBNull.Value ? (int?)null : Convert.ToInt32(row["NumericPrecision"]);
                            var scale = row["NumericScale"] == DBNull.Value ? (int?)null : Convert.ToInt32(row["NumericScale"]);
                            var typeName = row["TypeName"].ToString();

                            // For type 19 with precision 0 and scale 0 or -127, the size is used,
                            // so size 22 gives TypeName(22). With a nonzero precision and scale
                            // -127, the precision is used instead, so precision 10 gives
                            // TypeName(10).
                            if (specificType == 19 && ((precision == 0 && scale == 0) || (precision == 0 && scale == -127)))
                            {
                                column.Schema = string.Format("{0}({1})", typeName, size);
                            }
                            else if (specificType == 19 && (precision != 0 && scale == -127))
                            {
                                column.Schema = string.Format("{0}({1})", typeName, precision);
                            }
                            else if (specificType == 16 || specificType == 18 || specificType == 22 || specificType == 28)
                            {
                                column.Schema = string.Format("{0}({1})", typeName, size);
                            }
                            else if (specificType == 27)
                            {
                                column.Schema = string.Format("TIMESTAMP ({0}) WITH TIME ZONE", scale);
                            }
                            else if (specificType == 12)
                            {
                                column.Schema = string.Format("INTERVAL DAY ({0}) TO SECOND ({1})", precision, scale);
                            }
                            else
                            {
                                // Precision and scale pick the form: 0 and 0 gives the bare type
                                // name, 0 and 5 gives TypeName(5), 10 and 0 gives TypeName(10),
                                // and 10 and 2 gives TypeName(10, 2). When both are null, the last
                                // branch is taken.
                                if (precision == 0 && scale == 0)
                                {
                                    column.Schema = typeName;
                                }
                                else if (precision == 0 && scale != 0)
                                {
                                    column.Schema = string.Format("{0}({1})", typeName, scale);
                                }
                                else if (precision != 0 && scale == 0)
                                {
                                    column.Schema = string.Format("{0}({1})", typeName, precision);
                                }
                                else
                                {
                                    column.Schema = string.Format("{0}({1}, {2})", typeName, precision, scale);
                                }
                            }

                            // The column flagged through IdentityType becomes the table's
                            // identity; if several are flagged, the last one wins.
                            if (column.IsNullable)
                            {
                                tableTmp.Identity = column;
                            }

                            // Columns reported as keys join PrimaryKeyColumns in the order the
                            // schema table lists them.
                            if (column.IsIdentity)
                            {
                                tableTmp.PrimaryKeyColumns.Add(column);
                            }

                            tableTmp.Columns.Add(column);
                        }

                    } while (dataReader.NextResult());
                }

                // proceed to identity value
                if (tables.Last().Identity != null)
                {
                    // Only the last Table built for this name is checked. Its identity column's
                    // sequence is found by matching the name from StripSchemaName and the column
                    // name against the identity-sequence dictionary.
                    var tableWithOracleSchemaName = StripSchemaName(item);
                    dbCommand.CommandText = @"
select  '""' || s.owner || '""' || '.""' || s.object_name sequence_name
from  all_objects s,
      all_objects o,
      all_tab_columns c,
      sys.idnseq$ i
where o.object_name = :tableName
      and c.owner = o.owner
      and c.table_name = o.object_name
      and c.column_name = :columnName
      and i.obj# = o.object_id
      and i.intcol# = c.column_id
      and s.object_id = i.seqobj#
";
                    var tableNameParameter = dbCommand.CreateParameter();
                    tableNameParameter.ParameterName = "tableName";
                    tableNameParameter.Value = (object)tableWithOracleSchemaName ?? DBNull.Value;
                    dbCommand.Parameters.Add(tableNameParameter);
                    var columnNameParameter = dbCommand.CreateParameter();
                    columnNameParameter.ParameterName = "columnName";
                    columnNameParameter.Value = (object)tables.Last().Identity.Name ?? DBNull.Value;
                    dbCommand.Parameters.Add(columnNameParameter);
                    // The query returns "OWNER"."NAME without the final quote, so one quote is
                    // appended before the result is stored in Table.Schema. Clearing the
                    // parameters lets the same command run the next script.
                    var name = dbCommand.ExecuteScalar().ToString() + "\"";
                    dbCommand.Parameters.Clear();

                    tables.Last().Schema = name;
                }

                // A PL/SQL block creates the global temporary table when the tab view has no entry
                // for it. ON COMMIT PRESERVE ROWS keeps its rows for the session. The block runs
                // once per table name, and the check makes repeat runs do nothing.
                if (Operation.UseOracleGlobalSequenceIndexTable)
                {
                    try
                    {
                        dbCommand.CommandText = @"
declare n number(10);

begin
   select count(*) into n from tab where tname='QUARORIX_SEQUENCE_INDEX_V1';

   if (n = 0) then 
      execute immediate 
      'CREATE GLOBAL TEMPORARY TABLE QUARORIX_SEQUENCE_INDEX_V1 (DRALAVEL_INDEX NUMBER, SEQUENCE_NUMBER NUMBER) ON COMMIT PRESERVE ROWS';
   end if;
end;
";
                        dbCommand.ExecuteNonQuery();
                    }
                    catch (Exception)
                    {
                        // Any failure turns the option off for this operation instead of failing
                        // the schema load.
                        Operation.UseOracleGlobalSequenceIndexTable = false;
                    }
                }
            }
        }

        return tables;
    }

    /// <summary>
    /// Because forceUpdate is false, every call re-reads the destination table and replaces its
    /// cache entry.
    /// </summary>
    internal override Table GetTableSchema()
    {
        return LoadTableSchema(false, Operation.Config.DestinationTableName);
    }

    #region Helper method(s)

    /// <summary>
    /// True when the table has no cache entry yet.
    /// </summary>
    private bool IsRelevantTableName(string tableName)
    {
        return !InformationSchemaManager.TableCache.ContainsKey(GetInformationSchemaKey(tableName));
    }

    #endregion
}
