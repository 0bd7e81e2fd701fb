/*
 * Resolution strategies; values are implicit, so Smart is 0 and the default.
 */
namespace Z.BulkOperations
{
    public enum ResolutionType
    {
        Smart,

        TemporaryTable,

        WorkingTable
    }
}
