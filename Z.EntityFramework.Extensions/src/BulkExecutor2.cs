/*
 * Turns a bulk operation into a list of batch contexts by running a planner with the inline,
 * parallel and working-table modes switched off.
 */
using System.Collections.Generic;
using Z.BulkOperations;

internal class BulkExecutor2
{
    public List<BulkOperationContext> Execute(BulkOperation bulkOperation)
    {
        var planner = new BulkOperationPlanner { Operation = bulkOperation, InlineEnabled = false, ParallelEnabled = false, WorkingTableEnabled = false };
        return planner.Execute();
    }
}
