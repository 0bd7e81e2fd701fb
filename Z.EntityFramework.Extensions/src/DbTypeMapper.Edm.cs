using System;
using System.Data.Entity.Core.Metadata.Edm;

/// <summary>
/// Type lookups for store columns. Other parts of this class are written beside the providers.
/// </summary>
internal static partial class DbTypeMapper
{
    /// <summary>
    /// The CLR type that holds a store column's values (DbGeography and DbGeometry for spatial
    /// columns); from the type name when the column has no primitive type.
    /// </summary>
    public static Type GetClrType(string typeName, PrimitiveType primitiveType)
    {
        if (primitiveType != null)
        {
            return primitiveType.ClrEquivalentType;
        }

        return typeName.ConvertStringToType(typeof(object));
    }
}
