/*
 * Plans a bulk operation with inlining off, parallel work on, working tables off and temporary
 * tables named by GUID, returning the resulting contexts.
 */
using System.Collections.Generic;
using Z.BulkOperations;

internal class GuidTableExecutor
{
	public List<BulkOperationContext> Execute(BulkOperation bulkOperation)
	{
		return new BulkOperationPlanner
		{
			Operation = bulkOperation,
			InlineEnabled = false,
			ParallelEnabled = true,
			WorkingTableEnabled = false,
			TemporaryTableNaming = TemporaryTableNameGenerationType.Guid
		}.Execute();
	}
}
