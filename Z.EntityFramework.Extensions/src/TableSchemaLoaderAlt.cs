/*
 * Reads Oracle table metadata for a bulk operation and stores it in
 * InformationSchemaManager.TableCache. LoadTableSchema converts the requested names, optionally
 * drops names already cached, and calls ReadColumnSchemas. ReadColumnSchemas runs a zero-row
 * SELECT with key info per table, maps each schema-table row to a ColumnInfo whose Oracle type
 * text comes from the provider type code, and looks up the sequence of an identity column. The
 * tables then get their column indexes and are cached under a key of loader type, data source,
 * database and table name. Connections open through TypedConnectionOpener, and readers run through
 * ExecuteTrackedReader, which logs but never retries.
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

internal class TableSchemaLoaderAlt : OracleSchemaReader
{
    /// <summary>
    /// Logs the command start and, with the label SqlDataReader, its completion when a logger or
    /// log dump is active. A SqlException is logged and rethrown with its original stack trace;
    /// exceptions of other types pass through without being logged here.
    /// </summary>
    public override DbDataReader ExecuteTrackedReader(DbCommand dbCommand, CommandBehavior commandBehavior, BulkOperation bulkOperation, int numberOfRetries = 0)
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
            if (bulkOperation.Logger != null || bulkOperation.UseLogDump)
            {
                bulkOperation.LogException(ex);
            }

            throw;
        }
    }

    /// <summary>
    /// The bulk writer becomes OracleCommandExecutor and the bulk reader DefaultProviderHelper.
    /// </summary>
    public TableSchemaLoaderAlt()
    {
        BulkWriter = new OracleCommandExecutor();
        BulkReader = new DefaultProviderHelper();
    }

    /// <summary>
    /// For loader type T, data source S, database D and converted name N, the key is "T;S.D.N",
    /// where N is the GetDropTableSql result. Each call opens its own connection scope through
    /// TypedConnectionOpener, so building a key costs a connection open.
    /// </summary>
    internal override string GetCacheKey(string tableName)
    {
        using (var dbProviderContext = new TypedConnectionOpener(Operation))
        {
            var dbConnection = dbProviderContext.Connection;
            return GetType().FullName + ";" + dbConnection.DataSource + "." + dbConnection.Database + "." + GetDropTableSql(tableName);
        }
    }

    /// <summary>
    /// Returns the schema of the first loaded table. It returns null when no names are given or,
    /// with forceUpdate, when every name already has a cache entry.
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
            // With forceUpdate, only names whose cache key is absent are kept, and each check
            // builds a key through its own connection scope.
            tableNames = tableNames.Where(IsRelevantTableName).ToArray();

            if (tableNames.Length == 0)
            {
                return null;
            }
        }

        var tables = new Dictionary<string, Table>();

        using (var dbProviderContext = new TypedConnectionOpener(Operation))
        {
            // Tables are keyed by Name, so a repeated input name yields two Tables with one key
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

            var keyTable = GetCacheKey(tableRef.Name);
            // The update callback returns tableRef, so an existing entry is overwritten and every
            // load refreshes the shared cache.
            InformationSchemaManager.TableCache.AddOrUpdate(keyTable, tableRef, (key, oldValue) => tableRef);
        }

        // The do-while body runs at least once per reader, so each name yields a Table and First
        // cannot find the dictionary empty.
        return tables.First().Value;
    }

    internal List<Table> ReadColumnSchemas(TypedConnectionOpener dbProviderContext, params string[] tableName)
    {
        var tables = new List<Table>();
        foreach (var item in tableName)
        {
            // ROWNUM = 0 matches no row, so the reader carries only column metadata. The table
            // name is placed into the SQL text as given.
            var sql = string.Format("SELECT * FROM {0} WHERE ROWNUM = 0", item);
            using (var dbCommand = dbProviderContext.Connection.CreateCommand())
            {
                // The operation's transaction is attached, so the query runs within it when one is
                // active.
                dbCommand.Transaction = Operation.Transaction;
                dbCommand.CommandText = sql;

                // KeyInfo makes the schema table include key information, which supplies the IsKey
                // values read below.
                using (var dataReader = ExecuteTrackedReader(dbCommand, CommandBehavior.KeyInfo, Operation))
                {
                    // Each result set becomes its own Table with the same name, and it is added to
                    // the list before its columns are filled.
                    do
                    {
                        var tableSchema = CoreExtensions.GetSchemaTable_Core(dataReader);
                        var tableTmp = new Table { Name = item };
                        tables.Add(tableTmp);

                        foreach (DataRow row in tableSchema.Rows)
                        {
                            // The schema-table fields are stored in ColumnInfo properties whose
                            // names differ from the fields, for example ordinal in Precision and
                            // size in Scale, IsKey in IsIdentity and IsIdentity in IsNullable.
                            var column = new ColumnInfo
                            {
                                UdtName = string.Concat("COL_", Convert.ToInt32(row["ColumnOrdinal"])),
                                TypeName = string.Concat('"', row["ColumnName"], '"'),
                                Name = row["ColumnName"].ToString(),
                                Precision = Convert.ToInt32(row["ColumnOrdinal"]),
                                Scale = Convert.ToInt32(row["ColumnSize"]),
                                IsIdentity = Convert.ToBoolean(row["IsKey"]),
                                IsNullable = Convert.ToBoolean(row["IsIdentity"]),
                                DefaultValue = (int)row["ProviderType"],
                            };
                            // The provider type code picks which Oracle type text is written into
                            // column.Schema below.
                            var specificType = (int)row["ProviderType"];
                            var size = Convert.ToInt32(row["ColumnSize"]);
                            // A DBNull precision or scale becomes null, which the NUMBER checks
                            // below test for explicitly.
                            var precision = row["NumericPrecision"] == DBNull.Value ? (int?)null : Convert.ToInt32(row["NumericPrecision"]);
                            var scale = row["NumericScale"] == DBNull.Value ? (int?)null : Convert.ToInt32(row["NumericScale"]);

                            // Codes 101, 102, 103, 105, 106, 109, 110 and 116 map to fixed names
                            // such as BFILE, BLOB, CLOB, DATE, LONG and NCLOB, with no size or
                            // precision.
                            if (specificType == 101)
                            {
                                column.Schema = "BFILE";
                            }
                            else if (specificType == 102)
                            {
                                column.Schema = "BLOB";
                            }
                            else if (specificType == 103)
                            {
                                column.Schema = "BYTE";
                            }
                            else if (specificType == 104)
                            {
                                // CHAR, NCHAR, NVARCHAR2, RAW and VARCHAR2 take the column size,
                                // so size 50 gives CHAR(50) here and VARCHAR2(50) for code 126.
                                column.Schema = "CHAR(" + size + ")";
                            }
                            else if (specificType == 105)
                            {
                                column.Schema = "CLOB";
                            }
                            else if (specificType == 106)
                            {
                                column.Schema = "DATE";
                            }
                            else if (specificType == 107)
                            {
                                // NUMBER stays bare when precision is null and scale is 0 or null,
                                // or when precision is 38 and scale 127. Otherwise both are
                                // written, so precision 10 with scale 2 gives NUMBER(10,2).
                                if (precision == null && (scale == 0 || scale == null))
                                {
                                    column.Schema = "NUMBER";
                                }
                                else if ((precision == 38) && (scale == 127))
                                {
                                    column.Schema = "NUMBER";
                                }
                                else
                                {
                                    column.Schema = "NUMBER(" + precision + "," + scale + ")";
                                }
                            }
                            else if (specificType == 108)
                            {
                            }
                            else if (specificType == 109)
                            {
                                column.Schema = "LONG";
                            }
                            else if (specificType == 110)
                            {
                                column.Schema = "LONGRAW";
                            }
                            else if (specificType == 111)
                            {
                            }
                            else if (specificType == 112)
                            {
                            }
                            else if (specificType == 113)
                            {
                            }
                            else if (specificType == 114)
                            {
                                // Precision 2 with scale 6 gives INTERVAL DAY(2) TO SECOND(6). For
                                // code 115, precision 2 gives INTERVAL YEAR(2) TO MONTH.
                                column.Schema = string.Format("INTERVAL DAY({0}) TO SECOND({1})", precision, scale);
                            }
                            else if (specificType == 115)
                            {
                                column.Schema = string.Format("INTERVAL YEAR({0}) TO MONTH", precision);
                            }
                            else if (specificType == 116)
                            {
                                column.Schema = "NCLOB";
                            }
                            else if (specificType == 117)
                            {
                                column.Schema = "NCHAR(" + size + ")";
                            }
                            else if (specificType == 119)
                            {
                                column.Schema = "NVARCHAR2(" + size + ")";
                            }
                            else if (specificType == 120)
                            {
                                column.Schema = "RAW(" + size + ")";
                            }
                            else if (specificType == 121)
                            {
                            }
                            else if (specificType == 122)
                            {
                            }
                            else if (specificType == 123)
                            {
                                // The scale holds the fractional-second digits here, so scale 6
                                // gives TIMESTAMP(6).
                                column.Schema = "TIMESTAMP(" + scale + ")";
                            }
                            else if (specificType == 124)
                            {
                            }
                            else if (specificType == 125)
                            {
                            }
                            else if (specificType == 126)
                            {
                                column.Schema = "VARCHAR2(" + size + ")";
                            }
                            else if (specificType == 127)
                            {
                            }
                            else if (specificType == 128)
                            {
                            }
                            else if (specificType == 129)
                            {
                            }
                            else if (specificType == 130)
                            {
                            }
                            else if (specificType == 132)
                            {
                            }

                            // IsNullable holds the IsIdentity flag, so this picks the identity
                            // column whose sequence is looked up below.
                            if (column.IsNullable)
                            {
                                // When several columns carry the flag, the last one listed becomes
                                // the identity.
                                tableTmp.Identity = column;
                            }

                            // Columns reported as keys join PrimaryKeyColumns in the order the
                            // schema table lists them, and every column is then appended to
                            // Columns.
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
                    // sequence is found by matching the GetUnqualifiedName result and the column
                    // name against the identity-sequence dictionary.
                    var tableWithOracleSchemaName = GetUnqualifiedName(item);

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
                    // appended before the result is stored in Table.Schema.
                    var name = dbCommand.ExecuteScalar().ToString() + "\"";
                    // The parameters are cleared so the command carries no bindings once the
                    // lookup has run.
                    dbCommand.Parameters.Clear();

                    tables.Last().Schema = name;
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
    /// True when the table has no cache entry yet, which keeps it for reloading.
    /// </summary>
    private bool IsRelevantTableName(string tableName)
    {
        return !InformationSchemaManager.TableCache.ContainsKey(GetCacheKey(tableName));
    }

    #endregion
}
