/*
 * Serves DataRow collections as a batch source. A list gives counted, index-based access, while
 * any other enumerable is streamed through its enumerator and its count stays unknown. Values are
 * read from the current row with DataRowAccessor, by ordinal or by column name.
 */
using System.Collections;
using System.Collections.Generic;

using System.Data.Common;
using System.Data;
using System.Data.Linq;

internal class DataRowSource : GenericDataSource<DataRow>
{
    public IEnumerable<DataRow> RowEnumerable;
    public DataRowSource(IList<DataRow> rows)
    {
        RowEnumerable = rows;
        SourceObject = rows;
        TypedList = rows;
        StreamingMode = false;
        // With the count known and no enumerator set, the inherited MoveNext walks the list by
        // index.
        KnownCount = rows.Count;
        HasRows = rows.Count > 0;
    }

    public DataRowSource(IEnumerable<DataRow> rows)
    {
        RowEnumerable = rows;
        SourceObject = rows;
        TypedEnumerable = rows;
        StreamingMode = true;
        TypedEnumerator = rows.GetEnumerator();
    }

    /// <summary>
    /// A DefaultAccessor yields the row position; every other accessor reads from the current row.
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

    public override ColumnDbType CreateAccessor(string name)
    {
        return GetIndexAccessor(name);
    }

    public override ColumnDbType GetIndexAccessor(int index)
    {
        return new DataRowAccessor(index);
    }

    public override ColumnDbType CreateAccessor(ValueAccessor accessor)
    {
        return GetIndexAccessor(accessor.ToString());
    }

    public override ColumnDbType GetIndexAccessor(string name)
    {
        return new DataRowAccessor(name);
    }
}
