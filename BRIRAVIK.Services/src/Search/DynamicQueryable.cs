using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// The members of System.Linq.Dynamic that the services call in a form System.Linq.Dynamic.Core
    /// gave up: OrderBy keeping the query's type, so the ordered query takes Where, Skip and Take
    /// back, and AsEnumerable over a query of dynamic rows (beside it, a typed query stays typed).
    /// They hand on to System.Linq.Dynamic.Core; being the closer extensions, they are the ones
    /// the services find.
    /// </summary>
    internal static class DynamicQueryable
    {
        public static IQueryable<T> OrderBy<T>(this IQueryable<T> source, string ordering, params object[] values)
        {
            return DynamicQueryableExtensions.OrderBy(source, ordering, values);
        }

        public static IEnumerable<dynamic> AsEnumerable(this IQueryable source)
        {
            return source.AsDynamicEnumerable();
        }

        public static IEnumerable<T> AsEnumerable<T>(this IQueryable<T> source)
        {
            return source;
        }
    }
}
