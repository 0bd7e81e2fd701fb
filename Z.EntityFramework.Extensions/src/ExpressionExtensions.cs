/*
 * Resolves member-access expressions against a lambda parameter into reflection members, after
 * removing the type conversions that wrap them. GetMember accepts one property or field read
 * directly from the parameter. GetMemberChain walks a nested access and returns its members as a
 * MemberPath, ordered from the parameter outward.
 */
using System;
using Z.EntityFramework.Extensions;
using System.Linq;
using System.Collections.Generic;

static class ExpressionExtensions {
    internal static System.Linq.Expressions.Expression StripConvert(this System.Linq.Expressions.Expression @this) {
        // Nested casts unwrap fully, so (object)(long)x.Id yields x.Id.
        while (@this.NodeType == System.Linq.Expressions.ExpressionType.Convert || @this.NodeType == System.Linq.Expressions.ExpressionType.ConvertChecked)
            @this = ((System.Linq.Expressions.UnaryExpression)@this).Operand;
        return @this;
    }

    internal static System.Reflection.MemberInfo GetMember(this System.Linq.Expressions.Expression @this, System.Linq.Expressions.ParameterExpression parameter) {
        var memberExpression = @this.StripConvert() as System.Linq.Expressions.MemberExpression;
        if (memberExpression == null)
            throw new Exception("Invalid expression.");
        // Only direct access qualifies: for x => x.A.B the inner expression is x.A, not the
        // parameter, so this throws.
        if (memberExpression.Expression != parameter)
            throw new Exception("Invalid expression.");
        var property = memberExpression.Member as System.Reflection.PropertyInfo;
        var field = memberExpression.Member as System.Reflection.FieldInfo;
        if (property == null && field == null)
            throw new Exception("Invalid expression.");
        return (System.Reflection.MemberInfo)property ?? field;
    }

    internal static MemberPath GetMemberChain(this System.Linq.Expressions.Expression @this, System.Linq.Expressions.ParameterExpression parameter) {
        var members = new List<System.Reflection.MemberInfo>();
        System.Linq.Expressions.MemberExpression memberExpression;
        do {
            // Conversions are stripped at each level, so a cast between members does not break the
            // walk.
            memberExpression = @this.StripConvert() as System.Linq.Expressions.MemberExpression;
            if (memberExpression == null)
                throw new Exception("Invalid expression.");
            var property = memberExpression.Member as System.Reflection.PropertyInfo;
            var field = memberExpression.Member as System.Reflection.FieldInfo;
            if (property != null)
                members.Add(property);
            if (field != null)
                members.Add(field);
            @this = memberExpression.Expression;
        } while (memberExpression.Expression != parameter);
        // The walk collects members outermost first: x.A.B gives B, A, which is reversed here to
        // A, B.
        members.Reverse();
        return new MemberPath(members.AsReadOnly());
    }
}
