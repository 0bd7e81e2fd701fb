/*
 * Adapts an IDataReader into a forward-only batch source and splits its rows into child batches
 * with Take. Every child wraps the same Reader, so the batches advance one shared cursor and must
 * be read in the order they were handed out. When the constructor gets a row count from
 * RecordsAffected, batches are sized and stopped by position. Otherwise each child reads until its
 * RowLimit or until Read returns false, and it sets IsExhausted so the parent's next Take stops.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Z.BulkOperations.Internal;

using System.Data.Common;
using System.Data;


internal class DataReaderSource : ListDataSource
{
    /// <summary>
    /// True until the reader runs out, a limit is reached or Take finds nothing left; once it is
    /// false, MoveNext and Take return at once.
    /// </summary>
    public bool HasCurrentRow = true;

    public int RowLimit = -1;
    public int RowOffset = -1;

    public bool IsExhausted;
    /// <summary>
    /// The latest unknown-count child, which the next Take checks for IsExhausted.
    /// </summary>
    private DataReaderSource LastBatch;
    public IDataReader Reader;
    public IRecordAccessor RecordAccessor;

    public DataReaderSource(IDataReader reader)
    {
        Reader = reader;
        StreamingMode = true;

        // A count is kept only when RecordsAffected is positive and, for a DbDataReader, HasRows
        // is also true; an exception from either property sets -1, which means unknown.
        if (reader is DbDataReader)
        {
            try
            {
                if (((DbDataReader)reader).HasRows && reader.RecordsAffected > 0)
                {
                    KnownCount = reader.RecordsAffected;
                }
            }
            catch (Exception) { KnownCount = -1; }
        }
        else if (reader != null)
        {
            try
            {
                if (reader.RecordsAffected > 0)
                {
                    KnownCount = reader.RecordsAffected;
                }
            }
            catch (Exception) { KnownCount = -1; }
        }

        RecordAccessor = reader as IRecordAccessor;
    }

    /// <summary>
    /// Values come from the reader's current row, since MoveNext here advances Reader without
    /// setting CurrentItem. A DefaultAccessor yields the position, and a reader that also
    /// implements IRecordAccessor answers the non-read-only accessors itself.
    /// </summary>
    public override object GetValue(ColumnDbType accessor)
    {
        if (accessor.IsReadOnly)
        {
            if (accessor is DefaultAccessor)
            {
                return CurrentPosition;
            }
            return accessor.GetValue(Reader);
        }

        if (RecordAccessor != null)
        {
            return RecordAccessor.GetValue(accessor);
        }
        return accessor.GetValue(Reader);
    }

    public object GetValue(int ordinal)
    {
        return Reader.GetValue(ordinal);
    }

    public override ColumnDbType CreateAccessor(string name)
    {
        return GetIndexAccessor(name);
    }

    public override ColumnDbType GetIndexAccessor(int index)
    {
        // With a known count, accessors read the reader through DataReaderAccessor; otherwise
        // DataRowAccessor is used. The name overload makes the same choice.
        if (KnownCount != -1)
        {
            return new DataReaderAccessor(index);
        }
        return new DataRowAccessor(index);
    }

    public override ColumnDbType CreateAccessor(ValueAccessor accessor)
    {
        return GetIndexAccessor(accessor.ToString());
    }

    public override ColumnDbType GetIndexAccessor(string name)
    {
        if (KnownCount != -1)
        {
            return new DataReaderAccessor(name);
        }
        return new DataRowAccessor(name);
    }

    public override bool MoveNext()
    {
        if (IsCurrentPending)
        {
            IsCurrentPending = false;
            return CurrentItem != null;
        }


        // With a known count, the result comes from the position rather than from Read. For
        // example, with KnownCount 3, calls at positions -1, 0 and 1 read and return true, and the
        // call at position 2 returns false without reading, which leaves the next row for the
        // following batch. Once HasCurrentRow is false, later calls return false without reading.
        if (HasCurrentRow)
        {
            if (KnownCount != -1)
            {
                HasCurrentRow = CurrentPosition < KnownCount - 1;

                if (HasCurrentRow)
                {
                    Reader.Read();
                }
                CurrentPosition += 1;
                return HasCurrentRow;
            }

            // For example, with RowLimit 2, calls at positions -1 and 0 read, and the call at
            // position 1 stops without reading, so no row meant for the next batch is consumed.
            if (RowLimit != -1 && CurrentPosition >= RowLimit - 1)
            {
                HasCurrentRow = false;
                return HasCurrentRow;
            }

            // Only a failed Read sets IsExhausted; stopping on RowLimit does not.
            HasCurrentRow = Reader.Read();
            IsExhausted = !HasCurrentRow;
            if (HasCurrentRow)
            {
                CurrentPosition += 1;
            }
        }
        return HasCurrentRow;
    }

    public override EntityBatch Take(int count)
    {
        if (!HasCurrentRow)
        {
            return null;
        }

        if (RowOffset == -1)
        {
            RowOffset = 0;
        }

        // If the reader holds a whole number of batches, such as 4 rows taken 2 at a time, the
        // second child stops on its limit without seeing the end. A third child is then handed out
        // and finds Read false, and only the fourth Take returns null.
        if (KnownCount == -1)
        {
            if (LastBatch != null && LastBatch.IsExhausted)
            {
                HasCurrentRow = false;
                return null;
            }
            var size = count;
            RowOffset += size;
            LastBatch = new DataReaderSource(Reader)
            {
                RowLimit = size
            };
            return LastBatch;
        }
        else
        {
            // For example, KnownCount 5 taken 2 at a time gives children of 2, 2 and 1 rows, and
            // the fourth call finds remaining 0 and returns null. Each child's KnownCount is its
            // size, so it stops by position.
            var remaining = KnownCount - RowOffset;
            if (remaining <= 0)
            {
                HasCurrentRow = false;
                return null;
            }
            var size = System.Math.Min(count, remaining);

            RowOffset += size;
            // The position moves past the rows handed out, so callers that take batches until
            // Position reaches Count - 1 stop after the last one.
            CurrentPosition += size;
            return new DataReaderSource(Reader)
            {
                KnownCount = size
            };
        }
    }

    public DataRowSource ReadTable(int count)
    {
        // Columns come from the schema table's ColumnName and DataType entries, with the type
        // resolved from its name by Type.GetType.
        var table = new DataTable();
        var schemaTable = CoreExtensions.GetSchemaTable_Core(Reader);
        foreach (DataRow row in CoreExtensions.GetSchemaTable_Core(Reader).Rows)
        {
            var dataColumn = new DataColumn
            {
                ColumnName = row["ColumnName"].ToString(),
                DataType = Type.GetType(row["DataType"].ToString())
            };
            table.Columns.Add(dataColumn);
        }

        // The bound is tested before MoveNext, so no row past count is consumed; a count of 0
        // gives an empty table.
        for (var n = 0; n < count && MoveNext(); n++)
        {
            var values = new object[Reader.FieldCount];
            Reader.GetValues(values);
            table.Rows.Add(values);
        }

        return new DataRowSource((IList<DataRow>)CoreExtensions.AsEnumerableCore(table).ToList());
    }

    public override IDataReader ToDataReader(IEnumerable<ColumnDbType> accessors)
    {
        return new SourceDataReader(this, accessors.ToList());
    }

    public override void SetValue(ColumnDbType accessor, object value)
    {
        // A reader that implements IRecordAccessor stores the value at the current position;
        // otherwise the value goes onto CurrentItem, and a null item throws.
        var recordAccessor = Reader as IRecordAccessor;
        if (recordAccessor != null)
        {
            recordAccessor.SetValue(CurrentPosition, accessor, value);
        }
        else
        {
            if (CurrentItem != null)
            {
                accessor.SetValue(CurrentItem, value);
            }
            else
            {

                throw new Exception("Value cannot be set on null object. Oops! A general error has occurred. Please report the issue including the stack trace to our support team: info@vendor.example");
            }
        }
    }

    public override void SetValue(int position, ColumnDbType accessor, object value)
    {
        var recordAccessor = Reader as IRecordAccessor;
        if (recordAccessor != null)
        {
            recordAccessor.SetValue(position, accessor, value);
            return;
        }

        var item = SourceList[position];

        if (item != null)
        {
            accessor.SetValue(item, value);
        }
        else
        {

            throw new Exception("Value cannot be set on null object. Oops! A general error has occurred. Please report the issue including the stack trace to our support team: info@vendor.example");
        }
    }

    public override object GetItemAt(int index)
    {
        // Readers that implement IRecordAccessor return records by index; otherwise the base
        // lookup through SourceList applies.
        var lookupArray = Reader as IRecordAccessor;
        var array = lookupArray;
        if (array != null)
        {
            return array.GetRecordAt(index);
        }
        return base.GetItemAt(index);
    }
}
