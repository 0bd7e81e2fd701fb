/*
 * Declares the members a provider implements for one BulkOperation, with no code of its own:
 * schema lookup, working table naming, SQL to drop a table, name qualification, building and
 * running actions, and releasing resources. Subclasses supply every member, and the Operation
 * field is assigned from outside.
 */
using System.Collections.Generic;
using Z.BulkOperations.Internal.InformationSchema;

namespace Z.BulkOperations
{
     internal abstract class BulkOperationProviderBase
     {
          internal BulkOperation Operation;

          internal abstract BulkOperationExecutor Dialect { get; }

          internal abstract Z.BulkOperations.Internal.InformationSchema.Table GetTableSchema();

          internal abstract string GetWorkingTableName();

          internal abstract List<BulkOperationContext> CreateActions();

          internal abstract void ExecuteActions(List<BulkOperationContext> actions);

          internal abstract string QualifyTableName(string tableName);

          internal abstract string GetDropTableSql(string tableName);

          internal abstract void ReleaseResources();

          protected BulkOperationProviderBase()
          {
          }
     }
}
