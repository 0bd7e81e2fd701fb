/*
 * Runs a bulk operation through a planner with parallel execution on, inline and working-table
 * modes off, and returns the planner's contexts.
 */
using System.Collections.Generic;
using Z.BulkOperations;

internal class BulkOperationRunner
{
    public virtual List<BulkOperationContext> Execute(BulkOperation bulkOperation)
    {
        return new BulkOperationPlanner { Operation = bulkOperation, InlineEnabled = false, ParallelEnabled = true, WorkingTableEnabled = false }.Execute();
    }
}
