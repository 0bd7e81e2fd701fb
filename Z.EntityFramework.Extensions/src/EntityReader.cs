using System.Collections.Generic;
using System.Data.Common;
using Z.BulkOperations;
using Z.BulkOperations.Internal;

/// <summary>
/// A Class that plans the save of a bulk operation.
/// </summary>
/// <seealso cref="BulkOperationPlanner" />
internal class EntityReader
{
    /// <summary>
    /// Executes the operation.
    /// </summary>
    public List<BulkOperationContext> Execute(BulkOperation bulkOperation)
    {
        // The save is planned without inline statements or a working table, and with parallel
        // execution allowed.
        return new BulkOperationPlanner() { Operation = bulkOperation, InlineEnabled = false, ParallelEnabled = true, WorkingTableEnabled = false }.Execute();
    }
}
