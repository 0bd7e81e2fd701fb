/*
 * Internal transaction scopes; per ExceptionMessage, ByOperation, value 1, is rejected under
 * parallel.
 */
namespace Z.BulkOperations
{
    public enum InternalTransactionType
    {
        None = 0,

        ByOperation = 1,

        ByBatch = 2,

        ByThread = 3
    }
}
