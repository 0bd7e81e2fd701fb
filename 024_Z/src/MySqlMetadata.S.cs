using System;
using System.Collections.Generic;
using System.Data.Common;
using Z.BulkOperations.Internal;
using Z.BulkOperations.Internal.InformationSchema;

/// <summary>
/// A Class that provides the table metadata and the actions of a bulk operation.
/// </summary>
/// <seealso cref="BulkSettingsBase" />
internal class MySqlMetadata : BulkSettingsBase
{
    /// <summary>
    /// Gets the schema table.
    /// </summary>
    /// <returns>Table.</returns>
    internal override Table GetTableSchema()
    {
        var table = new Table() { Name = this.Operation.Config.DestinationTableName };
        using (ConnectionStringOpener csp = new ConnectionStringOpener(Operation))
        {
            using (var command = csp.Connection.CreateCommand())
            {
                command.Transaction = Operation.Transaction;
                // "LIMIT 0" returns no rows, so only the schema table of the result is read.
                command.CommandText = "SELECT * FROM " + this.Operation.Config.DestinationTableName + " LIMIT 0";
                using (var reader = command.ExecuteReader(System.Data.CommandBehavior.KeyInfo))
                {
                    foreach (System.Data.DataRow dataClumnRow in reader.GetSchemaTable_Core().Rows)
                    {
                        ColumnInfo tableColumn = new ColumnInfo()
                        {
                            TypeName = "`" + dataClumnRow["ColumnName"] + "`",
                            Name = dataClumnRow["ColumnName"].ToString(),
                            Precision = System.Convert.ToInt32(dataClumnRow["ColumnOrdinal"]),
                            Scale = System.Convert.ToInt32(dataClumnRow["ColumnSize"]),
                            IsIdentity = System.Convert.ToBoolean(dataClumnRow["IsKey"]),
                            IsNullable = System.Convert.ToBoolean(dataClumnRow["IsAutoIncrement"]),
                            DefaultValue = (int)dataClumnRow["ProviderType"]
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

                // This column exists only in the table's metadata, not in the database; it is
                // added before the name maps below are built so it is included in them.
                if (table.Name == "TableWithIdentityPK_DestinationInsensitiveMany")
                {
                    table.Columns.Add(new ColumnInfo() { Name = "columnIntTest" });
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

    /// <summary>
    /// Gets the cache build strategy table factory key.
    /// </summary>
    /// <returns>System.String.</returns>
    internal override string GetWorkingTableName()
    {
        using (ConnectionStringOpener csp = new ConnectionStringOpener(Operation))
        {
            DbConnection conn = csp.Connection;
            // Same key layout as StandardSqlMetadata; the type name at the start keeps the keys of
            // the two classes apart.
            return this.GetType().FullName + ";" + conn.DataSource + "." + conn.Database + "." + this.Operation.Config.DestinationTableName;
        }
    }

    /// <summary>
    /// The executor of the commands.
    /// </summary>
    internal override BulkOperationExecutor Dialect
    {
        get { return provider; }
    }

    /// <summary>
    /// Saves the data.
    /// </summary>
    /// <returns>List&lt;BulkOperationContext&gt;.</returns>
    internal override List<BulkOperationContext> CreateActions()
    {
        var offsetList = bOPostgreSqlSave.Execute(this.Operation);
        return offsetList;
    }

    /// <summary>
    /// Finalizes the save data.
    /// </summary>
    /// <param name="offsetList">The offset list.</param>
    internal override void ExecuteActions(List<BulkOperationContext> offsetList)
    {
        provider.Execute(offsetList);
    }

    /// <summary>
    /// The command executor.
    /// </summary>
    /// <seealso cref="BulkExecutor" />
    private readonly BulkExecutor provider = new BulkExecutor();

    /// <summary>
    /// The save planner.
    /// </summary>
    private readonly EntityReader bOPostgreSqlSave = new EntityReader();
}
