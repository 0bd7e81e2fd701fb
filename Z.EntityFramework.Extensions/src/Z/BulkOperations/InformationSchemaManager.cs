/*
 * Keeps a process-wide, thread-safe cache of schema Table objects keyed by string.
 */
using System.Collections.Concurrent;
using Z.BulkOperations.Internal.InformationSchema;
namespace Z.BulkOperations
{
    public class InformationSchemaManager
    {
        internal static ConcurrentDictionary<string, Table> TableCache = new ConcurrentDictionary<string, Table>();

        public static void ClearInformationSchemaTable()
        {
            // Swaps in a new dictionary; code that holds the old reference keeps using it.
            TableCache = new ConcurrentDictionary<string, Table>();
        }
    }
}
