using System;
using System.Collections.Generic;

/// <summary>
/// A reader over a list of entities shaped by the model: its columns are the entity's mapped
/// accessors, each row is built by OnDataRead when the reader moves to it, and values written back
/// (output values) go to the entity through OnSetValue.
/// </summary>
internal class BulkSourceWrapper : RowReaderBase, IRecordAccessor
{
    public readonly int RowCount;

    public int CurrentIndex = -1;

    public DataColumnCollection ColumnList;

    public Dictionary<string, DataColumn2> ColumnDictionary = new Dictionary<string, DataColumn2>();

    public List<DataColumn2> OrderedColumnList = new List<DataColumn2>();

    /// <summary>DbGeometry and DbGeography columns, converted to the SQL spatial types.</summary>
    public List<DataColumn2> SpatialColumns = new List<DataColumn2>();

    /// <summary>Columns whose text values are converted to booleans.</summary>
    public List<DataColumn2> BooleanPropertyNameList = new List<DataColumn2>();

    /// <summary>Builds the row at CurrentIndex.</summary>
    public Func<BulkSourceWrapper, MappedRow> OnDataRead;

    /// <summary>Writes a value of a column to the entity of a row.</summary>
    public Action<int, string, object> OnSetValue;

    /// <summary>The entity of a row.</summary>
    public Func<int, object> OnValueRead;

    private MappedRow currentRow;

    private readonly Dictionary<string, ValueAccessor> accessors = new Dictionary<string, ValueAccessor>();

    /// <summary>An empty reader.</summary>
    public BulkSourceWrapper() : this(0)
    {
    }

    public BulkSourceWrapper(int rowCount)
    {
        RowCount = rowCount;
        ColumnList = new DataColumnCollection(this);
    }

    public MappedRow CreateNewRow()
    {
        return new MappedRow(this);
    }

    /// <summary>The accessor of the entity member behind a column (its accessor path).</summary>
    public ValueAccessor GetAccessor(string columnName)
    {
        ValueAccessor accessor;
        if (!accessors.TryGetValue(columnName, out accessor))
        {
            accessor = new ValueAccessor(columnName);
            accessors.Add(columnName, accessor);
        }
        return accessor;
    }

    public override int FieldCount
    {
        get { return ColumnList.Count; }
    }

    public override bool HasRows
    {
        get { return RowCount > 0; }
    }

    /// <summary>The row count, so a source made from this reader knows its size.</summary>
    public override int RecordsAffected
    {
        get { return RowCount; }
    }

    public override bool Read()
    {
        if (Closed || CurrentIndex + 1 >= RowCount)
            return false;

        CurrentIndex++;
        currentRow = OnDataRead(this);
        return true;
    }

    public override object GetValue(int ordinal)
    {
        return currentRow[ordinal];
    }

    public override string GetName(int ordinal)
    {
        return ColumnList[ordinal].ColumnName;
    }

    public override int GetOrdinal(string name)
    {
        return ColumnDictionary[name].Ordinal;
    }

    public override Type GetFieldType(int ordinal)
    {
        var type = ColumnList[ordinal].DataType;
        return Nullable.GetUnderlyingType(type) ?? type;
    }

    object IRecordAccessor.GetValue(ColumnDbType accessor)
    {
        return accessor.GetValue(this);
    }

    void IRecordAccessor.SetValue(int position, ColumnDbType accessor, object value)
    {
        OnSetValue(position, accessor.ToString(), value);
    }

    object IRecordAccessor.GetRecordAt(int index)
    {
        return OnValueRead(index);
    }
}
