using System.Collections.Generic;

namespace BRIRAVIK.Services.Search
{
    /// <summary>
    /// One System.Linq.Dynamic filter of a query, such as "Component.ComponentTypeName ==
    /// @componentType", with the parameters it names. A service applies all predicates of a query,
    /// so each must hold.
    /// </summary>
    public class QueryPredicate
    {
        public QueryPredicate()
        {
        }

        public QueryPredicate(string componentType, string query, List<QueryParameter> parameters)
        {
            ComponentType = componentType;
            Query = query;
            Parameters = parameters;
        }

        public string ComponentType { get; set; }

        public string Query { get; set; }

        public List<QueryParameter> Parameters { get; set; } = new List<QueryParameter>();

        public List<QueryParameter> GetParameters()
        {
            return Parameters;
        }
    }
}
