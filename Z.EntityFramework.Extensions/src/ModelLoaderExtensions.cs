using System;
using System.Collections.Generic;

/// <summary>
/// Small string and dictionary helpers that ModelLoader uses while it resolves the names of a
/// model's XML.
/// </summary>
internal static class ModelLoaderExtensions
{
    /// <summary>The part after the last separator: "Model.Order" gives "Order"; a name without one is returned whole.</summary>
    internal static string SplitLast(this string @this, string separator)
    {
        int index = @this.LastIndexOf(separator, StringComparison.InvariantCulture);
        return index == -1 ? @this : @this.Substring(index + separator.Length);
    }

    internal static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> @this, TKey key)
    {
        TValue value;
        return key != null && @this.TryGetValue(key, out value) ? value : default(TValue);
    }

    /// <summary>
    /// The CLR type of a conceptual primitive type name ("Int32", "String", "Edm.Guid", ...);
    /// defaultType for any other name, such as a store type name.
    /// </summary>
    internal static Type ConvertStringToType(this string @this, Type defaultType)
    {
        string name = @this.StartsWith("Edm.", StringComparison.InvariantCulture) ? @this.Substring(4) : @this;
        switch (name)
        {
            case "Binary": return typeof(byte[]);
            case "Boolean": return typeof(bool);
            case "Byte": return typeof(byte);
            case "DateTime": return typeof(DateTime);
            case "DateTimeOffset": return typeof(DateTimeOffset);
            case "Decimal": return typeof(decimal);
            case "Double": return typeof(double);
            case "Guid": return typeof(Guid);
            case "Int16": return typeof(short);
            case "Int32": return typeof(int);
            case "Int64": return typeof(long);
            case "SByte": return typeof(sbyte);
            case "Single": return typeof(float);
            case "String": return typeof(string);
            case "Time": return typeof(TimeSpan);
        }

        if (name.StartsWith("Geography", StringComparison.InvariantCulture))
        {
            return typeof(System.Data.Entity.Spatial.DbGeography);
        }

        if (name.StartsWith("Geometry", StringComparison.InvariantCulture))
        {
            return typeof(System.Data.Entity.Spatial.DbGeometry);
        }

        return defaultType;
    }
}
