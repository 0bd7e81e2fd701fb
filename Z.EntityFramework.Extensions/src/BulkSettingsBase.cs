using System.Collections.Generic;
using System.Data.Common;
using Z.BulkOperations;
using Z.BulkOperations.Internal;
using Z.BulkOperations.Internal.InformationSchema;

/// <summary>
/// The MySQL provider over MySql.Data: table metadata read with a "LIMIT 0" probe, backtick
/// quoting, the actions planned by Policy and run by Executor. MySqlMetadata is the same provider
/// over the DevArt driver.
/// </summary>
internal class BulkSettingsBase : BulkOperationProviderBase
{
    internal BulkOperationProvider Executor = new BulkOperationProvider();

    internal RetryPolicyBase Policy = new RetryPolicyBase();

    internal override Table GetTableSchema()
    {
        using (var opener = new DefaultConnectionOpener(Operation))
        {
            return ReadTableSchema(opener.Connection);
        }
    }

    internal Table ReadTableSchema(DbConnection connection)
    {
        var table = new Table() { Name = this.Operation.Config.DestinationTableName };
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = Operation.Transaction;
                // "LIMIT 0" returns no rows, so only the schema table of the result is read.
                command.CommandText = "SELECT * FROM " + this.Operation.Config.DestinationTableName + " LIMIT 0";
                using (var reader = command.ExecuteReader(System.Data.CommandBehavior.KeyInfo))
                {
                    foreach (System.Data.DataRow schemaRow in reader.GetSchemaTable_Core().Rows)
                    {
                        ColumnInfo tableColumn = new ColumnInfo()
                        {
                            TypeName = "`" + schemaRow["ColumnName"] + "`",
                            Name = schemaRow["ColumnName"].ToString(),
                            Precision = System.Convert.ToInt32(schemaRow["ColumnOrdinal"]),
                            Scale = System.Convert.ToInt32(schemaRow["ColumnSize"]),
                            IsIdentity = System.Convert.ToBoolean(schemaRow["IsKey"]),
                            IsNullable = System.Convert.ToBoolean(schemaRow["IsAutoIncrement"]),
                            DefaultValue = (int)schemaRow["ProviderType"]
                        };

                        // The IsAutoIncrement value, stored in IsNullable, picks the identity
                        // column. If several columns qualify, the last one read wins.
                        if (tableColumn.IsNullable)
                        {
                            table.Identity = tableColumn;
                        }

                        if (tableColumn.IsIdentity)
                        {
                            table.PrimaryKeyColumns.Add(tableColumn);
                        }

                        table.Columns.Add(tableColumn);
                    }
                }
            }

            // ColumnsByName.Add throws on a duplicate exact name. Names that differ only by case
            // keep the first column in ColumnsByNameIgnoreCase, and the later duplicates go into
            // ColumnNameSet.
            foreach (var column in table.Columns)
            {
                table.ColumnsByName.Add(column.Name, column);

                if (table.ColumnsByNameIgnoreCase.ContainsKey(column.Name))
                {
                    table.ColumnNameSet.Add(column.Name);
                }
                else
                {
                    table.ColumnsByNameIgnoreCase.Add(column.Name, column);
                }
            }
        }

        return table;
    }

    internal override string GetWorkingTableName()
    {
        using (var opener = new DefaultConnectionOpener(Operation))
        {
            DbConnection conn = opener.Connection;
            return GetType().FullName + ";" + conn.DataSource + "." + conn.Database + "." + Operation.Config.DestinationTableName;
        }
    }

    internal override string QualifyTableName(string name)
    {
        return "`" + name + "`";
    }

    /// <summary>
    /// Quotes a table name unless it is already quoted: "db.T" becomes "`db`.`T`".
    /// </summary>
    internal override string GetDropTableSql(string name)
    {
        if (name.StartsWith_InvariantCulture_Core("`"))
        {
            return name;
        }

        if (name.Contains("."))
        {
            var parts = name.Split('.');
            return "`" + parts[0] + "`.`" + parts[1] + "`";
        }

        return "`" + name + "`";
    }

    internal override void ReleaseResources()
    {
    }

    internal override BulkOperationExecutor Dialect
    {
        get { return Executor; }
    }

    internal override List<BulkOperationContext> CreateActions()
    {
        return Policy.Execute(Operation);
    }

    internal override void ExecuteActions(List<BulkOperationContext> actions)
    {
        Executor.Execute(actions);
    }
}

/// <summary>
/// The MySQL planner: parallel runs allowed, no inline SQL and no work table, as for the DevArt
/// driver.
/// </summary>
internal class RetryPolicyBase : EntityReader
{
}
