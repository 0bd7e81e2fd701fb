using System.Collections.Generic;

namespace BRIRAVIK.Services.Search
{
    /// <summary>
    /// Parameters are the same when their names are, so a parameter several predicates use is
    /// asked for once.
    /// </summary>
    public class QueryParameterComparer : IEqualityComparer<QueryParameter>
    {
        public bool Equals(QueryParameter x, QueryParameter y)
        {
            return x.Name == y.Name;
        }

        public int GetHashCode(QueryParameter obj)
        {
            return obj.Name?.GetHashCode() ?? 0;
        }
    }
}
