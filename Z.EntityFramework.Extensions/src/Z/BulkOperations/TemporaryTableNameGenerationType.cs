/*
 * Temporary table naming strategies, explicitly numbered 0 to 2, with Guid as the default.
 */
using System;

namespace Z.BulkOperations
{
    public enum TemporaryTableNameGenerationType
    {
        Guid = 0,

        Sequence = 1,

        HashGuid = 2
    }
}
