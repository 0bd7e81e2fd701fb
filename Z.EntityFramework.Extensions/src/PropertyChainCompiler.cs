/*
 * Builds compiled delegates from expression trees that read, null-check or assign a property or a
 * chain of properties on an instance passed as object. The chain methods walk a list of (declared
 * type, property) pairs. At each step they cast the current expression to the pair's type when it
 * differs, then access the property. Getters box the final value to object. The setter casts its
 * incoming value to the last property's type before assigning it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq.Expressions;
using System.Reflection;

internal class PropertyChainCompiler
{
    internal static Func<object, object> CreatePropertyGetter(Type type, string propertyName)
    {
        #region Var

        // Create the param
        var param = Expression.Parameter(typeof(object));

        #endregion

        #region Action

        // The target is cast to type and the property is looked up by name, so an unknown name
        // fails when the tree is built, not when the delegate is called.
        return Expression.Lambda<Func<object, object>>(Expression.Convert(Expression.Property(Expression.Convert(param, type), propertyName), typeof(object)), param).Compile();

        #endregion
    }

    internal static Func<object, object> CreatePropertyPathGetter(List<Tuple<Type, PropertyInfo>> propertyList)
    {
        #region Var

        // Create the param
        var param = Expression.Parameter(typeof(object));
        Expression expression = param;

        #endregion

        #region Action

        foreach (var propertyInfo in propertyList)
        {
            // A cast is added only when the previous step's static type differs, for example when
            // the next property is declared on a derived type.
            if (expression.Type != propertyInfo.Item1)
            {
                expression = Expression.Convert(expression, propertyInfo.Item1);
            }
            expression = Expression.Property(expression, propertyInfo.Item2);
        }

        // Boxing the last value lets value-type properties fit the object return type.
        expression = Expression.Convert(expression, typeof(object));

        #endregion

        return Expression.Lambda<Func<object, object>>(expression, param).Compile();
    }

    internal static Func<object, bool> CreateNullCheckPredicate(List<Tuple<Type, PropertyInfo>> propertyList)
    {
        #region Var

        // Create the param
        var param = Expression.Parameter(typeof(object));
        Expression expression = param;

        // Create the body
        Expression body = null;

        #endregion

        #region Action

        for (var i = 0; i < propertyList.Count; i++)
        {
            var propertyInfo = propertyList[i];

            // The last property is never read, so for the chain A, B, C the predicate tests
            // param.A != null && param.A.B != null. AndAlso stops at the first null, so later
            // reads never run on it.
            if (i == propertyList.Count - 1)
                break;

            if (expression.Type != propertyInfo.Item1)
            {
                expression = Expression.Convert(expression, propertyInfo.Item1);
            }
            expression = Expression.Property(expression, propertyInfo.Item2);

            var exp = Expression.NotEqual(Expression.Constant(null), expression);
            body = body == null ? exp : Expression.AndAlso(body, exp);
        }

        // A list with fewer than two entries yields no checks, so it is rejected here.
        if (body == null)
        {
            throw new Exception("Oops! A general error has occurred. Please report the issue including the stack trace to our support team: info@support.example");
        }

        #endregion

        return Expression.Lambda<Func<object, bool>>(body, param).Compile();
    }

    internal static Action<object, object> CreatePropertyPathSetter(List<Tuple<Type, PropertyInfo>> propertyList)
    {
        #region Var

        // Create the param
        var param = Expression.Parameter(typeof(object));
        var paramValue = Expression.Parameter(typeof(object));
        Expression expression = param;

        #endregion

        #region Action

        foreach (var property in propertyList)
        {
            if (expression.Type != property.Item1)
            {
                expression = Expression.Convert(expression, property.Item1);
            }
            expression = Expression.Property(expression, property.Item2);
        }

        // Assign needs the final property to be writable.
        var body = Expression.Convert(paramValue, expression.Type);
        expression = Expression.Assign(expression, body);

        #endregion

        return Expression.Lambda<Action<object, object>>(expression, param, paramValue).Compile();
    }
}
