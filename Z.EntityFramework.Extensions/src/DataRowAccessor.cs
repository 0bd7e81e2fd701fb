/*
 * Reads and writes one column of a DataRow, or reads one column of an IDataReader, addressed by
 * fixed ordinal or by column name. A name is resolved to an ordinal once and cached together with
 * the DataTable or reader it came from. A single Ordinal field serves both sources, and a
 * name-based accessor resolves it again only when it meets a different table or reader.
 * GetValue(object) dispatches on the sender's type, then applies optional string trimming from the
 * base TrimString and MaxLength settings.
 */
using System;
using System.Data;
using System.Linq;

internal class DataRowAccessor : ValueAccessor
{
    internal IDataReader Reader;
    internal DataTable DataTable;
    internal string ColumnName;
    internal int Ordinal;
    internal bool OrdinalResolved;
    public DataRowAccessor(int ordinal) : base(new System.Reflection.MemberInfo[0])
    {
        OrdinalResolved = true;
        Ordinal = ordinal;
    }

    public DataRowAccessor(string columnName) : base(new System.Reflection.MemberInfo[0])
    {
        ColumnName = columnName;
    }

    public override object GetValue(object sender)
    {
        object value;

        // Any sender that is not a DataRow is cast to IDataReader, so a sender of any other type
        // throws InvalidCastException.
        if(sender is DataRow dataRow)
        {
            value = GetValue(dataRow);
        }
        else
        {
            value = GetValue((IDataReader)sender);
        }

        // Trimming converts the value to its string form and cuts it to MaxLength characters, e.g.
        // "abcdef" with MaxLength 4 becomes "abcd". Non-string values come back as strings, and
        // null, DBNull or a MaxLength of 0 leave the value untouched.
        if(TrimString && value != null && value != DBNull.Value && MaxLength > 0)
        {
            string valueString = value.ToString();
            value = valueString.Substring(0, Math.Min(valueString.Length, MaxLength));
        }

        return value;
    }

    public override void SetValue(object obj, object value)
    {
        SetValue((DataRow)obj, value);
    }

    public object GetValue(DataRow dr)
    {
        if(OrdinalResolved == false || (dr.Table != DataTable && ColumnName != null))
        {
            DataTable = dr.Table;
            // Columns[name] yields null for an unknown column, so a missing name throws here when
            // Ordinal is read.
            Ordinal = dr.Table.Columns[ColumnName].Ordinal;
            OrdinalResolved = true;
        }

        return dr[Ordinal];
    }

    public int ResolveOrdinal(IDataReader reader)
    {
        if(OrdinalResolved == false || (Reader != reader && ColumnName != null))
        {
            Reader = reader;
            Ordinal = reader.GetOrdinal(ColumnName);
            OrdinalResolved = true;
        }

        return Ordinal;
    }

    public int ResolveOrdinal(DataTable table)
    {
        if(OrdinalResolved == false || (table != DataTable && ColumnName != null))
        {
            DataTable = table;
            Ordinal = table.Columns[ColumnName].Ordinal;
            OrdinalResolved = true;
        }

        return Ordinal;
    }

    public object GetValue(IDataReader dr)
    {
        if(OrdinalResolved == false || (Reader != dr && ColumnName != null))
        {
            Reader = dr;
            Ordinal = dr.GetOrdinal(ColumnName);
            OrdinalResolved = true;
        }

        return dr.GetValue(Ordinal);
    }

    public void SetValue(DataRow dr, object value)
    {
        if(OrdinalResolved == false || (dr.Table != DataTable && ColumnName != null))
        {
            DataTable = dr.Table;
            Ordinal = dr.Table.Columns[ColumnName].Ordinal;
            OrdinalResolved = true;
        }

        // The value is stored as given, without the trimming that GetValue applies.
        dr[Ordinal] = value;
    }

    public override string ToString()
    {
        if(CachedName == null)
        {
            if(ColumnName != null)
            {
                return ColumnName;
            }
            else if(OrdinalResolved)
            {
                return Ordinal.ToString();
            }
            else if(MemberName != null)
            {
                CachedName = ParameterTypes == null ? MemberName : MemberName + string.Join(".", ParameterTypes.AsEnumerable());
            }
            else if(Expression != null)
            {
                CachedName = Expression.ToString();
            }
            else if(Members != null)
            {
                CachedName = string.Join(".", Members.Select(member => member.Name));
            }
            else
            {
                throw new Exception("An unknow error occured.");
            }
        }

        return CachedName;
    }
}
