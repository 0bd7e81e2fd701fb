/*
 * Holds one step of a search history (page, page index, query, selection, detail flag and search
 * context), linked to neighbouring steps in a doubly linked list whose two setters keep both
 * directions in step.
 */
using System;
using BRIRAVIK.Common;
using BRIRAVIK.Services.Query;
using BRIRAVIK.Services.Search;

namespace ShopManager.ViewModel
{
    public class SearchViewModelState
    {
        #region Private variables

        private SearchViewModelState _next;
        private SearchViewModelState _previous;

        #endregion Private variables

        #region Public properties

        public int Page { get; set; }

        public int PageIndex { get; set; }

        public IQuery Query { get; set; }

        /// <summary>
        /// Setting Previous also points that step's Next back here, and the inequality check stops
        /// the two setters from calling each other forever; assigning null clears only this side.
        /// </summary>
        public SearchViewModelState Previous { get { return _previous; } set { _previous = value; if (value != null && _previous.Next != this) { _previous.Next = this; } } }

        public SearchViewModelState Next { get { return _next; } set { _next = value; if (value != null && _next.Previous != this) { _next.Previous = this; } } }

        public object SelectedKey { get; set; }

        public bool ShowDetails { get; set; }

        public SearchContext SearchContext { get; set; }
 
        #endregion Public properties

        #region Construction

        public SearchViewModelState(int page, int pageIndex, IQuery query, SearchContext searchContext)
        {
            Query = query;
            Page = page;
            PageIndex = pageIndex;
            // Stores the result of Clone() rather than the caller's instance, and null stays null.
            SearchContext = searchContext != null ? searchContext.Clone() : null;
        }

        #endregion Construction
        /// <summary>
        /// Recurses to the oldest step before writing, so lines print from oldest to newest.
        /// </summary>
        public void GetNavStack()
        {
            if (_previous != null)
            {
                _previous.GetNavStack();
            }
            Console.WriteLine($"Context={SearchContext}, Query={Query.LongName}{Environment.NewLine}");
        }
    }
}
