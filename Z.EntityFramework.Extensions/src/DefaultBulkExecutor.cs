/*
 * Plans a bulk operation with inlining off and parallel work and working tables on, and returns
 * the planner's list of contexts.
 */
using System.Collections.Generic;
using Z.BulkOperations;

internal class DefaultBulkExecutor
{
	public virtual List<BulkOperationContext> Execute(BulkOperation bulkOperation)
	{
		return new BulkOperationPlanner
		{
			Operation = bulkOperation,
			InlineEnabled = false,
			ParallelEnabled = true,
			WorkingTableEnabled = true
		}.Execute();
	}
}
