/*
 * Reads Oracle table metadata for bulk operations and passes the bulk work itself to a runner and
 * a writer. Table names are first quoted by GetDropTableSql; LoadTable then opens a connection,
 * and ReadTableSchemas runs a zero-row SELECT per name through a logged reader, turns each schema
 * row into a ColumnInfo and looks up the sequence behind an identity column. LoadTable indexes the
 * columns by name and stores each table in the shared InformationSchemaManager.TableCache under a
 * key that GetCacheKey builds from the connection's data source, database and quoted name.
 * CreateActions and ExecuteActions pass straight through to BulkReader and BulkWriter.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Z.BulkOperations;
using Z.BulkOperations.Internal;

internal class OracleSchemaReader : BulkOperationProviderBase
{
    /// <summary>
    /// Runs the command as a reader, logging start and completion whenever a Logger is set or
    /// UseLogDump is on; the completion entry is labelled "SqlDataReader" whatever the provider.
    /// </summary>
    public virtual DbDataReader ExecuteTrackedReader(DbCommand command, System.Data.CommandBehavior behavior, BulkOperation operation, int attempt = 0 /* default value */)
    {
        Action<string> logger = operation.Logger;

        // With no logger, the start is logged only under UseLogDump, so both branches end up under
        // the same condition as the completion log below.
        if (logger is null)
        {
            if (operation.UseLogDump)
                operation.LogCommandStart(command);
        }
        else
            operation.LogCommandStart(command);

        DbDataReader reader = command.ExecuteReader(behavior);

        if (operation.Logger is object || operation.UseLogDump)
            operation.LogCommandCompleted(command, "SqlDataReader");

        return reader;
    }

    internal override string QualifyTableName(string tableName)
    {
        return $"\"{tableName}\"";
    }

    /// <summary>
    /// Produces the quoted form used for SQL text and cache keys, e.g. EMP becomes "EMP" and HR.EMP
    /// becomes "HR"."EMP"; a name that already starts with a quote is returned unchanged.
    /// </summary>
    internal override string GetDropTableSql(string tableName)
    {
        if (tableName.StartsWith_InvariantCulture_Core("\"") == true)
        {
            return tableName;
        }

        if (tableName.Contains("."))
        {
            // Only the first two dot-separated parts are kept, so a name with more dots loses the
            // rest.
            string schemaName = tableName.Split('.')[0];
            string name = tableName.Split('.')[1];
            return $"\"{schemaName}\".\"{name}\"";
        }

        return $"\"{tableName}\"";
    }

    /// <summary>
    /// Returns the schema of the first table read, or null when there is nothing left to load, e.g.
    /// all names are already cached and onlyUncached is true.
    /// </summary>
    internal Z.BulkOperations.Internal.InformationSchema.Table LoadTable(bool onlyUncached, params string[] tableNames)
    {
        // Names are quoted before the cache check, so IsNotCached builds the same key that the
        // caching step below stores.
        string[] quotedNames = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(tableNames, GetDropTableSql));
        tableNames = quotedNames;

        if (onlyUncached == true)
            tableNames = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(tableNames, IsNotCached));

        if (tableNames.Length == 0)
            return null;

        Dictionary<string, Z.BulkOperations.Internal.InformationSchema.Table> tables = new Dictionary<string, Z.BulkOperations.Internal.InformationSchema.Table>();

        using (var connection = new ProviderConnectionOpener(Operation))
            tables = System.Linq.Enumerable.ToDictionary(ReadTableSchemas(connection, tableNames), t => t.Name);

        foreach (var entry in tables)
        {
            var table = entry.Value;

            foreach (var column in table.Columns)
            {
                // ColumnsByName uses Add, so two columns with exactly the same name would throw
                // here.
                table.ColumnsByName.Add(column.Name, column);

                // The first column under a name goes into ColumnsByNameIgnoreCase; any later
                // column whose name is already a key there is recorded in ColumnNameSet instead.
                if (table.ColumnsByNameIgnoreCase.ContainsKey(column.Name))
                    table.ColumnNameSet.Add(column.Name);
                else
                    table.ColumnsByNameIgnoreCase.Add(column.Name, column);
            }

            var cacheKey = GetCacheKey(table.Name);
            // AddOrUpdate replaces any cached entry, so a reload with onlyUncached false refreshes
            // the shared cache.
            Z.BulkOperations.InformationSchemaManager.TableCache.AddOrUpdate(cacheKey, table, (key, existing) => table);
        }

        // First throws if ReadTableSchemas returned no tables; the result is whichever entry the
        // dictionary enumerates first.
        var first = System.Linq.Enumerable.First(tables);
        return first.Value;
    }

    internal List<Z.BulkOperations.Internal.InformationSchema.Table> ReadTableSchemas(ProviderConnectionOpener connection, params string[] tableNames)
    {
        List<Z.BulkOperations.Internal.InformationSchema.Table> tables = new List<Z.BulkOperations.Internal.InformationSchema.Table>();

        foreach (string tableName in tableNames)
        {
            // ROWNUM = 0 matches no rows, so the query returns only column metadata; tableName is
            // spliced into the SQL text, which is why it must already be quoted.
            string query = $"SELECT * FROM {tableName} WHERE ROWNUM = 0";

            using (var command = connection.Connection.CreateCommand())
            {
                command.Transaction = Operation.Transaction;
                command.CommandText = query;

                // KeyInfo asks the provider to include key and identity details in the schema
                // table read below.
                using (System.Data.Common.DbDataReader reader = ExecuteTrackedReader(command, System.Data.CommandBehavior.KeyInfo, Operation, 0))
                {
                    // One Table is built per result set, each named after the requested table.
                    do
                    {
                        System.Data.DataTable schemaTable = reader.GetSchemaTable_Core();

                        Z.BulkOperations.Internal.InformationSchema.Table table = new Z.BulkOperations.Internal.InformationSchema.Table();
                        table.Name = tableName;
                        tables.Add(table);

                        foreach (System.Data.DataRow row in schemaTable.Rows)
                        {
                            ColumnInfo column = new ColumnInfo();
                            // The fields are filled from the schema row as written: Precision
                            // holds the ordinal, Scale the column size, IsIdentity the IsKey flag,
                            // IsNullable the IsIdentity flag and DefaultValue the provider type;
                            // the checks below read these fields with that meaning.
                            column.UdtName = $"COL_{Convert.ToInt32(row["ColumnOrdinal"])}";
                            column.TypeName = $"\"{row["ColumnName"]}\"";
                            column.Name = row["ColumnName"].ToString();
                            column.Precision = Convert.ToInt32(row["ColumnOrdinal"]);
                            column.Scale = Convert.ToInt32(row["ColumnSize"]);
                            column.IsIdentity = Convert.ToBoolean(row["IsKey"]);
                            column.IsNullable = Convert.ToBoolean(row["IsIdentity"]);
                            column.DefaultValue = (int)row["ProviderType"];

                            int providerType = (int)row["ProviderType"];
                            int columnSize = Convert.ToInt32(row["ColumnSize"]);
                            // NumericPrecision and NumericScale may be DBNull, so they become null
                            // here and drive the NUMBER formatting.
                            int? precision = (row["NumericPrecision"] != System.DBNull.Value ? (int?)Convert.ToInt32(row["NumericPrecision"]) : default(int?));
                            int? scale = (row["NumericScale"] != System.DBNull.Value ? (int?)Convert.ToInt32(row["NumericScale"]) : default(int?));

                            // Schema receives the Oracle type text for each listed ProviderType
                            // code; codes with no assignment, and the default case, leave Schema
                            // unset.
                            switch (providerType)
                            {
                                case 101:
                                    column.Schema = "BFILE";
                                    break;

                                case 102:
                                    column.Schema = "BLOB";
                                    break;

                                case 103:
                                    column.Schema = "BYTE";
                                    break;

                                case 104:
                                    column.Schema = "CHAR(" + columnSize + ")";
                                    break;

                                case 105:
                                    column.Schema = "CLOB";
                                    break;

                                case 106:
                                    column.Schema = "DATE";
                                    break;

                                case 107:
                                    if (providerType == 107)
                                    {
                                        // Precision null with scale 0 or null, and precision 38
                                        // with scale 127, all give plain NUMBER; precision 10 with
                                        // scale 2 gives NUMBER(10,2).
                                        if (precision == null && scale == 0)
                                            column.Schema = "NUMBER";
                                        else if (precision == null && scale == null)
                                            column.Schema = "NUMBER";
                                        else if (precision == 38 && scale == 127)
                                            column.Schema = "NUMBER";
                                        else
                                            column.Schema = "NUMBER(" + precision + "," + scale + ")";
                                    }

                                    break;

                                case 108:
                                    {
                                        break;
                                    }

                                case 109:
                                    column.Schema = "LONG";
                                    break;

                                case 110:
                                    column.Schema = "LONGRAW";
                                    break;

                                case 111:
                                case 112:
                                case 113:
                                    break;

                                case 114:
                                    column.Schema = $"INTERVAL DAY({precision}) TO SECOND({scale})";
                                    break;

                                case 115:
                                    column.Schema = $"INTERVAL YEAR({precision}) TO MONTH";
                                    break;

                                case 116:
                                    column.Schema = "NCLOB";
                                    break;

                                case 117:
                                    column.Schema = "NCHAR(" + columnSize + ")";
                                    break;

                                case 119:
                                    column.Schema = "NVARCHAR2(" + columnSize + ")";
                                    break;

                                case 120:
                                    column.Schema = "RAW(" + columnSize + ")";
                                    break;

                                case 121:
                                case 122:
                                    break;

                                case 123:
                                    // The fractional-seconds digits come from NumericScale, e.g.
                                    // scale 6 gives TIMESTAMP(6).
                                    column.Schema = "TIMESTAMP(" + scale + ")";
                                    break;

                                case 124:
                                case 125:
                                    break;

                                case 126:
                                    column.Schema = "VARCHAR2(" + columnSize + ")";
                                    break;

                                case 127:
                                case 128:
                                case 129:
                                case 130:
                                case 132:
                                    break;

                                default:
                                    break;
                            }

                            // Because IsNullable holds the IsIdentity flag, this picks the
                            // identity column; with several, the last one wins.
                            if (column.IsNullable == true)
                                table.Identity = column;

                            // IsIdentity holds the IsKey flag, so this collects the primary key
                            // columns in schema order.
                            if (column.IsIdentity == true)
                                table.PrimaryKeyColumns.Add(column);

                            table.Columns.Add(column);
                        }
                    }
                    while (reader.NextResult());
                }

                // Runs after the reader's using block has closed, so the same command can be
                // reused for the sequence lookup.
                if (tables.Last().Identity is object)
                {
                    // The dictionary views compare against bare names, so quotes and schema are
                    // stripped, e.g. "HR"."EMP" becomes EMP.
                    string unqualifiedName = GetUnqualifiedName(tableName);
                    // Joins the identity-column dictionary to find the sequence object and returns
                    // its owner and name as "OWNER"."NAME without the last quote.
                    command.CommandText = @"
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
                    DbParameter tableNameParameter = command.CreateParameter();
                    tableNameParameter.ParameterName = "tableName";
                    tableNameParameter.Value = unqualifiedName;
                    command.Parameters.Add(tableNameParameter);

                    DbParameter columnNameParameter = command.CreateParameter();
                    columnNameParameter.ParameterName = "columnName";
                    columnNameParameter.Value = tables.Last().Identity.Name;
                    command.Parameters.Add(columnNameParameter);

                    // Adds the closing quote to the sequence name; this step expects the lookup to
                    // return a row, since ToString is called on the scalar directly.
                    string sequenceName = command.ExecuteScalar().ToString() + '"';
                    tables.Last().Schema = sequenceName;
                }
            }
        }

        return tables;
    }

    /// <summary>
    /// Loads the destination table even if it is cached, so the cache entry is always refreshed.
    /// </summary>
    internal override Z.BulkOperations.Internal.InformationSchema.Table GetTableSchema()
    {
        return LoadTable(false, Operation.Config.DestinationTableName);
    }

    /// <summary>
    /// Drops every quote and keeps the part after the first dot, e.g. "HR"."EMP" gives EMP and
    /// "EMP" gives EMP.
    /// </summary>
    internal string GetUnqualifiedName(string tableName)
    {
        string unquoted = tableName.Replace("\"", "");
        tableName = unquoted;

        if (!tableName.Contains("."))
            return tableName;

        return tableName.Split('.')[1];
    }

    internal override BulkOperationExecutor Dialect => BulkWriter;

    internal override List<BulkOperationContext> CreateActions()
    {
        return BulkReader.Execute(Operation);
    }

    internal override void ExecuteActions(List<BulkOperationContext> actions)
    {
        BulkWriter.Execute(actions);
    }

    internal override void ReleaseResources()
    {
    }

    internal override System.String GetWorkingTableName()
    {
        // The working table name is the full cache key, not a bare table name.
        return GetCacheKey(Operation.Config.DestinationTableName);
    }

    /// <summary>
    /// Key format is runtime type name;DataSource.Database.quoted name, e.g. for HR.EMP it ends in
    /// ."HR"."EMP"; a connection is opened for each call only to read those two properties.
    /// </summary>
    internal virtual System.String GetCacheKey(String tableName)
    {
        using (var opener = new ProviderConnectionOpener(Operation))
        {
            var connection = opener.Connection;
            return GetType().FullName + ";" + connection.DataSource + "." + connection.Database + "." + GetDropTableSql(tableName);
        }
    }

    /// <summary>
    /// Used as the LoadTable filter; it opens its own connection through GetCacheKey for every name
    /// it checks.
    /// </summary>
    private bool IsNotCached(string tableName)
    {
        return !Z.BulkOperations.InformationSchemaManager.TableCache.ContainsKey(GetCacheKey(tableName));
    }

    /// <summary>
    /// Backs both Dialect and ExecuteActions, so one writer instance serves this reader for its
    /// lifetime.
    /// </summary>
    internal BulkCommandBase BulkWriter = new BulkCommandBase();
    /// <summary>
    /// Builds the action list from Operation in CreateActions.
    /// </summary>
    internal BulkOperationRunner BulkReader = new BulkOperationRunner();
}
