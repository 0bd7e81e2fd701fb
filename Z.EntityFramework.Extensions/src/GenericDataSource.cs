/*
 * Provides a typed batch source over either a list or an enumerable. A list gives a known count
 * and index-based moves, including MoveAt and MoveLast. An enumerable is streamed through its
 * enumerator and leaves the count at -1. MoveNext prefers the enumerator whenever one is set, and
 * Dispose releases both the enumerator and the list.
 */
using System;
using System.Collections;
using System.Collections.Generic;

internal class GenericDataSource<T> : ListDataSource, IDataSource<T>
{
    internal IEnumerator<T> TypedEnumerator = null;
    internal IEnumerable<T> TypedEnumerable = null;
    internal IList<T> TypedList = null;

    internal GenericDataSource()
    {
    }

    public GenericDataSource(IList<T> list)
    {
        SourceObject = list;
        TypedList = list;
        StreamingMode = false;
        HasRows = list.Count > 0;
        KnownCount = list.Count;
    }

    public GenericDataSource(IEnumerable<T> items)
    {
        SourceObject = items;
        StreamingMode = true;
        TypedEnumerator = items.GetEnumerator();
    }

    /// <summary>
    /// Needs TypedList; the enumerable constructor leaves it null.
    /// </summary>
    public override void SetValue(int position, ColumnDbType accessor, object value)
    {
        var item = TypedList[position];

        accessor.SetValue(item, value);
    }

    public override bool MoveNext()
    {
        if (IsCurrentPending)
        {
            IsCurrentPending = false;
            return CurrentItem != null;
        }

        if (TypedEnumerator != null)
        {
            var moved = TypedEnumerator.MoveNext();
            if (moved)
            {
                CurrentItem = TypedEnumerator.Current;
                CurrentPosition += 1;
            }

            return moved;
        }
        else
        {
            // For example, with KnownCount 3, calls at positions -1, 0 and 1 advance to items 0, 1
            // and 2, and the call at position 2 returns false.
            if (CurrentPosition + 1 < KnownCount)
            {
                CurrentPosition += 1;
                CurrentItem = TypedList[CurrentPosition];
                return true;
            }
            else
            {
                return false;
            }
        }
    }

    public override bool MoveLast()
    {
        if (TypedEnumerator != null)
            throw new Exception("MoveLast require a not null enumerator. Oops! A general error has occurred. Please report the issue including the stack trace to our support team: info@vendor.example");

        // Stepping back works only in list mode; at position 0, or before the first move, it
        // returns false and leaves the position unchanged.
        if (CurrentPosition > 0)
        {
            CurrentPosition -= 1;
            CurrentItem = TypedList[CurrentPosition];
            return true;
        }

        return false;
    }

    public override bool MoveAt(int position)
    {
        if (TypedEnumerator != null)
            throw new Exception("MoveAt require a not null enumerator. Oops! A general error has occurred. Please report the issue including the stack trace to our support team: info@vendor.example");

        // Positions outside 0 to KnownCount - 1 return false and leave the current item as it was.
        if (position >= 0 && position < KnownCount)
        {
            CurrentPosition = position;
            CurrentItem = TypedList[CurrentPosition];
            return true;
        }

        return false;
    }

    public override void Dispose()
    {
        // Setting the enumerator to null means a second Dispose does not touch it again.
        if (TypedEnumerator != null)
        {
            TypedEnumerator.Dispose();
            TypedEnumerator = null;
        }
        TypedList = null;
    }
}
