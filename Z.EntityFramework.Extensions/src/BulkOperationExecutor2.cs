/*
 * Runs a bulk operation through a BulkOperationPlanner with parallel execution on and inline and
 * working-table modes off, and returns the contexts the planner produces.
 */
using System.Collections.Generic;
using Z.BulkOperations;

internal class BulkOperationExecutor2
{
    public List<BulkOperationContext> Execute(BulkOperation bulkOperation)
    {
        BulkOperationPlanner engine = new BulkOperationPlanner();
        engine.Operation = bulkOperation;
        engine.InlineEnabled = false;
        engine.ParallelEnabled = true;
        engine.WorkingTableEnabled = false;

        return engine.Execute();
    }

}
