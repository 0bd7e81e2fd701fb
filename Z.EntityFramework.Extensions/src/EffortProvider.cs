using System;
using System.Collections.Generic;
using Z.BulkOperations;
using Z.BulkOperations.Internal.InformationSchema;

/// <summary>
/// The provider for Effort's in-memory connections: BulkOperationHandler writes the rows straight
/// into the in-memory tables, planned without inline SQL or a work table. Effort itself is not
/// available to this build, so the table definition that BulkOperationHandler reads
/// (Table.Definition) cannot be looked up: reading the schema says so.
/// </summary>
internal class EffortProvider : BulkOperationProviderBase
{
    private readonly BulkOperationHandler _writer = new BulkOperationHandler();
    private readonly EntityReader _planner = new EntityReader();

    internal override BulkOperationExecutor Dialect
    {
        get { return _writer; }
    }

    internal override Table GetTableSchema()
    {
        throw new NotSupportedException("The Effort provider needs the Effort library, which is not available: its in-memory table definition for " + Operation.Config.DestinationTableName + " cannot be read.");
    }

    internal override string GetWorkingTableName()
    {
        using (var opener = new FactoryConnectionOpener(Operation))
        {
            return GetType().FullName + ";" + opener.Connection.DataSource + "." + Operation.Config.DestinationTableName;
        }
    }

    internal override List<BulkOperationContext> CreateActions()
    {
        return _planner.Execute(Operation);
    }

    internal override void ExecuteActions(List<BulkOperationContext> actions)
    {
        _writer.Execute(actions);
    }

    /// <summary>
    /// In-memory tables and properties are named plainly, so names are not quoted.
    /// </summary>
    internal override string QualifyTableName(string name)
    {
        return name;
    }

    internal override string GetDropTableSql(string name)
    {
        return name;
    }

    internal override void ReleaseResources()
    {
    }
}
