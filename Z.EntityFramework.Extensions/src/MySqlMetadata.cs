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
        using (ConnectionStringOpener opener = new ConnectionStringOpener(Operation))
        {
            return ReadTableSchema(opener.Connection);
        }
    }

    /// <summary>
    /// Gets the cache build strategy table factory key.
    /// </summary>
    /// <returns>System.String.</returns>
    internal override string GetWorkingTableName()
    {
        using (ConnectionStringOpener opener = new ConnectionStringOpener(Operation))
        {
            DbConnection conn = opener.Connection;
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
        return planner.Execute(this.Operation);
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
    private readonly EntityReader planner = new EntityReader();
}
