using System.Linq.Expressions;

internal class OrderByDetector : ExpressionVisitor
{
    public bool OrderByFound { get; set; }

    /// <summary>Visits the <see cref="T:System.Linq.Expressions.MethodCallExpression" />.</summary>
    /// <param name="node">The expression to visit.</param>
    /// <returns>The modified expression, if it or any subexpression was modified; otherwise, returns the original expression.</returns>
    protected override Expression VisitMethodCall(MethodCallExpression node)
    {
        // Only the exact name matches, so OrderByDescending or ThenBy alone never set the flag.
        if (node.Method.Name == "OrderBy")
        {
            OrderByFound = true;
        }

        // The base visit walks into arguments, so a nested OrderBy is still found.
        return base.VisitMethodCall(node);
    }
}
