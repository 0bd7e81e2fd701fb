using System;

namespace BRIRAVIK.Services.Search
{
    public class QueryResultSelectedEventArgs : EventArgs
    {
        /// <summary>
        /// Key of the selected result.
        /// </summary>
        public Guid? Key { get; set; }
    }
}
