using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Reads a source cursor as a data reader: one row per item, one field per accessor, so a bulk
/// copy or a binary import can stream the source.
/// </summary>
internal class SourceDataReader : RowReaderBase
{
    private readonly EntityBatch source;
    private readonly List<ColumnDbType> accessors;
    private readonly Type[] fieldTypes;

    public SourceDataReader(EntityBatch source, IEnumerable<ColumnDbType> accessors)
    {
        this.source = source;
        this.accessors = accessors.ToList();
        fieldTypes = new Type[this.accessors.Count];
    }

    public override int FieldCount
    {
        get { return accessors.Count; }
    }

    public override bool HasRows
    {
        get { return source.Count != 0; }
    }

    public override int RecordsAffected
    {
        get { return source.Count; }
    }

    public override bool Read()
    {
        return !Closed && source.MoveNext();
    }

    public override object GetValue(int ordinal)
    {
        return source.GetValue(accessors[ordinal]) ?? DBNull.Value;
    }

    public override string GetName(int ordinal)
    {
        return accessors[ordinal].ToString();
    }

    /// <summary>The type of the first value read; object when that value is null.</summary>
    public override Type GetFieldType(int ordinal)
    {
        if (fieldTypes[ordinal] == null)
        {
            try
            {
                fieldTypes[ordinal] = source.GetValueType(accessors[ordinal]);
            }
            catch (Exception)
            {
                return typeof(object);
            }
        }

        return fieldTypes[ordinal];
    }
}
