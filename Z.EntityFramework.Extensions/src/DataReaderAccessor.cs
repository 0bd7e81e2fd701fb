/*
 * Reads one column from an IDataReader, chosen either by a fixed ordinal or by a column name
 * looked up on the reader. ResolveOrdinal turns a name into an ordinal and caches it against the
 * reader it was resolved on. Calling it before GetValue avoids a name lookup on every row.
 */
using System;
using System.Data;
using System.Linq;

internal class DataReaderAccessor : ValueAccessor
{
    internal IDataReader Reader;
    internal string ColumnName;
    internal int Ordinal;
    internal bool OrdinalResolved;
    public DataReaderAccessor(string columnName) : base(new System.Reflection.MemberInfo[0])
    {
        ColumnName = columnName;
    }

    public DataReaderAccessor(int ordinal) : base(new System.Reflection.MemberInfo[0])
    {
        Ordinal = ordinal;
        OrdinalResolved = true;
    }

    public override object GetValue(object sender)
    {
        return GetValue((IDataReader)sender);
    }

    /// <summary>
    /// With the ordinal constructor ColumnName is null, so the lookup is skipped and Ordinal is
    /// used as given. This method looks the name up without storing the reader or setting
    /// OrdinalResolved, so it repeats the lookup on each call until ResolveOrdinal has run for this
    /// reader.
    /// </summary>
    public object GetValue(IDataReader reader)
    {
        if(OrdinalResolved == false || (Reader != reader && ColumnName != null))
        {
            Ordinal = reader.GetOrdinal(ColumnName);
        }

        return reader[Ordinal];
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
