using System.Collections.Generic;
using BRIRAVIK.Services.Query;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// Saved queries and their groups.
    /// </summary>
    public interface IQueryService
    {
        /// <summary>
        /// Returns nothing, so the loaded queries can only show up in state such as Queries.
        /// </summary>
        void GetQueries();
        List<PocoQueryGroup> GetQueryGroups();
        /// <summary>
        /// componentType is optional and null by default.
        /// </summary>
        IQuery CreateQuery(QueryType type, string value, string componentType = null);
        void DeleteQuery(PocoQuery query);
        void SaveQuery(PocoQuery query);
        void UpdateQueries(IEnumerable<PocoQuery> queries);
        List<IQuery> Queries { get; set; }
    }
}
