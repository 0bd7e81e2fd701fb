/*
 * Loads Oracle table schemas for bulk operations and caches them. GetTableSchema hands the
 * destination name to LoadTable2, which quotes names through GetDropTableSql and can skip cached
 * ones. It reads the rest through ReadTableSchemas on a FallbackConnectionOpener connection.
 * ReadTableSchemas probes each table with a zero-row SELECT and builds ColumnInfo entries from the
 * reader's schema table. When a column is flagged as identity, it looks up that column's sequence
 * in the data dictionary and stores the quoted name in Schema. LoadTable2 then indexes columns by
 * name and stores each table in InformationSchemaManager.TableCache under a GetCacheKey key.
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

// ReSharper disable UseStringInterpolation
// ReSharper disable RedundantStringFormatCall

internal class TableSchemaLoader : OracleSchemaReader
{
    /// <summary>
    /// The completion log entry is labelled "SqlDataReader"; only a SqlException is logged before
    /// being rethrown, and other exceptions pass through unlogged.
    /// </summary>
    public override DbDataReader ExecuteTrackedReader(DbCommand cmd, CommandBehavior behavior, BulkOperation bulk, int tryCount = 0)
    {
        try
        {
            if (bulk.Logger != null || bulk.UseLogDump)
            {
                bulk.LogCommandStart(cmd);
            }

            var reader = cmd.ExecuteReader(behavior);

            if (bulk.Logger != null || bulk.UseLogDump)
            {
                bulk.LogCommandCompleted(cmd, "SqlDataReader");
            }

            return reader;
        }
        catch (SqlException e)
        {
            if (bulk.Logger != null || bulk.UseLogDump)
            {
                bulk.LogSqlError(e);
            }
            throw;
        }
    }

    public TableSchemaLoader()
    {
        BulkWriter = new CommandExecutor();
        BulkReader = new OracleProvider();
    }

    internal override string GetCacheKey(string quotedTableName)
    {
        // A connection is opened just to read DataSource and Database. For table EMP the key is
        // "<full type name>;<DataSource>.<Database>."EMP"", and because GetType is used, a
        // subclass gets its own keys.
        using (var connectionManager = new FallbackConnectionOpener(Operation))
        {
            var connection = connectionManager.Connection;
            return GetType().FullName + ";" + connection.DataSource + "." + connection.Database + "." + GetDropTableSql(quotedTableName);
        }
    }

    internal override string GetDropTableSql(string unquotedName)
    {
        if (EntityFrameworkQuotingProbe.IsDevartOracleQuotingDisabled())
        {
            return unquotedName;
        }

        // Names already starting with a double quote come back unchanged, so calling this on its
        // own output has no further effect.
        if (unquotedName.StartsWith_InvariantCulture_Core("\""))
        {
            return unquotedName;
        }

        // Only the first two dot-separated parts are kept: hr.emp becomes "hr"."emp", and a.b.c
        // becomes "a"."b".
        if (unquotedName.Contains("."))
        {
            var schema = unquotedName.Split('.')[0];
            var name = unquotedName.Split('.')[1];
            return (char) 34 + schema + (char) 34 + '.' + (char) 34 + name + (char) 34;
        }
        else
        {
            return (char) 34 + unquotedName + (char) 34;
        }
    }

    internal override string QualifyTableName(string unquotedName)
    {
        // Unlike GetDropTableSql, the whole name is wrapped once, so hr.emp becomes "hr.emp".
        return EntityFrameworkQuotingProbe.IsDevartOracleQuotingDisabled() ? unquotedName : (char) 34 + unquotedName + (char) 34;
    }

    internal Table LoadTable2(bool isTableDestination, params string[] tableNames)
    {
        // Names are quoted first, so the cache keys and the probe query both use the quoted form;
        // the quoting inside GetCacheKey then changes nothing.
        var tableDbNamesList = tableNames.Select(GetDropTableSql).ToArray();
        tableNames = tableDbNamesList;

        if (isTableDestination)
        {
            // Destination loads skip tables already cached; if every name is cached, the method
            // returns null rather than the cached table.
            tableNames = tableNames.Where(n => InformationSchemaManager.TableCache.ContainsKey(GetCacheKey(n)) == false).ToArray();
        }

        if (tableNames.Length == 0)
        {
            return null;
        }

        var tables = new Dictionary<string, Table>();

        using (var connectionManager = new FallbackConnectionOpener(Operation))
        {
            tables = ReadTableSchemas(connectionManager, tableNames).ToDictionary(t => t.Name);
        }

        for (int i = 0; i < tables.Count; i++)
        {
            var table = tables.ElementAt(i);

            foreach (var column in table.Value.Columns)
            {
                // A name already in ColumnsByNameIgnoreCase goes to ColumnNameSet instead of being
                // added again, so that set collects names that collide under that dictionary's
                // comparer.
                table.Value.ColumnsByName.Add(column.Name, column);

                if (table.Value.ColumnsByNameIgnoreCase.ContainsKey(column.Name))
                {
                    table.Value.ColumnNameSet.Add(column.Name);
                }
                else
                {
                    table.Value.ColumnsByNameIgnoreCase.Add(column.Name, column);
                }
            }

            var quotedTableName = GetCacheKey(table.Value.Name);

            // AddOrUpdate overwrites any existing entry, so a reload replaces the earlier schema.
            InformationSchemaManager.TableCache.AddOrUpdate(quotedTableName, table.Value, (s, t) => table.Value);
        }

        // With several names, the result is whichever table the dictionary enumerates first;
        // GetTableSchema passes a single name.
        return tables.First().Value;
    }

    internal List<Table> ReadTableSchemas(FallbackConnectionOpener connectionManager, params string[] tableNames)
    {
        var tables = new List<Table>();

        foreach (var tableName in tableNames)
        {
            // ROWNUM = 0 matches no rows, so the reader carries only column metadata; KeyInfo asks
            // the provider to fill key details such as IsKey.
            var commandText = string.Format(@"SELECT * FROM {0} WHERE ROWNUM = 0", tableName);

            var command = connectionManager.Connection.CreateCommand();
            try
            {
                // The probe and the later sequence query share this command, so both run under the
                // operation's transaction.
                command.Transaction = Operation.Transaction;
                command.CommandText = commandText;

                using (var reader = ExecuteTrackedReader(command, CommandBehavior.KeyInfo, Operation))
                {
                    // Each result set adds a separate Table with the same name; tables.Last()
                    // below refers to the last one.
                    do
                    {
                        var schemaTable = reader.GetSchemaTable_Core();
                        var table = new Table
                        {
                            Name = tableName
                        };

                        tables.Add(table);

                        foreach (DataRow row in schemaTable.Rows)
                        {
                            // Schema-table values land in fields as assigned here. The ordinal
                            // goes to UdtName (as COL_n) and to Precision, ColumnSize to Scale,
                            // IsKey to IsIdentity, IdentityType 2 or 3 to IsNullable, ProviderType
                            // to DefaultValue, and the quoted column name to TypeName.
                            var column = new ColumnInfo
                            {
                                UdtName = "COL_" + Convert.ToInt32(row["ColumnOrdinal"]),
                                TypeName = (char) 34 + (string) row["ColumnName"] + (char) 34,
                                Name = row["ColumnName"].ToString(),
                                Precision = Convert.ToInt32(row["ColumnOrdinal"]),
                                Scale = Convert.ToInt32(row["ColumnSize"]),
                                IsIdentity = Convert.ToBoolean(row["IsKey"]),
                                IsNullable =
                                    Convert.ToInt32(row["IdentityType"]) == 3 ||
                                    Convert.ToInt32(row["IdentityType"]) == 2,
                                DefaultValue = (int) row["ProviderType"]
                            };

                            var numericPrecision = row["NumericPrecision"] != DBNull.Value ? (int?)Convert.ToInt32(row["NumericPrecision"]) : null;
                            var numericScale = row["NumericScale"] != DBNull.Value ? (int?)Convert.ToInt32(row["NumericScale"]) : null;
                            var typeName = row["TypeName"].ToString();

                            column.MaxLength = numericPrecision ?? 0;
                            column.Position = numericScale ?? 0;

                            // These type names replace the ProviderType in DefaultValue with a
                            // fixed code; all other types keep ProviderType.
                            if (typeName == "NUMBER")
                            {
                                column.DefaultValue = 19;
                            }
                            else if (typeName == "BLOB")
                            {
                                column.DefaultValue = 3;
                            }
                            else if (typeName == "NCLOB")
                            {
                                column.DefaultValue = 17;
                            }
                            else if (typeName == "TIMESTAMP")
                            {
                                column.DefaultValue = 25;
                            }
                            else if (typeName == "BINARY_DOUBLE")
                            {
                                column.DefaultValue = 9;
                            }
                            else if (typeName == "BINARY_FLOAT")
                            {
                                column.DefaultValue = 10;
                            }
                            else if (typeName == "RAW")
                            {
                                column.DefaultValue = 22;
                            }

                            // A column flagged through IdentityType becomes table.Identity; if
                            // several are flagged, the last one read wins.
                            if (column.IsNullable)
                            {
                                table.Identity = column;
                            }

                            if (column.IsIdentity)
                            {
                                table.PrimaryKeyColumns.Add(column);
                            }

                            table.Columns.Add(column);
                        }
                    } while (reader.NextResult());
                }

                //Get the sequence name
                if (tables.Last().Identity != null)
                {
                    // ownerName is the schema part with its quotes trimmed, so "HR"."EMP" gives
                    // HR; an unqualified name leaves it null and drops the owner filter.
                    var formatedTableName = GetUnqualifiedName(tableName);
                    var ownerName = tableName.Contains(".") ? tableName.Split('.')[0].Trim('"') : null;

                    // With quoting off, table and column names are compared in lower case on both
                    // sides; otherwise they must equal the dictionary names exactly. Single quotes
                    // are doubled before the names are embedded as literals.
                    if (EntityFrameworkQuotingProbe.IsDevartOracleQuotingDisabled())
                    {
                        command.CommandText =
                            string.Format
                                (
                                    @"
select  '""' || s.owner || '""' || '.""' || s.object_name sequence_name
from  all_objects s,
      all_objects o,
      all_tab_columns c,
      sys.idnseq$ i
where LOWER(o.object_name) = '{0}'
      {2}
      and c.owner = o.owner
      and c.table_name = o.object_name
      and LOWER(c.column_name) = '{1}'
      and i.obj# = o.object_id
      and i.intcol# = c.column_id
      and s.object_id = i.seqobj#
order by decode(o.owner, SYS_CONTEXT('USERENV', 'CURRENT_SCHEMA'), 0, 1)
",
                                    formatedTableName.ToLower().Replace("'", "''"),
                                    tables.Last().Identity.Name.ToLower().Replace("'", "''"),
                                    ownerName != null ? "and LOWER(o.owner) = LOWER(:ownerName)" : ""
                                );
                    }
                    else
                    {
                        command.CommandText =
                            string.Format
                                (
                                    @"
select  '""' || s.owner || '""' || '.""' || s.object_name sequence_name
from  all_objects s,
      all_objects o,
      all_tab_columns c,
      sys.idnseq$ i
where o.object_name = '{0}'
      {2}
      and c.owner = o.owner
      and c.table_name = o.object_name
      and c.column_name = '{1}'
      and i.obj# = o.object_id
      and i.intcol# = c.column_id
      and s.object_id = i.seqobj#
order by decode(o.owner, SYS_CONTEXT('USERENV', 'CURRENT_SCHEMA'), 0, 1)
",
                                    formatedTableName.Replace("'", "''"),
                                    tables.Last().Identity.Name.Replace("'", "''"),
                                    ownerName != null ? "and o.owner = :ownerName" : ""
                                );
                    }

                    // The table's own schema, when its name gives one, selects the owner;
                    // otherwise the current schema's table comes first.
                    if (ownerName != null)
                    {
                        var ownerParameter = command.CreateParameter();
                        ownerParameter.ParameterName = "ownerName";
                        ownerParameter.Value = ownerName;
                        command.Parameters.Add(ownerParameter);
                    }

                    // The select leaves the object name's closing quote off, so one is appended
                    // here to complete "HR"."EMP_SEQ". ExecuteScalar keeps only the first row,
                    // which the ORDER BY makes the current schema's when several owners match.
                    var sequenceName = command.ExecuteScalar().ToString() + "\"";
                    tables.Last().Schema = sequenceName;
                }
            }
            finally
            {
                // Disposing in finally releases the command even when the probe or the sequence
                // query throws.
                if (command != null)
                {
                    command.Dispose();
                }
            }
        }

        return tables;
    }

    internal override Table GetTableSchema()
    {
        // Passing false skips the cache check, so the destination schema is re-read every time and
        // its cache entry refreshed.
        return LoadTable2(false, Operation.Config.DestinationTableName);
    }
}
