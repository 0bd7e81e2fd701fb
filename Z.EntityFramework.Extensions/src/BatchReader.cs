using System.Collections.Generic;
using Z.BulkOperations;

/// <summary>
/// Plans the actions of the Npgsql provider: parallel runs allowed, no inline SQL, and a work table
/// named by GUID (PostgreSQL has no session "#" tables), into which PostgresBulkWriter copies the
/// rows with binary COPY.
/// </summary>
internal class BatchReader
{
    public List<BulkOperationContext> Execute(BulkOperation bulkOperation)
    {
        return new BulkOperationPlanner
        {
            Operation = bulkOperation,
            InlineEnabled = false,
            ParallelEnabled = true,
            WorkingTableEnabled = true,
            TemporaryTableNaming = TemporaryTableNameGenerationType.Guid
        }.Execute();
    }
}
