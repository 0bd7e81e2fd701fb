/*
 * Generic accessor that returns member values already cast to T0. Only GetValue(object) works: it
 * uses the base class's getter caching by object type and the shared getter cache, then casts the
 * object result to T0. Every other get or set overload throws. Each constructor first passes an
 * empty MemberInfo array to the base, so Members is non-null, and then sets the name, parameter
 * types, expression or members it was given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

internal class TypedValueAccessor<T0> : ValueAccessor, ITypedMemberAccessor<T0>, ColumnDbType
{
    public T0 GetValue()
    {
        throw new Exception("Not implemented");
    }

    public T0 GetValue(params object[] parameterValues)
    {
        throw new Exception("Not implemented");
    }

    public T0 GetValue(IEnumerable<object> parameterValues)
    {
        throw new Exception("Not implemented");
    }

    /// <summary>
    /// The compiled getter is kept for the last object type seen, and a different runtime type
    /// fetches or builds another under GetTypeKey. A null obj throws at GetType, and a getter
    /// result that cannot be cast to T0 throws at the cast.
    /// </summary>
    public T0 GetValue(object obj)
    {
        Type objType = obj.GetType();

        if(Getter == null || GetterType != objType)
        {
            GetterType = objType;
            Getter = DelegateCache.GetterCache.GetOrAdd(GetTypeKey(objType), key => CreateGetter(objType, key));
        }

        return (T0)Getter(obj);
    }

    public T0 GetValue(object obj, params object[] parameterValues)
    {
        throw new Exception("Not implemented");
    }

    public T0 GetValue(object obj, IEnumerable<object> parameterValues)
    {
        throw new Exception("Not implemented");
    }

    public void SetValue(T0 value)
    {
        throw new Exception("Not implemented");
    }

    public void SetValue(T0 value, params object[] parameterValues)
    {
        throw new Exception("Not implemented");
    }

    public void SetValue(T0 value, IEnumerable<object> parameterValues)
    {
        throw new Exception("Not implemented");
    }

    public void SetValue(object obj, T0 value)
    {
        throw new Exception("Not implemented");
    }

    public void SetValue(object obj, T0 value, params object[] parameterValues)
    {
        throw new Exception("Not implemented");
    }

    public void SetValue(object obj, T0 value, IEnumerable<object> parameterValues)
    {
        throw new Exception("Not implemented");
    }

    internal TypedValueAccessor() : base(new MemberInfo[0])
    {
    }

    public TypedValueAccessor(string memberName) : base(new MemberInfo[0])
    {
        MemberName = memberName;
    }

    public TypedValueAccessor(string memberName, IEnumerable<Type> parameterTypes) : base(new MemberInfo[0])
    {
        MemberName = memberName;
        // ToArray copies the sequence, so later changes to the caller's collection do not affect
        // the stored parameter types.
        ParameterTypes = parameterTypes.ToArray();
    }

    public TypedValueAccessor(string memberName, params Type[] parameterTypes) : base(new MemberInfo[0])
    {
        MemberName = memberName;
        ParameterTypes = parameterTypes;
    }

    public TypedValueAccessor(LambdaExpression expression) : base(new MemberInfo[0])
    {
        Expression = expression;
    }

    public TypedValueAccessor(MemberInfo member) : base(new MemberInfo[0])
    {
        Members = new MemberInfo[] { member };
    }

    public TypedValueAccessor(params MemberInfo[] members) : base(new MemberInfo[0])
    {
        Members = members;
    }

    public TypedValueAccessor(IEnumerable<MemberInfo> members) : base(new MemberInfo[0])
    {
        Members = members.ToArray();
    }
}
