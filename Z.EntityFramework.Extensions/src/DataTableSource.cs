/*
 * Serves a DataTable's rows as a counted, non-streaming batch source. The rows are copied to a
 * list at construction and walked with that list's enumerator, while GetItemAt indexes the table's
 * own Rows collection. Values are read with DataRowAccessor, by ordinal or by column name.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Z.BulkOperations.Internal;


using System.Data;

internal class DataTableSource : GenericDataSource<DataRow>
{
    internal DataTable Table;

    public DataTableSource(DataTable table)
    {
        SourceObject = table;
        Table = table;
        TypedList = CoreExtensions.AsEnumerableCore(table).ToList();
        // Because TypedEnumerator is set, the inherited MoveNext takes the enumerator path rather
        // than the index path.
        TypedEnumerator = TypedList.GetEnumerator();
        StreamingMode = false;
        KnownCount = table.Rows.Count;
    }

    public override ColumnDbType CreateAccessor(string name)
    {
        return GetIndexAccessor(name);
    }

    public override ColumnDbType GetIndexAccessor(int index)
    {
        return new DataRowAccessor(index);
    }

    public override ColumnDbType GetIndexAccessor(string name)
    {
        return new DataRowAccessor(name);
    }

    public override ColumnDbType CreateAccessor(ValueAccessor accessor)
    {
        return GetIndexAccessor(accessor.ToString());
    }

    public override IDataReader ToDataReader(IEnumerable<ColumnDbType> accessors)
    {
        return new SourceDataReader(this, accessors.ToList());
    }

    public override object GetItemAt(int index)
    {
        return Table.Rows[index];
    }

    /// <summary>
    /// A DefaultAccessor yields the position; other accessors read the current row.
    /// </summary>
    public override object GetValue(ColumnDbType accessor)
    {
        if (accessor.IsReadOnly)
        {
            if (accessor is DefaultAccessor)
            {
                return CurrentPosition;
            }
        }
        return accessor.GetValue(CurrentItem);
    }
}
