using System;
using System.Linq;
using System.Data.Entity.Core.Objects;

internal static class QueryExtensions
{
    #region Methods

    /// <summary>
    ///     An IQueryable&lt;T&gt; extension method that of types.
    /// </summary>
    /// <param name="this">The @this to act on.</param>
    /// <param name="type">The type.</param>
    /// <returns>An IQueryable.</returns>
    public static IQueryable OfTypeUntyped<T, TType>(this IQueryable<T> @this, TType type) where TType : Type
    {
        // GetMethod by name assumes a single public OfType on Queryable; an ambiguous match would
        // throw.
        var ofTypeGenericMethod = typeof (Queryable).GetMethod(nameof(Queryable.OfType)).MakeGenericMethod(type);
        // Invoking via reflection lets a runtime Type pick the element type; exceptions from
        // OfType arrive wrapped in TargetInvocationException.
        var ofTypeGenericMethodResult = ofTypeGenericMethod.Invoke(null, new object[] {@this});
        return (IQueryable) ofTypeGenericMethodResult;
    }

    /// <summary>
    ///     An IQueryable&lt;T&gt; extension method that of object query.
    /// </summary>
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <typeparam name="TType">Type of the type.</typeparam>
    /// <param name="this">The @this to act on.</param>
    /// <param name="type">The type.</param>
    /// <returns>An ObjectQuery.</returns>
    public static ObjectQuery ToObjectQuery<T, TType>(this IQueryable<T> @this, TType type) where TType : Type
    {
        // The query is filtered to the given type before conversion, so the object query only
        // yields that type.
        return ObjectQueryFactory.AsObjectQuery(@this.OfTypeUntyped(type));
    }

    #endregion
}
