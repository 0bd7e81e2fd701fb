/*
 * Provides the base batch source. It walks a source with a cursor made of CurrentItem and
 * CurrentPosition, reads and writes member values through ColumnDbType accessors, and hands out
 * batches with Take. Create picks the subclass from the runtime type of the source, and the typed
 * and reader-backed subclasses override moving, reading and accessor creation. On its own it
 * serves a non-generic IList through the list's enumerator, with the count taken from the list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Z.BulkOperations.Internal;


using System.Data.Common;
using System.Data;



internal class ListDataSource : EntityBatch, IDisposable
{
    internal object CurrentItem;
    internal IEnumerator Enumerator = null;
    /// <summary>
    /// -1 means the count is unknown, as in streaming sources; Count returns it unchanged.
    /// </summary>
    internal int KnownCount = -1;
    internal bool HasRows = false;
    internal bool StreamingMode = false;
    internal object SourceObject;
    /// <summary>
    /// Holds -1 before the first MoveNext, so the first successful move lands on 0.
    /// </summary>
    internal int CurrentPosition = -1;
    public static EntityBatch Create(object source)
    {
        // The order of checks matters. A DataTable and DataRow collections are matched before the
        // general IList test, and an IList<DataRow> is matched before IEnumerable<DataRow> so that
        // it gets the counted list form rather than the streamed one. Any other source throws.
        if (source is DataTable)
            return new DataTableSource((DataTable)source);

        if (source is IList<DataRow>)
            return new DataRowSource((IList<DataRow>)source);

        if (source is IEnumerable<DataRow>)
            return new DataRowSource((IEnumerable<DataRow>)source);

        if (source is IList)
            return new ListDataSource((IList)source);

        if (source is IEnumerable<object>)
            return new GenericDataSource<object>((IEnumerable<object>)source);

        if (source is IDataReader)
            return new DataReaderSource((IDataReader)source);

        throw new Exception("Unsupported Source");
    }

    internal IList SourceList;
    /// <summary>
    /// Set by GetValueType after it has pulled the first item to inspect it; the next MoveNext then
    /// returns that item instead of advancing past it.
    /// </summary>
    internal bool IsCurrentPending = false;

    public static EntityBatch CreateFromRows(List<DataRow> rows)
    {
        return new DataRowSource((IList<DataRow>)rows);
    }

    public static EntityBatch CreateFromList<T>(IList<T> list) where T : class
    {
        return new GenericDataSource<T>(list);
    }

    public static EntityBatch CreateFromEnumerable<T>(IEnumerable<T> items) where T : class
    {
        return new GenericDataSource<T>(items);
    }

    public static EntityBatch CreateFromTable(DataTable table)
    {
        return new DataTableSource(table);
    }

    public virtual ColumnDbType CreateAccessor(string name)
    {
        return new ValueAccessor(name);
    }
    public virtual ColumnDbType CreateAccessor(params System.Reflection.MemberInfo[] members)
    {
        return new ValueAccessor(members);
    }

    public virtual ColumnDbType CreateAccessor(ValueAccessor accessor)
    {
        return accessor;
    }

    public virtual ColumnDbType GetIndexAccessor(int index)
    {
        // Both index and name become a bracketed path; for example, index 2 gives "[2]".
        return new ValueAccessor("[" + index + "]");
    }

    public virtual ColumnDbType GetIndexAccessor(string name)
    {
        return new ValueAccessor("[" + (name) + "]");
    }

    public virtual object GetValue(ColumnDbType accessor)
    {
        if (accessor.IsReadOnly)
        {
            if (accessor is DefaultAccessor)
            {
                return CurrentPosition;
            }
        }

        // A null current item is an error here; DefaultAccessor values do not need one.
        var current = CurrentItem;
        if (current == null)
        {
            throw new Exception(string.Format("The item at position {0} is null. The DataSource cannot contains null DataRow/Entity. For more information, contact us: info@vendor.example", Position));
        }

        // With TrimString and MaxLength 4, "abcdef" comes back as "abcd". Any other non-null value
        // is turned into its string form first, null and DBNull pass through, and a MaxLength of 0
        // or less returns the value untouched.
        if (accessor.TrimString)
        {
            var value = accessor.GetValue(CurrentItem);
            if (value == null || value == DBNull.Value)
            {
                return value;
            }
            if (accessor.MaxLength > 0)
            {
                var info = value.ToString();
                return info.Substring(0, System.Math.Min(info.Length, accessor.MaxLength));
            }
            return value;
        }
        return accessor.GetValue(CurrentItem);
    }

    public virtual Type GetValueType(ColumnDbType accessor)
    {
        if (accessor.IsReadOnly)
        {
            if (accessor is DefaultAccessor)
            {
                return typeof(int);
            }
        }

        // Before the first move there is no item, so the method moves once to peek and marks that
        // item pending.
        var current = CurrentItem;
        if (current == null)
        {
            MoveNext();

            IsCurrentPending = true;
        }

        if (CurrentItem == null)
        {
            throw new Exception(string.Format("The item at position {0} is null. The DataSource cannot contains null DataRow/Entity. For more information, contact us: info@vendor.example", Position));
        }

        return accessor.GetValue(CurrentItem).GetType();
    }

    public virtual void SetValue(ColumnDbType accessor, object value)
    {
        if (CurrentItem != null)
            accessor.SetValue(CurrentItem, value);
        else
            throw new Exception("Value cannot be set on null object. Oops! A general error has occurred. Please report the issue including the stack trace to our support team: info@vendor.example");
    }

    public virtual void SetValue(int position, ColumnDbType accessor, object value)
    {
        // Uses SourceList, which the IList constructor sets.
        var item = SourceList[position];

        if (item != null)
            accessor.SetValue(item, value);
        else
            throw new Exception("Value cannot be set on null object. Oops! A general error has occurred. Please report the issue including the stack trace to our support team: info@vendor.example");
    }

    public virtual IDataReader ToDataReader()
    {
        throw new Exception("ToDataReader require accessors. Oops! A general error has occurred. Please report the issue including the stack trace to our support team: info@vendor.example");
    }

    public virtual IDataReader ToDataReader(IEnumerable<ColumnDbType> accessors)
    {
        return new SourceDataReader(this, accessors);
    }

    internal ListDataSource()
    {
    }

    public ListDataSource(IList list)
    {
        SourceObject = list;
        SourceList = list;
        StreamingMode = false;
        HasRows = list.Count > 0;
        KnownCount = list.Count;
        Enumerator = list.GetEnumerator();
    }

    public virtual object Source { get { return SourceObject; } }

    public virtual bool MoveNext()
    {
        if (IsCurrentPending)
        {
            IsCurrentPending = false;
            return CurrentItem != null;
        }

        var moved = Enumerator.MoveNext();
        if (moved)
        {
            CurrentItem = Enumerator.Current;
            CurrentPosition += 1;
        }

        return moved;
    }

    public virtual bool MoveLast()
    {
        throw (new Exception("MoveLast is unsupported. Oops! A general error has occurred. Please report the issue including the stack trace to our support team: info@vendor.example"));
    }

    public virtual bool MoveAt(int position)
    {
        throw (new Exception("MoveAt is unsupported. Oops! A general error has occurred. Please report the issue including the stack trace to our support team: info@vendor.example"));
    }

    public virtual void Dispose()
    {

    }

    public virtual bool IsStreaming { get { return StreamingMode; } }

    public virtual bool HasElements
    {
        get
        {
            // A streaming source with no known count throws here; in every other case the HasRows
            // flag set at construction is returned.
            if (StreamingMode)
            {
                if (KnownCount == -1)
                {
                    throw new Exception("HasElement is unsupported in streaming iterator. Oops! A general error has occurred. Please report the issue including the stack trace to our support team: info@vendor.example");
                }
            }
            return HasRows;
        }
    }

    public virtual int Count { get { return KnownCount; } }

    /// <summary>
    /// Assigning Position moves the cursor with MoveAt, which throws in this base class.
    /// </summary>
    public virtual int Position { get { return CurrentPosition; } set { MoveAt(value); } }

    /// <summary>
    /// Copies up to count items into a new list-backed source and stops early when the source runs
    /// out. For example, 5 items taken 2 at a time give 2, 2 and 1, and later calls return an empty
    /// batch rather than null.
    /// </summary>
    public virtual EntityBatch Take(int count)
    {
        var list = new List<object>();
        for (var j = 0; j < count; j++)
        {
            if (!MoveNext())
                break;

            list.Add(CurrentItem);
        }

        return new GenericDataSource<object>((IList<object>)list);
    }

    public virtual object GetItemAt(int index)
    {
        // Only list-backed sources can look up by index; the others throw NotImplementedException.
        if (SourceList != null)
        {
            return SourceList[index];
        }
        throw new NotImplementedException();
    }
}
