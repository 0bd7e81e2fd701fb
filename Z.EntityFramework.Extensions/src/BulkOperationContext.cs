/*
 * Holds the per-operation state of a bulk run: batching ordinals, working table, transaction,
 * source and target objects, and child contexts. It also derives a temporary table name from
 * BaseTableName.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Z.BulkOperations;
internal class BulkOperationContext
{
    public EntityBatch ColumnIndex;

    public ActionKind Kind;

    public List<BulkOperationContext> ChildContexts;

    public int BatchSize;

    public BulkOperation Operation;

    public ConnectionHolder Metadata;

    public EntityBatch RowIndex;

    public int StartOrdinal;

    public int EndOrdinal;

    public DataTable WorkTable;

    public object Source;

    public object Target;

    public string BaseTableName;

    public DbTransaction Transaction;

    public object LockHandle;

    public object Command;

    public string TemporaryTableName
    {
        get
        {
            if (!Operation.UseOracleGlobalSequenceIndexTable)
            {
                // Keeps BaseTableName from its fourth character on behind a ZZY prefix; Substring
                // throws when the name is shorter than three characters.
                return "ZZY" + BaseTableName.Substring(3);
            }
            return "QUARORIX_SEQUENCE_INDEX_V1";
        }
    }

    public Lazy<List<string>> LazyColumnNames = new Lazy<List<string>>();
}
