using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Reflection;

/// <summary>
/// The reflection, string and ADO.NET calls the library makes through one place.
/// </summary>
internal static class CoreExtensions
{
    public static Assembly GetAssemblyCore(this Type type)
    {
        return type.Assembly;
    }

    public static object[] GetCustomAttributesCore(this Type type, bool inherit)
    {
        return type.GetCustomAttributes(inherit);
    }

    public static FieldInfo GetFieldCore(this Type type, string name)
    {
        // Only public members are found, because no binding flags are passed.
        return type.GetField(name);
    }

    public static Type[] GetGenericArgumentsCore(this Type type)
    {
        return type.GetGenericArguments();
    }

    public static MethodInfo GetMethodCore(this Type type, string name)
    {
        // Throws AmbiguousMatchException when the type has more than one public overload with this
        // name.
        return type.GetMethod(name);
    }

    public static MethodInfo GetMethodCore(this Type type, string name, params Type[] types)
    {
        return type.GetMethod(name, types);
    }

    public static MethodInfo[] GetMethodsCore(this Type type)
    {
        return type.GetMethods();
    }

    /// <summary>A property hidden by a derived one ("new") resolves to the most derived.</summary>
    public static PropertyInfo GetPropertyCore(this Type type, string name)
    {
        // The property declared on the type itself wins. A plain GetProperty would throw
        // AmbiguousMatchException when a base property is hidden with "new". Otherwise the first
        // name match in GetProperties order is used, and that order is not guaranteed.
        return type.GetProperties().FirstOrDefault(property => property.Name == name && property.DeclaringType == type)
            ?? type.GetProperties().FirstOrDefault(property => property.Name == name);
    }

    public static bool IsClassCore(this Type type)
    {
        return type.IsClass;
    }

    public static bool IsEnumCore(this Type type)
    {
        return type.IsEnum;
    }

    public static bool IsGenericTypeCore(this Type type)
    {
        return type.IsGenericType;
    }

    public static bool StartsWith_InvariantCulture_Core(this string value, string prefix)
    {
        // The comparison is culture-invariant but still linguistic rather than ordinal.
        return value.StartsWith(prefix, StringComparison.InvariantCulture);
    }

    public static string ToLower_InvariantCulture_Core(this string value)
    {
        // Invariant lowercasing gives the same result under every current culture; the Turkish
        // dotted i, for example, is not remapped.
        return value.ToLower(CultureInfo.InvariantCulture);
    }

    public static DataTable GetSchemaTable_Core(this IDataReader reader)
    {
        return reader.GetSchemaTable();
    }

    public static IEnumerable<DataRow> AsEnumerableCore(DataTable table)
    {
        // Cast is lazy, so the rows are enumerated only when the result is iterated.
        return Enumerable.Cast<DataRow>(table.Rows);
    }

    public static void WriteToServerCore(this SqlBulkCopy bulkCopy, IDataReader reader)
    {
        bulkCopy.WriteToServer(reader);
    }
}
