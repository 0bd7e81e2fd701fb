/*
 * Builds runtime classes that have one public field per name/type pair, emitted into an in-memory
 * dynamic module and cached by a key built from those pairs. CreateInstance takes each field type
 * from its value's runtime type, gets or builds the class, creates an instance with the
 * parameterless constructor and fills the fields by reflection. CreateMemberInitExpression does
 * the same from expression types, but returns a MemberInit expression instead of an object.
 * GetAnonymousType holds a lock on the cache while it looks up and defines a type, so callers with
 * the same key share one type.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;

internal static class AnonymousTypeFactory
{
    /// <summary>Creates an anonymous type instance from a list of name/value pairs.</summary>
    /// <param name="tuple">The tuple to convert to an anonymous type instance.</param>
    /// <returns>Returns an instance of the anonymous type.</returns>
    public static object CreateInstance(List<Tuple<string, object>> tuple)
    {
        if (tuple == null || tuple.Count == 0)
            throw new System.Exception("Oops! A general error has occurred. Please report the issue including the stack trace to our support team: support@bulkvendor.example");

        var properties = new List<Tuple<string, System.Type>>();

        foreach (var item in tuple)
        {
            // The field type comes from the value's runtime type, so a boxed int gives an Int32
            // field and a null value throws here.
            properties.Add(new Tuple<string, System.Type>(item.Item1, item.Item2.GetType()));
        }

        var type = GetAnonymousType(properties);

        // No constructor is defined on the emitted type, so this is the default public
        // parameterless one that CreateType supplies.
        var anonymousType = type.GetConstructor(System.Type.EmptyTypes).Invoke(new object[] { });

        foreach (var item in tuple)
        {
            type.GetField(item.Item1).SetValue(anonymousType, item.Item2);
        }

        return anonymousType;
    }

    /// <summary>Binds an anonymous type instance using the MemberInit Expression.</summary>
    /// <param name="tuple">The tuple to put in the Member init expression.</param>
    /// <returns>Return a MemberInit Expression</returns>
    public static Expression CreateMemberInitExpression(List<Tuple<string, Expression>> tuple)
    {
        if (tuple == null || tuple.Count == 0)
            throw new System.Exception("Oops! A general error has occurred. Please report the issue including the stack trace to our support team: support@bulkvendor.example");

        var properties = new List<Tuple<string, System.Type>>();
        var memberBindingList = new List<MemberAssignment>();

        foreach (var item in tuple)
        {
            properties.Add(new Tuple<string, System.Type>(item.Item1, item.Item2.Type));
        }

        System.Type type = GetAnonymousType(properties);

        var constructor = type.GetConstructor(System.Type.EmptyTypes);

        foreach (var item in tuple)
        {
            // Each field's type was taken from this same expression's Type, so the binding's type
            // check always matches.
            memberBindingList.Add(Expression.Bind(type.GetField(item.Item1), item.Item2));
        }

        // Yields the equivalent of new T { a = expr1, b = expr2 } for use inside a larger
        // expression tree.
        return Expression.MemberInit(Expression.New(constructor), memberBindingList);
    }

    /// <summary>
    /// The key joins each name with its type's assembly-qualified name, for example
    /// "Id;System.Int32, mscorlib, ...;". Types sharing a short Name therefore get separate cached types.
    /// </summary>
    private static string GetTypeKey(List<Tuple<string, System.Type>> fields)
    {
        var sb = new System.Text.StringBuilder();

        foreach (var item in fields)
        {
            // Pair order is part of the key, so the same names in a different order produce a
            // separate type; the short Name is used only when AssemblyQualifiedName is null.
            sb.Append(item.Item1)
                 .Append(";")
                 .Append(item.Item2.AssemblyQualifiedName ?? item.Item2.Name)
                 .Append(";");
        }

        return sb.ToString();
    }

    public static System.Type GetAnonymousType(List<Tuple<string, System.Type>> properties)
    {
        try
        {
            // The lock covers lookup, definition and insertion together, so two threads cannot
            // define the same key twice.
            Monitor.Enter(TypeCache);

            var typeKey = GetTypeKey(properties);
            if (TypeCache.ContainsKey(typeKey))
                return TypeCache[typeKey].Item2;

            // Entries are never removed, so the count gives unique names: the first type is
            // "<>f__AnonymousType0", the next "<>f__AnonymousType1".
            var typeName = "<>f__AnonymousType" + TypeCache.Count;
            var tb = DynamicModule.DefineType(typeName, TypeAttributes.Public | TypeAttributes.Serializable);

            foreach (var item in properties)
            {
                tb.DefineField(item.Item1, item.Item2, FieldAttributes.Public);
            }

            TypeCache[typeKey] = new Tuple<string, System.Type>(typeName, tb.CreateType());

            return TypeCache[typeKey].Item2;
        }
        finally
        {
            Monitor.Exit(TypeCache);
        }
    }

    /// <summary>
    /// Static initializers run in textual order, so this is set before DynamicModule uses it.
    /// </summary>
    private static readonly AssemblyName DynamicAssemblyName = new AssemblyName { Name = "<>f__AnonymousType" };

    /// <summary>
    /// With AssemblyBuilderAccess.Run the assembly exists only in memory and its types last as long
    /// as the AppDomain.
    /// </summary>
    private static readonly ModuleBuilder DynamicModule = Thread.GetDomain().DefineDynamicAssembly(DynamicAssemblyName, AssemblyBuilderAccess.Run).DefineDynamicModule(DynamicAssemblyName.Name);

    private static readonly Dictionary<string, Tuple<string, System.Type>> TypeCache = new Dictionary<string, Tuple<string, System.Type>>();
}
