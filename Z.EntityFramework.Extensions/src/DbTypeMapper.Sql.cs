using System;
using System.Collections.Generic;
using System.Data;

/// <summary>
/// The DbType of a query parameter's CLR type; other parts of this class are written beside the
/// model loader.
/// </summary>
internal static partial class DbTypeMapper
{
    /// <summary>
    /// The keys are plain, non-nullable CLR types. ConvertToDbType unwraps Nullable and enum types
    /// before the lookup, so neither needs its own entry.
    /// </summary>
    private static readonly Dictionary<Type, DbType> DbTypes = new Dictionary<Type, DbType>
    {
        { typeof(bool), DbType.Boolean }, { typeof(byte), DbType.Byte }, { typeof(sbyte), DbType.SByte },
        { typeof(short), DbType.Int16 }, { typeof(ushort), DbType.UInt16 }, { typeof(int), DbType.Int32 },
        { typeof(uint), DbType.UInt32 }, { typeof(long), DbType.Int64 }, { typeof(ulong), DbType.UInt64 },
        { typeof(float), DbType.Single }, { typeof(double), DbType.Double }, { typeof(decimal), DbType.Decimal },
        { typeof(DateTime), DbType.DateTime }, { typeof(DateTimeOffset), DbType.DateTimeOffset }, { typeof(TimeSpan), DbType.Time },
        { typeof(Guid), DbType.Guid }, { typeof(string), DbType.String }, { typeof(char), DbType.StringFixedLength },
        { typeof(byte[]), DbType.Binary }
    };

    public static DbType ConvertToDbType(Type type)
    {
        // Nullable is unwrapped before enums. For example, a nullable enum over short first gives
        // the enum, then short, and maps to Int16.
        var underlying = Nullable.GetUnderlyingType(type) ?? type;
        if (underlying.IsEnum)
            underlying = Enum.GetUnderlyingType(underlying);

        DbType dbType;
        // A type with no entry, such as a spatial or user type, maps to DbType.Object and does not
        // throw.
        return DbTypes.TryGetValue(underlying, out dbType) ? dbType : DbType.Object;
    }
}
