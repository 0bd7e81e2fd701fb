/*
 * Builds a planner for the given bulk operation with inline, parallel and working-table modes
 * turned on, and returns the planner's result.
 */
using System.Collections.Generic;
using Z.BulkOperations;
internal class BulkOperationRunner2
{
#region Core

    public virtual List<BulkOperationContext> Execute(BulkOperation bulkOperation)
    {
            var planner = new BulkOperationPlanner
            {
                Operation = bulkOperation,
                InlineEnabled = true,
                ParallelEnabled = true,
                WorkingTableEnabled = true,
                TemporaryTableNaming = bulkOperation.Config.Table.IsLegacyVersion || bulkOperation._usePermanentTable || bulkOperation._hasColumnEncrypted ? TemporaryTableNameGenerationType.Guid : TemporaryTableNameGenerationType.HashGuid
            };
            return planner.Execute();
    }

#endregion
}
