using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using ALRATRA.Logging;
using ShopManager.Annotations;
using BRIRAVIK.Common;
using BRIRAVIK.Common.Messages;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Query;
using BRIRAVIK.Services.Resources;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;

namespace ShopManager.ViewModel
{
    /// <summary>
    /// ViewModel for search results display.
    /// Provides paged access to search results.
    /// </summary>
    public class SearchResultsViewModel : INotifyPropertyChanged
    {
        #region Manipulation Properties

        private int _count;

        private int _endIndex;
        private DelegateCommand _nextPageCommand;

        private int? _numberToShow;

        private int _page;
        private DelegateCommand _previousPageCommand;
        private IQuery _query;

        private ObservableCollection<QueryResultViewModel> _results;

        private SearchContext _searchContext;

        private int _startIndex;
        private DelegateCommand _nextItemCommand;
        private DelegateCommand _previousItemCommand;

        /// <summary>
        /// The service used to perform operations on the server
        /// </summary>
        public ISearchService Service { get; }

        /// <summary>
        /// View model containing logic relating to the search results "tools" panel (the side pane containing operations
        /// performed on search results)
        /// </summary>
        public SearchResultsToolsViewModel ToolsViewModel { get; set; }

        /// <summary>
        /// The <see cref="SearchViewModel"/> containing this object
        /// </summary>
        public SearchViewModel SearchViewModel { get; set; }

        #endregion

        /// <summary>
        /// -1 means no current item. The PageIndex setter leaves the event key unset for any index
        /// outside the current Results.
        /// </summary>
        private int _pageIndex = -1;

        /// <summary>
        /// Create search results view model.
        /// </summary>
        protected SearchResultsViewModel() { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="searchViewModel">The <see cref="SearchViewModel"/> containing this object</param>
        /// <param name="resultsPerPage">Results per page. Leave null for all on one page.</param>
        /// <param name="service">The associated search service.</param>
        /// <param name="keySelector">Key selector.</param>
        /// <param name="selectedQuery">The initial query. Can be null.</param>
        /// <param name="selectFields">List of columns for query results.</param>
        public SearchResultsViewModel(SearchViewModel searchViewModel, int? resultsPerPage, ISearchService service,
                                      string keySelector, IQuery selectedQuery, FieldDefinitionList selectFields)
        {
            SearchViewModel = searchViewModel;
            Service = service;
            FieldDefinitions = selectFields;
            NumberToShow = resultsPerPage;
            KeySelector = keySelector;
            // A null query is not assigned, so no Page notification is raised. No search runs
            // until Refresh is called.
            if (selectedQuery != null)
                Query = selectedQuery;
        }

        private FieldDefinitionList _fieldDefinitions;

        /// <summary>
        /// Definitions for search result columns. Specifies which columns (fields) to include in results. 
        /// </summary>
        public FieldDefinitionList FieldDefinitions
        {
            get { return _fieldDefinitions; }
            set
            {
                if (Equals(value, _fieldDefinitions))
                    return;
                _fieldDefinitions = value;
                OnPropertyChanged();
                // The view is rebuilt on each assignment, and hidden fields are excluded before
                // sorting by Order. A null value throws here unless the field was already null.
                SortedFieldDefinitions = new CollectionViewSource
                {
                    Source = _fieldDefinitions.Where(fd => !fd.Hidden)
                };
                SortedFieldDefinitions.SortDescriptions.Add(new SortDescription("Order", ListSortDirection.Ascending));
            }
        }

        private CollectionViewSource _sortedFieldDefinitions;

        /// <summary>
        /// Column definitions with "order" key applied
        /// </summary>
        public CollectionViewSource SortedFieldDefinitions
        {
            get { return _sortedFieldDefinitions; }
            private set
            {
                _sortedFieldDefinitions = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The current results.
        /// </summary>
        public ObservableCollection<QueryResultViewModel> Results
        {
            get { return _results; }
            set
            {
                if (Equals(value, _results))
                    return;
                // Moves the IsSelected subscription from the old items to the new ones. Items
                // added to the collection after assignment are not hooked.
                if (_results != null)
                    foreach (QueryResultViewModel r in _results)
                        r.PropertyChanged -= QueryResultPropertyChanged;
                _results = value;
                if (_results != null)
                    foreach (QueryResultViewModel r in _results)
                        r.PropertyChanged += QueryResultPropertyChanged;
                OnPropertyChanged();
                OnPropertyChanged("SelectedResults");
            }
        }

        private void QueryResultPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsSelected")
                OnPropertyChanged("SelectedResults");
        }

        /// <summary>
        /// The selected results
        /// </summary>
        public IEnumerable<QueryResultViewModel> SelectedResults
        {
            get
            {
                // Returns a snapshot list, or null while there are no Results.
                return Results?.Where(r => r.IsSelected).ToList();
            }
        }

        /// <summary>
        /// Whether all results are selected
        /// </summary>
        public bool AllResultsSelected
        {
            // Throws while Results is null. Returns true for an empty page.
            get { return Results.All(r => r.IsSelected); }
        }

        /// <summary>
        /// Context for the search, including search service and auxiliary objects, if any
        /// </summary>
        public SearchContext SearchContext
        {
            get { return _searchContext; }
            set
            {
                // Compared by reference. An equal but distinct context still resets the page.
                if (!ReferenceEquals(_searchContext, value))
                {
                    _searchContext = value;
                    // As with Query, this resets the page without triggering Refresh.
                    _page = 0;
                    OnPropertyChanged();
                    OnPropertyChanged("Page");
                }
            }
        }

        private List<QueryParameter> _parameters;

        /// <summary>
        /// Query parameters for the current search.
        /// Values of parameters may change but the set of parameters will stay the same.
        /// </summary>
        public List<QueryParameter> Parameters
        {
            get
            {
                return _parameters;
            }
            set
            {
                if (Equals(value, _parameters))
                    return;
                _parameters = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The query to execute. Setting it resets the current page.
        /// </summary>
        public IQuery Query
        {
            get { return _query; }
            set
            {
                _query = value;
                // Writes the field rather than Page, so changing the query does not start a
                // search. Only listeners of Page are told.
                _page = 0;
                OnPropertyChanged("Page");
            }
        }

        /// <summary>
        /// Selector for keys in results.
        /// </summary>
        public string KeySelector { get; set; }

        #region Navigation and index properties

        /// <summary>
        /// The index of the current item within current page
        /// </summary>
        public int PageIndex
        {
            get { return _pageIndex; }
            set
            {
                _pageIndex = value;
                OnPropertyChanged();
                OnPropertyChanged("ItemIndex");
                var arg = new QueryResultSelectedEventArgs();
                // Selected is raised even for an out-of-range index. Listeners then get an
                // argument without a key.
                if (_pageIndex >= 0 && _pageIndex < Results.Count)
                    arg.Key = Results[_pageIndex].Key;

                OnSelected(arg);
                FirstPageCommand.RaiseCanExecuteChanged();
                NextItemCommand.RaiseCanExecuteChanged();
                PreviousItemCommand.RaiseCanExecuteChanged();
                LastPageCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// The index of the currently selected item, starting with one (accounting for results page)
        /// </summary>
        public int ItemIndex
        {
            // One-based position across all pages. For example, with NumberToShow 20, Page 2 and
            // PageIndex 4, this gives 2*20+4+1 = 45. With no page size, the page term is zero.
            get { return Page * (NumberToShow ?? 0) + PageIndex + 1; }
            set
            {
                // Accepts only 1..Count and throws otherwise, so an empty result set rejects every
                // value.
                if (value < 1 || value > Count)
                    throw new IndexOutOfRangeException($"Index must be between 1 and {Count}");
                if (!NumberToShow.HasValue)
                {
                    Page = 1;
                    PageIndex = value - 1;
                    return;
                }
                // Reverses the getter: 45 with a page size of 20 gives Page (44/20) = 2 and
                // PageIndex (44%20) = 4. Page is set first because its setter reloads Results,
                // which PageIndex then reads.
                Page = (value - 1)/NumberToShow.Value;
                PageIndex = (value - 1)%NumberToShow.Value;
            }
        }

        /// <summary>
        /// The zero-based index of current page. Setting this refreshes the results.
        /// </summary>
        public int Page
        {
            get { return _page; }
            set
            {
                // Skipping an unchanged page avoids a second server query.
                if (value == _page)
                    return;
                _page = value;
                OnPropertyChanged();
                OnStateChanged();
                Refresh();
            }
        }

        /// <summary>
        /// Index of first item of the current page after performing a search
        /// </summary>
        public int StartIndex
        {
            get { return _startIndex; }
            set
            {
                if (value == _startIndex)
                    return;
                _startIndex = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Index of last item of the current page after performing a search
        /// </summary>
        public int EndIndex
        {
            get { return _endIndex; }
            set
            {
                if (value == _endIndex)
                    return;
                _endIndex = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A key representing the selected item, used during refresh to maintain a selected item if possible.
        /// </summary>
        public object SelectedItemKey { get; set; }

        /// <summary>
        /// Total number of items matching the current search query
        /// </summary>
        public int Count
        {
            get { return _count; }
            set
            {
                if (value == _count)
                    return;
                _count = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The number of results to show per page
        /// </summary>
        public int? NumberToShow
        {
            get { return _numberToShow; }
            set
            {
                if (value == _numberToShow)
                    return;
                _numberToShow = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Command to display the next page of results
        /// </summary>
        public DelegateCommand NextPageCommand
        {
            get
            {
                return _nextPageCommand ?? (_nextPageCommand = new DelegateCommand(NextPageCommandExecute, NextPageCommandCanExecute));
            }
            set
            {
                _nextPageCommand = value;
            }
        }

        /// <summary>
        /// Command to display the previous page of results
        /// </summary>
        public DelegateCommand PreviousPageCommand
        {
            get
            {
                return _previousPageCommand ?? (_previousPageCommand = new DelegateCommand(PreviousPageCommandExecute, PreviousPageCommandCanExecute));
            }
            set { _previousPageCommand = value; }
        }
        
        private DelegateCommand _firstPageCommand;
        /// <summary>
        /// Command to display the first page of results
        /// </summary>
        public DelegateCommand FirstPageCommand
        {
            get
            {
                return _firstPageCommand ?? (_firstPageCommand = new DelegateCommand(FirstPageCommandExecute, FirstPageCommandCanExecute));
            }
            set { _firstPageCommand = value; }
        }

        private void FirstPageCommandExecute(object obj)
        {
            Page = 0;
        }

        private bool FirstPageCommandCanExecute(object obj)
        {
            return Page > 0;
        }
       

        private DelegateCommand _lastPageCommand;
        /// <summary>
        /// Command to display the last page of results
        /// </summary>
        public DelegateCommand LastPageCommand
        {
            get
            {
                return _lastPageCommand ?? (_lastPageCommand = new DelegateCommand(LastPageCommandExecute, LastPageCommandCanExecute));
            }
            set { _lastPageCommand = value; }
        }

        private void LastPageCommandExecute(object obj)
        {
            // Integer division of the last item's zero-based index gives the zero-based last
            // page: for Count 45 and size 20, 44/20 = 2; for Count 40, 39/20 = 1.
            Page = NumberToShow==null?1:(Count - 1)/NumberToShow.Value;
        }

        private bool LastPageCommandCanExecute(object obj)
        {
            return NumberToShow != null && Page < (Count - 1)/NumberToShow.Value;
        }
        #endregion

        /// <summary>
        /// Raised when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notify of property change.
        /// </summary>
        /// <param name="propertyName">The name of the changed property</param>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The handler is copied to a local so that an unsubscribe between the null check and
            // the call cannot make it null.
            var handler = PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Refresh query
        /// </summary>
        public void Refresh()
        {
            var sw = Stopwatch.StartNew();
            try
            {
                // Styles are re-read from the containing view model on every search.
                Styles = SearchViewModel?.Styles;
                // Selected keys are captured before Results is replaced. The new items are then
                // re-marked from this list below.
                var selected = SelectedResults?.Select(r => r.Key).ToList();
                Messenger.Send(new ShowWaitCursorMessage(true));
                // Detaches the old items before they are dropped, so they no longer raise into
                // this view model. Failures while detaching are ignored.
                if (Results != null)
                    foreach (var r in Results)
                    {
                        try
                        {
                            r.Selected -= result_Selected;
                            r.PropertyChanged -= result_PropertyChanged;
                        }
                        catch { }
                    }
                // Null when there is no page size. GetValueOrDefault below then treats it as a
                // start of 0.
                var num = Page * NumberToShow;

                try
                {
                    // Returning here still runs the finally block, so the wait cursor is cleared.
                    // The command states are not re-evaluated on this path.
                    if (Query == null) return;
                    Count = Query.Count(Parameters, SearchContext);
                    int? endItem = NumberToShow;
                    // Shortens the last page to the items that remain. For Count 45, size 20 and
                    // Page 2, num is 40, so endItem becomes 5. When NumberToShow is null, the
                    // comparison is false and endItem stays null.
                    if (Count - num <= NumberToShow)
                        endItem = Count - num;

                    // The Results setter also hooks QueryResultPropertyChanged on each new item.
                    // The handlers added below additionally raise AllResultsSelected.
                    Results = new ObservableCollection<QueryResultViewModel>(Query.Execute(Parameters,
                        SearchContext,
                        FieldDefinitions, num.GetValueOrDefault(),
                        endItem ?? (Count - 1)));

                    foreach (var result in Results)
                    {
                        result.Selected += result_Selected;
                        result.PropertyChanged += result_PropertyChanged;
                        // selected is null only when there were no Results before, for example on
                        // the first search. In that case, only the item matching SelectedItemKey
                        // starts selected.
                        result.IsSelected = selected?.Contains(result.Key) ?? Equals(result.Key, SelectedItemKey);
                    }
                    StartIndex = num.GetValueOrDefault() + 1;
                    // ?? binds looser than +, so this is (num + endItem) ?? (Count - 1). For Page
                    // 2 of size 20 with Count 45, it gives 40 + 5 = 45. With no page size, endItem
                    // is null and the result is Count - 1.
                    EndIndex = num.GetValueOrDefault() + endItem ?? Count - 1;
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    Logger.LogError($"Query={Query?.Value}; i={num}, num={Query?.Value}");
                    var exception = ex;
                    // The innermost exception's message is shown, because outer wrappers usually
                    // carry only generic text.
                    while (exception.InnerException != null)
                        exception = exception.InnerException;
                    ServiceLocator.Instance.GetService<IDialogService>()
                        .ShowMessageBox($"An error occured performing the search.\n\n{exception.Message}",
                            ResourceStrings.Error, new[] {ResourceStrings.Ok}, MessageDialogIcon.Error);
                    
                }
                    
                // Runs after either success or a caught failure, so buttons reflect the new Count
                // and EndIndex.
                FirstPageCommand.RaiseCanExecuteChanged();
                PreviousPageCommand.RaiseCanExecuteChanged();
                NextPageCommand.RaiseCanExecuteChanged();
                NextItemCommand.RaiseCanExecuteChanged();
                PreviousItemCommand.RaiseCanExecuteChanged();
                LastPageCommand.RaiseCanExecuteChanged();
            }
            finally
            {
                // Always sent, even on early return or exception, so the wait cursor set above is
                // never left on.
                Messenger.Send(new ShowWaitCursorMessage(false));
            }

        }

        private void result_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsSelected")
            {
                OnPropertyChanged("SelectedResults");
                OnPropertyChanged("AllResultsSelected");
            }
        }

        void result_Selected(object sender, QueryResultSelectedEventArgs e)
        {
            // If no item has the key, FirstOrDefault yields null and IndexOf returns -1, so no
            // item is current.
            PageIndex = Results.IndexOf(Results.FirstOrDefault(q => q.Key == e.Key));
        }

        /// <summary>
        /// Event raised when a query result is selected
        /// </summary>
        public event EventHandler<QueryResultSelectedEventArgs> Selected;

        private void OnSelected(QueryResultSelectedEventArgs e)
        {
            Selected?.Invoke(this, e);
        }

        /// <summary>
        /// Event raised when the state of the search results changes (e.g. paging)
        /// </summary>
        public event EventHandler StateChanged;

        private void OnStateChanged()
        {
            StateChanged?.Invoke(this, new EventArgs());
        }

        private void PreviousPageCommandExecute(object obj)
        {
            Page -= 1;
        }

        private bool PreviousPageCommandCanExecute(object obj)
        {
            return Page > 0;
        }

        private void NextPageCommandExecute(object obj)
        {
            Page += 1;
        }

        private bool NextPageCommandCanExecute(object obj)
        {
            // EndIndex is the one-based number of the last shown item. At 45 of 45, there is no
            // next page.
            return EndIndex < Count;
        }

        private List<SearchResultStyle> _styles;

        /// <summary>
        /// Styles to apply to result items
        /// </summary>
        public List<SearchResultStyle> Styles
        {
            get
            {
                return _styles;
            }
            set
            {
                if (Equals(value, _styles))
                    return;
                _styles = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Command to display the next item in the results
        /// </summary>
        public DelegateCommand NextItemCommand
        {
            get
            {
                return _nextItemCommand ?? (_nextItemCommand =
                    new DelegateCommand(NextItemExecute, NextItemCanExecute));
            }
            set
            {
                _nextItemCommand = value;
            }
        }

        private void NextItemExecute(object obj)
        {
            // True when ItemIndex >= EndIndex, that is, on the last item of this page.
            if (ItemIndex > EndIndex -1)
            {
                // Page must change first: its setter refreshes Results synchronously, so PageIndex
                // 0 then refers to the new page.
                Page += 1;
                PageIndex = 0;
                return;
            }
            PageIndex += 1;
        }

        private bool NextItemCanExecute(object obj)
        {
            return ItemIndex < Count;
        }

        /// <summary>
        /// Command to display the previous item in the results
        /// </summary>
        public DelegateCommand PreviousItemCommand
        {
            get
            {
                return _previousItemCommand ?? (_previousItemCommand =
                    new DelegateCommand(PreviousItemExecute, PreviousItemCanExecute));
            }
            set
            {
                _previousItemCommand = value;
            }
        }

        private void PreviousItemExecute(object obj)
        {
            if (PageIndex <= 0)
            {
                // The refresh triggered here replaces Results, so the Count read next is the
                // previous page's size.
                Page -= 1;
                
                PageIndex = Results.Count - 1;
                return;
            }
            PageIndex -= 1;
        }

        private bool PreviousItemCanExecute(object obj)
        {
            // At the start of a page, stepping back is still allowed when an earlier page exists.
            return PageIndex > 0 || Page > 0;
        }

        public void Revert(SearchViewModelState state)
        {
            var refresh = false;
            // Fields are written directly so that each setter does not refresh on its own. A
            // single Refresh runs only if the query, page or context differs. Parameters are not
            // compared.
            if (!ReferenceEquals(_query, state.Query) || _page != state.Page ||
                !ReferenceEquals(_searchContext, state.SearchContext))
                refresh = true;

            _query = state.Query;
            _page = state.Page;
            _searchContext = state.SearchContext;
            // Restored without the setter, so the Selected event is not raised and the commands
            // are not re-evaluated.
            _pageIndex = state.PageIndex;
            OnPropertyChanged("PageIndex");
            OnPropertyChanged("ItemIndex");
            OnPropertyChanged("Page");
            if (refresh)
                Refresh();
        }
    }
}
