using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;

/// <summary>
/// A cursor over the source of a bulk operation (a list, a sequence, a DataTable, DataRows or a
/// reader), and a slice of it taken for one batch.
/// </summary>
internal interface EntityBatch : IDisposable
{
    object Source { get; }
    bool IsStreaming { get; }
    bool HasElements { get; }
    int Count { get; }
    int Position { get; set; }

    ColumnDbType CreateAccessor(string name);
    ColumnDbType CreateAccessor(params MemberInfo[] members);
    ColumnDbType CreateAccessor(ValueAccessor accessor);
    ColumnDbType GetIndexAccessor(int index);
    ColumnDbType GetIndexAccessor(string name);

    object GetValue(ColumnDbType accessor);
    Type GetValueType(ColumnDbType accessor);
    void SetValue(ColumnDbType accessor, object value);
    void SetValue(int position, ColumnDbType accessor, object value);

    IDataReader ToDataReader();
    IDataReader ToDataReader(IEnumerable<ColumnDbType> accessors);

    bool MoveNext();
    bool MoveLast();
    bool MoveAt(int position);
    EntityBatch Take(int count);
    object GetItemAt(int index);
}

/// <summary>Reads and writes one column value of a source item.</summary>
internal interface ColumnDbType
{
    bool TrimString { get; set; }
    int MaxLength { get; set; }
    bool IsReadOnly { get; }

    object GetValue(object obj);
    void SetValue(object obj, object value);
}

/// <summary>A reader that stores values by row position.</summary>
internal interface IRecordAccessor
{
    object GetValue(ColumnDbType accessor);
    void SetValue(int position, ColumnDbType accessor, object value);
    object GetRecordAt(int index);
}

/// <summary>A source of items of type T.</summary>
internal interface IDataSource<T>
{
}

/// <summary>An accessor whose values are of type T.</summary>
internal interface ITypedMemberAccessor<T>
{
}

/// <summary>What one action of a bulk operation does.</summary>
internal enum ActionKind
{
    None = 0,
    /// <summary>A statement whose rows are sent as parameters, batch by batch.</summary>
    Bulk,
    /// <summary>A statement over the rows copied into a staging table.</summary>
    BulkRows,
    /// <summary>Inserts the rows straight into the destination.</summary>
    Command,
    /// <summary>Creates a staging table.</summary>
    Output,
    /// <summary>Copies the rows into a staging table.</summary>
    Query,
    /// <summary>Drops a staging table.</summary>
    Custom,
    /// <summary>Runs groups of child actions side by side.</summary>
    Parallel,
    /// <summary>Runs child actions over each batch taken from one source.</summary>
    Grouped
}

/// <summary>A source that converts its own boolean values to numbers for the mapped columns.</summary>
internal interface IBulkWritable
{
    void SetBooleanAsNumeric(List<ColumnMapping2> mappings);
}
