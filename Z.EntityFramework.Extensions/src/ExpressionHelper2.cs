using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

/// <summary>
/// Reads the members that a column lambda selects: x => x.Name gives one accessor, and
/// x => new { x.Name, x.Address.City } gives one accessor per member chain.
/// </summary>
internal static class ExpressionHelper2
{
    public static IEnumerable<ValueAccessor> GetAccessors(LambdaExpression lambda)
    {
        var parameter = lambda.Parameters[0];
        var body = lambda.Body.StripConvert();

        var newExpression = body as NewExpression;
        if (newExpression != null)
            return newExpression.Arguments.Select(argument => new ValueAccessor(argument.GetMemberChain(parameter).Members)).ToList();

        var memberInit = body as MemberInitExpression;
        if (memberInit != null)
            return memberInit.Bindings.OfType<MemberAssignment>().Select(binding => new ValueAccessor(binding.Expression.GetMemberChain(parameter).Members)).ToList();

        return new List<ValueAccessor> { new ValueAccessor(body.GetMemberChain(parameter).Members) };
    }

    public static ValueAccessor GetAccessor(LambdaExpression lambda)
    {
        return new ValueAccessor(lambda.Body.GetMemberChain(lambda.Parameters[0]).Members);
    }

    public static IEnumerable<ValueAccessor> GetExpressionPropertyNames(LambdaExpression lambda)
    {
        return GetAccessors(lambda);
    }

    /// <summary>The member path an accessor reads, as GetExpressionPropertyNames gives it.</summary>
    public static string ObjectPropertyAttributeName(this ColumnDbType accessor)
    {
        return accessor.ToString();
    }
}
