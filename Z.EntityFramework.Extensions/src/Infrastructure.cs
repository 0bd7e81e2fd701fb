using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Z.EntityFramework.Extensions.Core.Infrastructure;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

/// <summary>
/// Walks a whole expression tree and only sets flags, never clears them, so a reused visitor keeps
/// earlier results.
/// </summary>
internal class QueryOperatorVisitor : ExpressionVisitor
{
    #region Properties

    public bool HasOrderBy { get; set; }

    public bool HasSkip { get; set; }

    public bool HasTake { get; set; }

    #endregion

    #region Methods

    protected override Expression VisitMethodCall(MethodCallExpression node)
    {
        // Matches by method name alone, so any OrderBy from any declaring type counts;
        // OrderByDescending and ThenBy do not set the flag.
        if (node.Method.Name == "OrderBy")
        {
            HasOrderBy = true;
        }
        else if (node.Method.Name == "Skip")
        {
            HasSkip = true;
        }
        else if (node.Method.Name == "Take")
        {
            HasTake = true;
        }

        // Visiting the base call continues into the source argument, so operators nested anywhere
        // in the chain are found.
        return base.VisitMethodCall(node);
    }

    #endregion
}

internal static class EntityTypeHierarchy
{
    #region Methods

    /// <summary>
    ///     Adds the derived classes.
    /// </summary>
    /// <param name="list">The list.</param>
    /// <param name="model">The model.</param>
    /// <param name="newBaseType">New Type of the base.</param>
    public static void CollectDerivedTypes(List<SchemaEntityType> list, DbModel model, SchemaEntityType newBaseType)
    {
        // Get derived
        var derived = model.ConceptualModel.EntityTypes
            .Where(e => (object)e.BaseType == newBaseType)
            .ToList();

        // Add derived
        list.AddRange(derived);

        // For each derived
        derived.ForEach(e => CollectDerivedTypes(list, model, e));
    }

    /// <summary>
    ///     Gets the base type followed by all its derived types, in reverse order.
    /// </summary>
    /// <param name="assembly">The assembly.</param>
    /// <param name="model">The model.</param>
    /// <param name="baseType">The base type.</param>
    /// <param name="excludeEntitySetType">true to remove the entity set type from the result.</param>
    /// <returns>The list of types.</returns>
    public static List<SchemaEntityType> GetTypeHierarchy(Assembly assembly, DbModel model, SchemaEntityType baseType, bool excludeEntitySetType)
    {
        // The base type goes first so that, after reversing, it ends up last, after its most
        // derived types.
        var types = new List<SchemaEntityType>();
        types.Add(baseType);

        // Recurses depth first; with A deriving B and B deriving C the list becomes A, B, C, then
        // C, B, A after reversing.
        CollectDerivedTypes(types, model, baseType);

        types.Reverse();

        // The Count check keeps a lone base type even when it is the entity set type.
        if (types.Count > 1 && types.Contains(baseType.EntitySet.EntityType) && excludeEntitySetType)
        {
            types.Remove(baseType.EntitySet.EntityType);
        }

        return types;
    }

    #endregion
}
