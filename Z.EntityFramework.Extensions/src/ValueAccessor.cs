/*
 * Base accessor that reads and writes a value on an object by member name (with optional parameter
 * types), by a chain of MemberInfo, or by a lambda. Getters and setters are compiled per runtime
 * type through AccessorFactory or an expression tree and stored in the shared DelegateCache under
 * a key from GetTypeKey. The instance also keeps the last delegate it used, together with the type
 * it was built for. ToString gives the display name that feeds both that key and the Key and Value
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

internal class ValueAccessor : ColumnDbType
{
    internal MemberBinder Binder;
    internal string MemberName;
    internal Type[] ParameterTypes;
    internal bool IsFixed;
    /// <summary>
    /// Per-instance memo of GetTypeKey results, one entry per type seen.
    /// </summary>
    internal Dictionary<Type, string> TypeNameCache = new Dictionary<Type, string>();
    internal LambdaExpression Expression;
    internal MemberInfo[] Members;
    internal string CachedName;
    /// <summary>
    /// Getter is only reused for objects whose runtime type equals GetterType; Setter and
    /// SetterType pair up the same way.
    /// </summary>
    internal Func<object, object> Getter;
    internal Func<object, IEnumerable<object>, object> IndexedGetter;
    internal Type GetterType;
    internal Action<object, object> Setter;
    internal Action<object, object, IEnumerable<object>> IndexedSetter;
    internal Type SetterType;
    internal Func<object> ParameterlessGetter;
    internal Func<IEnumerable<object>, object> ParameterListGetter;
    internal Action<object> ValueSetter;
    internal Action<object, IEnumerable<object>> IndexedValueSetter;
    private bool trimString;
    private int maxLength;

    public ValueAccessor(string memberName)
    {
        MemberName = memberName;
    }

    public ValueAccessor(string memberName, IEnumerable<Type> parameterTypes)
    {
        MemberName = memberName;
        ParameterTypes = parameterTypes.ToArray();
    }

    public ValueAccessor(string memberName, params Type[] parameterTypes)
    {
        MemberName = memberName;
        ParameterTypes = parameterTypes;
    }

    public ValueAccessor(LambdaExpression expression)
    {
        Expression = expression;
    }

    public ValueAccessor(params MemberInfo[] members)
    {
        Members = members;
    }

    public ValueAccessor(IEnumerable<MemberInfo> members)
    {
        Members = members.ToArray();
    }

    /// <summary>The member path, e.g. "Address.City".</summary>
    public string Key
    {
        get { return ToString(); }
    }

    /// <summary>The member path, as a name to map.</summary>
    public string Value
    {
        get { return ToString(); }
    }

    public bool TrimString
    {
        get
        {
            return trimString;
        }

        set
        {
            trimString = value;
        }
    }

    public int MaxLength
    {
        get
        {
            return maxLength;
        }

        set
        {
            maxLength = value;
        }
    }

    public bool IsReadOnly
    {
        get
        {
            return IsFixed;
        }
    }

    /// <summary>
    /// The key joins the type's hash code, its assembly-qualified name (or FullName when that is
    /// null or empty) and this accessor's display name with semicolons. Accessors with the same
    /// display name on the same type therefore share one cached delegate. ToString runs here, so
    /// this throws whenever ToString does.
    /// </summary>
    public string GetTypeKey(Type type)
    {
        if(!TypeNameCache.ContainsKey(type))
        {
            string displayName = ToString();
            string typeName = string.IsNullOrEmpty(type.AssemblyQualifiedName) ? type.FullName : type.AssemblyQualifiedName;
            string key = type.GetHashCode() + ";" + typeName + ";" + displayName;
            TypeNameCache.Add(type, key);
        }

        return TypeNameCache[type];
    }

    public string GetDisplayName()
    {
        return this.ToString();
    }

    /// <summary>
    /// A member name takes precedence over Members. Binder is created on the first call and then
    /// reused for later types. Returns null when no name, members or expression are set.
    /// </summary>
    public Func<object, object> CreateGetter(Type type, string key)
    {
        if(MemberName != null)
        {
            if(Binder == null)
            {
                Binder = new MemberBinder(type, MemberName);
            }

            return AccessorFactory.CreateBinderGetter<object>(type, Binder);
        }

        if(Members != null)
        {
            return AccessorFactory.CreateMemberGetter<object>(type, Members);
        }

        // Wraps the lambda as obj => (object)lambda((TParam)obj), where TParam is the lambda's
        // first parameter type, so an object of another type fails the cast when the getter runs.
        if(Expression != null)
        {
            ParameterExpression objParam = System.Linq.Expressions.Expression.Parameter(typeof(object), "obj");
            Expression body = System.Linq.Expressions.Expression.Convert(
                System.Linq.Expressions.Expression.Invoke(Expression, System.Linq.Expressions.Expression.Convert(objParam, Expression.Parameters[0].Type)),
                typeof(object));
            return System.Linq.Expressions.Expression.Lambda<Func<object, object>>(body, objParam).Compile();
        }

        return null;
    }

    internal Action<object, object> CreateSetter(Type type)
    {
        if(MemberName != null)
        {
            if(Binder == null)
            {
                Binder = new MemberBinder(type, MemberName);
            }

            return AccessorFactory.CreateBinderSetter<object>(type, Binder);
        }

        if(Members != null)
        {
            return AccessorFactory.CreateMemberSetter<object>(type, Members);
        }

        return null;
    }

    public override string ToString()
    {
        // The name is cached on first use, so changing MemberName, Expression or Members
        // afterwards changes neither the name nor the cache keys built from it.
        if(CachedName == null)
        {
            if(MemberName != null)
            {
                // Parameter types are appended straight after the name with dots only between
                // types, e.g. name Item with types Int32 and String gives
                // "ItemSystem.Int32.System.String".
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

    public virtual object GetValue()
    {
        throw new Exception("Not implemented");
    }

    public virtual object GetValue(IEnumerable<object> parameterValues)
    {
        throw new Exception("Not implemented");
    }

    public virtual object GetValue(params object[] parameterValues)
    {
        throw new Exception("Not implemented");
    }

    /// <summary>
    /// A null obj throws at GetType. When the runtime type differs from the one the cached Getter
    /// was built for, the shared cache is consulted, and CreateGetter runs only on a miss for that
    /// key.
    /// </summary>
    public virtual object GetValue(object obj)
    {
        Type objType = obj.GetType();

        if(Getter == null || GetterType != objType)
        {
            GetterType = objType;
            Getter = DelegateCache.GetterCache.GetOrAdd(GetTypeKey(objType), key => CreateGetter(objType, key));
        }

        return Getter(obj);
    }

    public virtual object GetValue(object obj, IEnumerable<object> parameterValues)
    {
        throw new Exception("Not implemented");
    }

    public virtual object GetValue(object obj, params object[] parameterValues)
    {
        throw new Exception("Not implemented");
    }

    /// <summary>
    /// Warms the getter cache for the object's type exactly as GetValue does, without reading
    /// anything, and always returns null.
    /// </summary>
    public virtual Type PrepareGetter(object obj)
    {
        Type objType = obj.GetType();

        if(Getter == null || GetterType != objType)
        {
            GetterType = objType;
            Getter = DelegateCache.GetterCache.GetOrAdd(GetTypeKey(objType), key => CreateGetter(objType, key));
        }

        return null;
    }

    public virtual void SetValue(object obj, object value)
    {
        Type objType = obj.GetType();

        // DBNull from a data source is mapped to null before the setter sees it.
        if(ReferenceEquals(value, DBNull.Value))
        {
            value = null;
        }

        if(Setter == null || SetterType != objType)
        {
            SetterType = objType;
            // The setter factory ignores the key; it builds from the type and this accessor's name
            // or members, and returns null for an expression-only accessor.
            Setter = DelegateCache.SetterCache.GetOrAdd(GetTypeKey(objType), key => CreateSetter(objType));
        }

        Setter(obj, value);
    }
}
