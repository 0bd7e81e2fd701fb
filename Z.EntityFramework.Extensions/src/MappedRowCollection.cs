/*
 * Holds a small column-and-row model for a bulk source. DataColumnCollection registers each
 * DataColumn2 in its own list and also in the wrapper's ColumnDictionary and OrderedColumnList. It
 * stamps each column with its position as Ordinal. MappedRow keeps one value per column in a
 * positional list, and its name and column indexers resolve to that Ordinal, so the position set
 * at Add time is what links a cell to its column. Columns must be added before rows are created,
 * because a row's value list is sized from the column count when the row is built.
 */
using System.Collections.Generic;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;
using System.Data;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions;
using System.Data.Entity;
using System;
using Z.EntityFramework.Extensions.Core;

internal class DataColumn2
{
    private Type type;
    private string columnName;
    private int ordinal;

    /// <summary>
    /// Defaults the data type to string when only a name is given.
    /// </summary>
    public DataColumn2(string columnName)
    {
        this.ColumnName = columnName;
        type = typeof(string);
    }
    public DataColumn2(string columnName, Type type)
    {
        this.ColumnName = columnName;
        this.type = type;
    }

    public Type DataType
    {
        get { return type; }
        set { type = value; }
    }

    public string ColumnName
    {
        get { return columnName; }
        set { columnName = value; }
    }

    /// <summary>
    /// Index of this column in its collection; only DataColumnCollection.Add sets it, and MappedRow
    /// uses it as the cell position.
    /// </summary>
    public int Ordinal
    {
        get { return ordinal; }
        internal set { ordinal = value; }
    }
}

internal class DataColumnCollection : IEnumerable<DataColumn2>
{
    private readonly BulkSourceWrapper sourceDataTableRef;
    List<DataColumn2> list;

    public DataColumnCollection(BulkSourceWrapper sourceDataTable)
    {
        this.Columns = new List<DataColumn2>();
        this.sourceDataTableRef = sourceDataTable;
    }

    public List<DataColumn2> Columns
    {
        get { return list; }
        set { list = value; }
    }

    public int Count
    {
        get { return this.Columns.Count; }
    }

    public DataColumn2 this[int columnIndex]
    {
        get { return this.Columns[columnIndex]; }
    }

    public IEnumerator<DataColumn2> GetEnumerator()
    {
        return this.Columns.GetEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return this.Columns.GetEnumerator();
    }

    /// <summary>
    /// Ordinal is taken as the current count before appending, so with two columns present the new
    /// one gets 2, which matches its index in Columns. The name also goes into the wrapper's
    /// ColumnDictionary, so MappedRow's name indexer can find it.
    /// </summary>
    public void Add(DataColumn2 dataColumn)
    {
        dataColumn.Ordinal = this.Columns.Count;
        this.Columns.Add(dataColumn);
        this.sourceDataTableRef.ColumnDictionary.Add(dataColumn.ColumnName, dataColumn);
        this.sourceDataTableRef.OrderedColumnList.Add(dataColumn);
    }

    public void Add(string columnName)
    {
        this.Add(new DataColumn2(columnName));
    }

    public void Add(string columnName, Type dataType)
    {
        this.Add(new DataColumn2(columnName, dataType));
    }
}

internal class MappedRow
{
    public BulkSourceWrapper table;
    public List<object> values;
    public MappedRow(BulkSourceWrapper sourceDataTable)
    {
        this.table = sourceDataTable;
        this.values = new List<object>();
        // Starts every cell as DBNull.Value, one for each column currently in the table.
        for (int i = 0; i < this.table.ColumnList.Count; i++)
        {
            this.values.Add(DBNull.Value);
        }
    }

    public MappedRow(BulkSourceWrapper sourceDataTable, object[] itemArray)
    {
        this.table = sourceDataTable;
        this.values = new List<object>();
        // Fewer values than columns is allowed: with three columns and two values the row becomes
        // [a, b, DBNull.Value]; more values than columns throws.
        if (itemArray.Length > this.table.ColumnList.Count)
        {
            throw new Exception("Oops! The rows countains more values then columns!");
        }

        int i;
        for (i = 0; i < itemArray.Length; i++)
        {
            this.values.Add(itemArray[i]);
        }

        for (; i < this.table.ColumnList.Count; i++)
        {
            this.values.Add(DBNull.Value);
        }
    }

    public object this[int columnIndex]
    {
        get { return this.values[columnIndex]; }
        set { this.values[columnIndex]  = value; }
    }

    /// <summary>
    /// Looks up the column by name in the wrapper's ColumnDictionary and uses its Ordinal as the
    /// cell position.
    /// </summary>
    public object this[string columnName]
    {
        get { return this.values[this.table.ColumnDictionary[columnName].Ordinal]; }
        set { this.values[this.table.ColumnDictionary[columnName].Ordinal] = value; }
    }

    public object this[DataColumn2 dataColumn]
    {
        get { return this.values[dataColumn.Ordinal]; }
        set { this.values[dataColumn.Ordinal] = value; }
    }
}

/// <summary>
/// Exposes only a count and enumeration; the rows themselves are reached through the public rows
/// list.
/// </summary>
internal class MappedRowCollection : IEnumerable<MappedRow>
{
    public BulkSourceWrapper table;
    public List<MappedRow> rows;

    public MappedRowCollection(BulkSourceWrapper sourceDataTable)
    {
        this.table = sourceDataTable;
        this.rows = new List<MappedRow>();
    }

    public int Count
    {
        get { return this.rows.Count; }
    }

    public IEnumerator<MappedRow> GetEnumerator()
    {
        return this.rows.GetEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return this.rows.GetEnumerator();
    }
}
