/*
 * Compares query result view models by their Key alone, and hashes that same Key so that results
 * judged equal also share a hash code.
 */
using System.Collections.Generic;
using BRIRAVIK.Services.Search;

namespace BRIRAVIK.Common.ViewModels.Search
{
    internal class QueryResultComparer : IEqualityComparer<QueryResultViewModel>
    {
        public bool Equals(QueryResultViewModel x, QueryResultViewModel y)
        {
            // All other fields are ignored; a null x or y throws, since Key is read without a
            // check.
            return x.Key == y.Key;
        }
        public int GetHashCode(QueryResultViewModel obj)
        {
            return obj.Key.GetHashCode();
        }
    }
}
