using System;
using System.Collections;
using System.Data;
using System.Data.Common;

/// <summary>
/// A forward-only reader whose rows the subclass makes: the typed getters, the schema table and
/// the enumerator all go through GetValue, GetName and GetFieldType.
/// </summary>
internal abstract class RowReaderBase : DbDataReader
{
    /// <summary>
    /// Set only by Close. A subclass's Read checks it so that a closed reader yields no more rows.
    /// </summary>
    protected bool Closed;

    public override int Depth
    {
        get { return 0; }
    }

    public override bool IsClosed
    {
        get { return Closed; }
    }

    public override object this[int ordinal]
    {
        get { return GetValue(ordinal); }
    }

    public override object this[string name]
    {
        get { return GetValue(GetOrdinal(name)); }
    }

    public override void Close()
    {
        Closed = true;
    }

    public override bool NextResult()
    {
        return false;
    }

    public override int GetOrdinal(string name)
    {
        // The scan is linear and case-insensitive. When two fields share a name, the lower ordinal
        // wins.
        for (var i = 0; i < FieldCount; i++)
        {
            if (string.Equals(GetName(i), name, StringComparison.OrdinalIgnoreCase))
                return i;
        }
        // An unknown name throws IndexOutOfRangeException, the exception DbDataReader callers
        // expect for a missing column.
        throw new IndexOutOfRangeException(name);
    }

    public override string GetDataTypeName(int ordinal)
    {
        return GetFieldType(ordinal).Name;
    }

    public override int GetValues(object[] values)
    {
        // Only the shorter of the array and the row is filled. A 3-slot array on a 5-field row
        // gets fields 0 to 2, and 3 is returned.
        var count = Math.Min(values.Length, FieldCount);
        for (var i = 0; i < count; i++)
            values[i] = GetValue(i);
        return count;
    }

    public override bool IsDBNull(int ordinal)
    {
        var value = GetValue(ordinal);
        // Both null and DBNull count as null, so a subclass may return either for a missing value.
        return value == null || value == DBNull.Value;
    }

    public override bool GetBoolean(int ordinal) { return Convert.ToBoolean(GetValue(ordinal)); }
    public override byte GetByte(int ordinal) { return Convert.ToByte(GetValue(ordinal)); }
    public override char GetChar(int ordinal) { return Convert.ToChar(GetValue(ordinal)); }
    public override DateTime GetDateTime(int ordinal) { return Convert.ToDateTime(GetValue(ordinal)); }
    public override decimal GetDecimal(int ordinal) { return Convert.ToDecimal(GetValue(ordinal)); }
    public override double GetDouble(int ordinal) { return Convert.ToDouble(GetValue(ordinal)); }
    public override float GetFloat(int ordinal) { return Convert.ToSingle(GetValue(ordinal)); }
    /// <summary>
    /// Convert has no Guid conversion, so the value must already be a Guid. A string value makes
    /// the cast throw.
    /// </summary>
    public override Guid GetGuid(int ordinal) { return (Guid)GetValue(ordinal); }
    public override short GetInt16(int ordinal) { return Convert.ToInt16(GetValue(ordinal)); }
    public override int GetInt32(int ordinal) { return Convert.ToInt32(GetValue(ordinal)); }
    public override long GetInt64(int ordinal) { return Convert.ToInt64(GetValue(ordinal)); }
    public override string GetString(int ordinal) { return Convert.ToString(GetValue(ordinal)); }

    public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
    {
        var bytes = (byte[])GetValue(ordinal);
        // A null buffer asks only for the total length, and nothing is copied.
        if (buffer == null)
            return bytes.Length;
        // The count is capped by the bytes left after dataOffset and never goes below 0. For
        // example, 10 bytes with offset 8 and length 5 copy 2, and an offset past the end copies
        // 0.
        var count = (int)Math.Max(0, Math.Min(length, bytes.Length - dataOffset));
        Array.Copy(bytes, dataOffset, buffer, bufferOffset, count);
        return count;
    }

    public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
    {
        // Every value goes through GetString first, so non-string values are converted to text
        // before their characters are read.
        var chars = GetString(ordinal).ToCharArray();
        if (buffer == null)
            return chars.Length;
        var count = (int)Math.Max(0, Math.Min(length, chars.Length - dataOffset));
        Array.Copy(chars, dataOffset, buffer, bufferOffset, count);
        return count;
    }

    public override IEnumerator GetEnumerator()
    {
        return new DbEnumerator(this);
    }

    /// <summary>One row per field, with the columns DataTable.Load reads.</summary>
    public override DataTable GetSchemaTable()
    {
        var schema = new DataTable("SchemaTable");
        schema.Columns.Add("ColumnName", typeof(string));
        schema.Columns.Add("ColumnOrdinal", typeof(int));
        schema.Columns.Add("ColumnSize", typeof(int));
        schema.Columns.Add("DataType", typeof(Type));
        schema.Columns.Add("AllowDBNull", typeof(bool));
        schema.Columns.Add("IsKey", typeof(bool));
        schema.Columns.Add("IsUnique", typeof(bool));
        schema.Columns.Add("IsReadOnly", typeof(bool));

        // ColumnSize -1 marks an unknown size. Every field is reported nullable, not a key, not
        // unique and writable.
        for (var i = 0; i < FieldCount; i++)
            schema.Rows.Add(GetName(i), i, -1, GetFieldType(i), true, false, false, false);

        return schema;
    }
}
