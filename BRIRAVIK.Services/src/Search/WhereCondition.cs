using System.Collections.Generic;

namespace BRIRAVIK.Services.Search
{
    /// <summary>
    /// A System.Linq.Dynamic filter with its named values (keys such as "@cid"), and how it joins
    /// the conditions before it.
    /// </summary>
    public class WhereCondition
    {
        public WhereCondition(string name, string selector, IDictionary<string, object> parameters, JoinType joinType = JoinType.And)
        {
            Name = name;
            Selector = selector;
            Parameters = parameters;
            JoinType = joinType;
        }

        public string Name { get; }

        public string Selector { get; }

        public IDictionary<string, object> Parameters { get; }

        public JoinType JoinType { get; }
    }
}
