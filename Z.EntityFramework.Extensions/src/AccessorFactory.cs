using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq.Expressions;
using System.Reflection;

/// <summary>Compiles the getter and setter delegates that ValueAccessor caches per type.</summary>
internal static class AccessorFactory
{
    public static Func<object, T> CreateBinderGetter<T>(Type type, MemberBinder binder)
    {
        // A binder with member paths gets a compiled member chain; otherwise it reads through an
        // indexer by IndexKey.
        if (binder.Members != null)
            return CreateMemberGetter<T>(type, binder.Members);

        var key = binder.IndexKey;
        // The key is captured once. Unboxing a null item to a non-nullable value type T throws.
        return obj => (T)GetItem(obj, key);
    }

    public static Action<object, T> CreateBinderSetter<T>(Type type, MemberBinder binder)
    {
        if (binder.Members != null)
            return CreateMemberSetter<T>(type, binder.Members);

        var key = binder.IndexKey;
        return (obj, value) => SetItem(obj, key, value);
    }

    public static Func<object, T> CreateMemberGetter<T>(Type type, MemberInfo[] members)
    {
        var parameter = Expression.Parameter(typeof(object));
        var body = Expression.Convert(BuildChain(parameter, type, members), typeof(T));
        return Expression.Lambda<Func<object, T>>(body, parameter).Compile();
    }

    public static Action<object, T> CreateMemberSetter<T>(Type type, MemberInfo[] members)
    {
        var parameter = Expression.Parameter(typeof(object));
        var value = Expression.Parameter(typeof(T));
        var target = BuildChain(parameter, type, members);
        // ChangeType is found by name and must stay private and static. Every value passes through
        // it, so an Int64 read back can be stored in an Int32 member.
        var converted = Expression.Call(typeof(AccessorFactory).GetMethod("ChangeType", BindingFlags.NonPublic | BindingFlags.Static), Expression.Convert(value, typeof(object)), Expression.Constant(target.Type));
        var body = Expression.Assign(target, Expression.Convert(converted, target.Type));
        return Expression.Lambda<Action<object, T>>(body, parameter, value).Compile();
    }

    /// <summary>
    /// A value read back from the database in another type than the member's (SQLite gives every
    /// integer as Int64) is converted to the member's type.
    /// </summary>
    private static object ChangeType(object value, Type type)
    {
        // Null, already-matching and non-IConvertible values pass through unchanged.
        if (value == null || type.IsInstanceOfType(value) || !(value is IConvertible))
            return value;

        var underlying = Nullable.GetUnderlyingType(type) ?? type;
        // Enums are built from the number directly, e.g. Int64 2 gives the enum value 2;
        // Convert.ChangeType cannot target an enum type.
        return underlying.IsEnum ? Enum.ToObject(underlying, value) : Convert.ChangeType(value, underlying, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>obj (cast to type) followed by each member; an empty chain is obj itself.</summary>
    private static Expression BuildChain(ParameterExpression parameter, Type type, MemberInfo[] members)
    {
        Expression expression = Expression.Convert(parameter, type);
        foreach (var member in members)
        {
            // A member declared on a type the current expression does not derive from, e.g. a
            // subclass property, needs a downcast first.
            if (!member.DeclaringType.IsAssignableFrom(expression.Type))
                expression = Expression.Convert(expression, member.DeclaringType);
            expression = Expression.MakeMemberAccess(expression, member);
        }
        return expression;
    }

    private static object GetItem(object obj, object key)
    {
        var dictionary = obj as IDictionary<string, object>;
        if (dictionary != null)
        {
            object value;
            // Keys are matched by key.ToString(), and a missing key reads as null instead of
            // throwing.
            return dictionary.TryGetValue(key.ToString(), out value) ? value : null;
        }

        var record = obj as IDataRecord;
        if (record != null)
            return key is int ? record[(int)key] : record[(string)key];

        var row = obj as DataRow;
        if (row != null)
            return key is int ? row[(int)key] : row[(string)key];

        var list = obj as IList;
        if (list != null && key is int)
            return list[(int)key];

        // Last resort: a public indexer named Item taking exactly the key's runtime type.
        var indexer = obj.GetType().GetProperty("Item", new[] { key.GetType() });
        if (indexer == null)
            throw new Exception(string.Format("The type '{0}' has no indexer for '{1}'.", obj.GetType().FullName, key));
        return indexer.GetValue(obj, new[] { key });
    }

    private static void SetItem(object obj, object key, object value)
    {
        var dictionary = obj as IDictionary<string, object>;
        if (dictionary != null)
        {
            dictionary[key.ToString()] = value;
            return;
        }

        var row = obj as DataRow;
        if (row != null)
        {
            if (key is int)
                row[(int)key] = value ?? DBNull.Value;
            else
                row[(string)key] = value ?? DBNull.Value;
            return;
        }

        var list = obj as IList;
        if (list != null && key is int)
        {
            list[(int)key] = value;
            return;
        }

        var indexer = obj.GetType().GetProperty("Item", new[] { key.GetType() });
        if (indexer == null)
            throw new Exception(string.Format("The type '{0}' has no indexer for '{1}'.", obj.GetType().FullName, key));
        indexer.SetValue(obj, value, new[] { key });
    }
}
