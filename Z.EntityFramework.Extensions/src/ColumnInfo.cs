/*
 * Plain record of one table column's schema details, such as type, nullability, identity, size,
 * precision, position and CLR type.
 */
using System;

internal class ColumnInfo
{
    public string Schema;
    public object DefaultValue;
    public string TypeName;
    public bool IsNullable;
    public bool IsIdentity;
    public string Name;
    public int Precision;
    public int Scale;
    public string Collation;
    public string Comment;
    public string UdtName;
    public int MaxLength;
    public int Position;
    public System.Type ClrType;
}
