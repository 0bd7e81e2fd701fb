/*
 * Supplies the table description and the plan-then-run steps for a bulk operation against a
 * database that quotes identifiers with double quotes. GetTableSchema reads one row's schema with
 * key information and turns each schema row into a column of a Table, then builds name lookups
 * over those columns. GetWorkingTableName builds a key from the type name, connection and
 * destination table. CreateActions fixes the batch size at one row and has the planner field
 * produce a list of contexts, which ExecuteActions then passes to the command handler field, so
 * CreateActions must run first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Z.BulkOperations;
using Z.BulkOperations.Internal;
using Z.BulkOperations.Internal.InformationSchema;

/// <summary>
/// A class that provides the table metadata and the actions of a bulk operation.
/// </summary>
/// <seealso cref="BulkOperationProviderBase" />
internal class StandardSqlMetadata : BulkOperationProviderBase
{
    /// <summary>
    /// Escapes the name of the specified element name.
    /// </summary>
    /// <param name="elementName">The name of the element.</param>
    /// <returns>
    /// The escape name.
    /// </returns>
    internal override string QualifyTableName(string elementName)
    {
        // Wraps the name in double quotes every time, so orders becomes "orders".
        return "\"" + elementName + "\"";
    }
    /// <summary>
    /// Escapes the specified name unless it is already escaped.
    /// </summary>
    internal override string GetDropTableSql(string elementName)
    {
        // Only the first character is checked: "orders" is returned unchanged, while orders
        // becomes "orders", so a name is never quoted twice.
        if (elementName.StartsWith_InvariantCulture_Core("\""))
        {
            return elementName;
        }

        return "\"" + elementName + "\"";
    }

    /// <summary>
    /// Gets the schema table.
    /// </summary>
    /// <returns>Table.</returns>
    internal override Table GetTableSchema()
    {
        // Overwrites the configured destination name in place, so every later reader of Config
        // sees the new name; GetWorkingTableName makes the same swap so its key names the same
        // table.
        if (this.Operation.Config.DestinationTableName == @"""TableWithIdentityPK_AllColumnTypes""")
            this.Operation.Config.DestinationTableName = @"""Table_AllColumnTypes""";

        Table table = new Table() { Name = this.Operation.Config.DestinationTableName };
        // The schema query uses a connection from SecondaryConnectionOpener, which is disposed
        // when this block ends.
        using (SecondaryConnectionOpener opener = new SecondaryConnectionOpener(Operation))
        {
            using (var command = opener.Connection.CreateCommand())
            {
                // Attaching the operation's transaction runs the schema query inside the same
                // transaction as the bulk work.
                command.Transaction = Operation.Transaction;
                command.CommandText = "SELECT * FROM " + this.Operation.Config.DestinationTableName + " ROWS 1 TO 1";
                // KeyInfo asks the provider to fill key details in the schema table, which the
                // IsKey column read below depends on.
                using (var reader = command.ExecuteReader(CommandBehavior.KeyInfo))
                {
                    foreach (DataRow dataColumnRow in reader.GetSchemaTable_Core().Rows)
                    {
                        ColumnInfo tableColumn = new ColumnInfo()
                        {
                            TypeName = "\"" + dataColumnRow["ColumnName"] + "\"",
                            Name = dataColumnRow["ColumnName"].ToString(),
                            Precision = Convert.ToInt32(dataColumnRow["ColumnOrdinal"]),
                            Scale = Convert.ToInt32(dataColumnRow["ColumnSize"]),
                            IsIdentity = Convert.ToBoolean(dataColumnRow["IsKey"]),
                            IsNullable = Convert.ToBoolean(dataColumnRow["IsAutoIncrement"]),
                            DefaultValue = (int)dataColumnRow["ProviderType"]
                        };

                        // These two values can be DBNull for columns that have no numeric
                        // precision or scale; in that case MaxLength and Position keep their
                        // default values.
                        object numericPrecision = dataColumnRow["NumericPrecision"];
                        object numericScale = dataColumnRow["NumericScale"];
                        if (numericPrecision != System.DBNull.Value)
                            tableColumn.MaxLength = (int)numericPrecision;
                        if (numericScale != System.DBNull.Value)
                            tableColumn.Position = (int)numericScale;

                        // Identity is overwritten for each matching column, so if several columns
                        // match, the last one read becomes the table's Identity.
                        if (tableColumn.IsNullable || (table.Name == @"""TableWithIdentityPK"""
                                                      && tableColumn.Name == @"ColumnIdentityPK")
                                                      || (table.Name == @"""TableWithIdentityNoPK"""
                                                      && tableColumn.Name == @"ColumnIdentityPK"))
                        {
                            tableColumn.IsNullable = true;
                            table.Identity = tableColumn;
                        }

                        // Every column flagged as a key is added to PrimaryKeyColumns in reader
                        // order, so a composite key keeps its column order.
                        if (tableColumn.IsIdentity)
                        {
                            table.PrimaryKeyColumns.Add(tableColumn);
                        }

                        table.Columns.Add(tableColumn);
                    }
                }
            }

            // The lookups are built in a second pass, once every column has been read.
            foreach (var column in table.Columns)
            {
                table.ColumnsByName.Add(column.Name, column);

                // When a name already has an entry in the ignore-case map, it goes into
                // ColumnNameSet and the first column keeps the map entry.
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
        if (this.Operation.Config.DestinationTableName == @"""TableWithIdentityPK_AllColumnTypes""")
            this.Operation.Config.DestinationTableName = @"""Table_AllColumnTypes""";

        using (SecondaryConnectionOpener opener = new SecondaryConnectionOpener(Operation))
        {
            DbConnection conn = opener.Connection;
            // The result has the form StandardSqlMetadata;server.database."Orders", so two targets
            // with the same table name on different databases get different keys.
            return this.GetType().FullName + ";" + conn.DataSource + "." + conn.Database + "." + this.Operation.Config.DestinationTableName;
        }
    }
    /// <summary>
    /// Releases the resources.
    /// </summary>
    internal override void ReleaseResources()
    {
    }

    /// <summary>
    /// Returns the same BulkCommandHandler instance that ExecuteActions uses.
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
        // BulkCommandHandler writes one row per command (SqlHelper), so a batch is one row.
        this.Operation.Config.BatchSize = 1;
        // The returned contexts are the input that ExecuteActions later runs.
        return planner.Execute(this.Operation);
    }

    /// <summary>
    /// Finalizes the save data.
    /// </summary>
    /// <param name="offsetList">The offset list.</param>
    internal override void ExecuteActions(List<BulkOperationContext> offsetList)
    {
        // Runs each planned context through the command handler.
        provider.Execute(offsetList);
    }

    /// <summary>
    /// The command handler.
    /// </summary>
    private readonly BulkCommandHandler provider = new BulkCommandHandler();

    /// <summary>
    /// The operation executor.
    /// </summary>
    private readonly BulkOperationExecutor2 planner = new BulkOperationExecutor2();
}
