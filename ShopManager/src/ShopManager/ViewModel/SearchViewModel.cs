using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using BRIRAVIK.Common;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Navigation;
using BRIRAVIK.Services.Query;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Services.ViewModels.Reports;
using ShopManager.Annotations;

namespace ShopManager.ViewModel
{
    /// <summary>
    /// Base of the program's search screens: a saved query of the screen's kind, a search context
    /// picked among the available ones, the paged results and the details of the picked result.
    /// Each search and each picked result is a step of the screen's back/forward history.
    /// </summary>
    public abstract class SearchViewModel : ISearchViewModel, IDisposable
    {
        protected int? _numberToShow;
        private SearchContext _searchContext;
        private SearchContextType _selectedSearchContext;
        private List<SearchContextType> _availableSearchContexts;
        private SearchResultDetailViewModel _detailsViewModel;
        private List<SearchResultStyle> _styles;
        private bool _itemSelected;
        private ComponentTypeViewModel _componentType;
        private SearchViewModelState _state;
        private DelegateCommand _searchCommand;
        private DelegateCommand _backCommand;
        private DelegateCommand _forwardCommand;
        private DelegateCommand _closeDetailsCommand;
        private DelegateCommand _runReportCommand;
        private DelegateCommand _manageQueriesCommand;
        private List<ReportDetailsViewModel> _reports;

        /// <summary>
        /// The search service of the screen's kind.
        /// </summary>
        public ISearchService Service { get; protected set; }

        public abstract string Title { get; }

        protected abstract QueryType QueryType { get; }

        /// <summary>
        /// The saved queries of the screen's kind and the selected one.
        /// </summary>
        public QueriesViewModel QueriesViewModel { get; private set; }

        public SearchResultsViewModel SearchResultsViewModel { get; private set; }

        /// <summary>
        /// The details of the picked result; created on the first pick.
        /// </summary>
        public SearchResultDetailViewModel DetailsViewModel
        {
            get { return _detailsViewModel; }
            private set
            {
                _detailsViewModel = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// True while the details of a picked result are shown.
        /// </summary>
        public bool ItemSelected
        {
            get { return _itemSelected; }
            set
            {
                if (value == _itemSelected) return;
                _itemSelected = value;
                OnPropertyChanged();
            }
        }

        public int? NumberToShow
        {
            get { return _numberToShow; }
            set
            {
                if (value == _numberToShow) return;
                _numberToShow = value;
                if (SearchResultsViewModel != null) SearchResultsViewModel.NumberToShow = value;
                OnPropertyChanged();
            }
        }

        public ComponentTypeViewModel ComponentType
        {
            get { return _componentType; }
            set
            {
                if (Equals(value, _componentType)) return;
                _componentType = value;
                OnPropertyChanged();
            }
        }

        public List<SearchContextType> AvailableSearchContexts
        {
            get { return _availableSearchContexts; }
            set
            {
                if (Equals(value, _availableSearchContexts)) return;
                _availableSearchContexts = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Picking a kind of search context that differs from the current context's starts a new
        /// context of that kind.
        /// </summary>
        public SearchContextType SelectedSearchContext
        {
            get { return _selectedSearchContext; }
            set
            {
                if (Equals(value, _selectedSearchContext)) return;
                _selectedSearchContext = value;
                OnPropertyChanged();
                if (value != null && value.Type != SearchContext?.GetType())
                    SearchContext = value.CreateSearchContext();
            }
        }

        public SearchContext SearchContext
        {
            get { return _searchContext; }
            set
            {
                if (ReferenceEquals(value, _searchContext)) return;
                _searchContext = value;
                if (SearchResultsViewModel != null) SearchResultsViewModel.SearchContext = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The styles the results are drawn with.
        /// </summary>
        public List<SearchResultStyle> Styles
        {
            get { return _styles; }
            set
            {
                if (Equals(value, _styles)) return;
                _styles = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The values a report printed from the screen takes: the keys of the selected results.
        /// </summary>
        public virtual Dictionary<string, object> ReportParameters => new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase)
        {
            { "Id", SearchResultsViewModel?.SelectedResults?.Select(r => r.Key).ToList() }
        };

        /// <summary>
        /// The reports of the report service, run on the selected results.
        /// </summary>
        public List<ReportDetailsViewModel> Reports => _reports ?? (_reports = ServiceLocator.Instance.GetService<IReportService>().GetReports());

        /// <summary>
        /// Shows the report given with the screen's ReportParameters.
        /// </summary>
        public DelegateCommand RunReportCommand => _runReportCommand ?? (_runReportCommand = new DelegateCommand(o =>
            ServiceLocator.Instance.GetService<IReportService>().ShowReport((ReportDetailsViewModel)o, ReportParameters)));

        /// <summary>
        /// Opens the saved queries (ManageQueriesDialog), then loads the screen's queries again,
        /// keeping the selected one unless it was deleted.
        /// </summary>
        public DelegateCommand ManageQueriesCommand => _manageQueriesCommand ?? (_manageQueriesCommand = new DelegateCommand(o =>
        {
            ServiceLocator.Instance.GetService<IDialogService>().ShowDialog(new QueriesSetupViewModel());
            Initialize(ServiceLocator.Instance.GetService<IQueryService>().Queries.FirstOrDefault(q => q.ID == QueriesViewModel.SelectedQuery?.ID), SearchContext);
        }));

        public event EventHandler Search;

        public event EventHandler Navigated;

        public event PropertyChangedEventHandler PropertyChanged;

        public abstract FieldDefinitionList GetDefaultFieldDefinitions();

        public abstract SearchResultStyleList GetDefaultStyles(string componentType = null);

        public abstract SearchResultDetailViewModel CreateDetailsViewModel();

        protected abstract SearchContext CreateSearchContext();

        /// <summary>
        /// Fills AvailableSearchContexts for the selected query.
        /// </summary>
        protected abstract void UpdateSearchContexts();

        /// <summary>
        /// Loads the queries (selecting the one given, or the first), the results of the selected
        /// query and the search contexts; the context given, or the screen's default one, is
        /// searched.
        /// </summary>
        public virtual void Initialize(IQuery query, SearchContext searchContext)
        {
            QueriesViewModel = new QueriesViewModel(QueryType, query);
            // Without a query the first one of its kind is taken, through the screen's own
            // Initialize, so what a screen works out from its query (the queue's component type) is set.
            if (query == null && QueriesViewModel.SelectedQuery != null)
            {
                Initialize(QueriesViewModel.SelectedQuery, searchContext);
                return;
            }
            QueriesViewModel.PropertyChanged += QueriesViewModelOnPropertyChanged;
            var selectedQuery = QueriesViewModel.SelectedQuery;
            Styles = GetDefaultStyles(selectedQuery?.ComponentTypeName);

            if (SearchResultsViewModel != null)
            {
                SearchResultsViewModel.Selected -= SearchResultsViewModelOnSelected;
                SearchResultsViewModel.PropertyChanged -= OnSearchResultsViewModelChanged;
            }
            SearchResultsViewModel = new SearchResultsViewModel(this, NumberToShow, Service, Service?.KeySelector, selectedQuery, GetDefaultFieldDefinitions());
            SearchResultsViewModel.Selected += SearchResultsViewModelOnSelected;
            SearchResultsViewModel.PropertyChanged += OnSearchResultsViewModelChanged;
            OnPropertyChanged(nameof(SearchResultsViewModel));
            OnPropertyChanged(nameof(QueriesViewModel));

            if (selectedQuery != null)
            {
                // The contexts' kinds are built after the context, so the kind shown is its own.
                SearchContext = searchContext ?? CreateSearchContext();
                UpdateSearchContexts();
            }
            else
            {
                // With no saved query of this kind there is nothing to search by.
                AvailableSearchContexts = new List<SearchContextType>();
                SearchContext = searchContext;
            }
        }

        private void QueriesViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(QueriesViewModel.SelectedQuery) || QueriesViewModel.SelectedQuery == null)
                return;
            SearchResultsViewModel.Query = QueriesViewModel.SelectedQuery;
            Styles = GetDefaultStyles(QueriesViewModel.SelectedQuery.ComponentTypeName);
            UpdateSearchContexts();
            if (SelectedSearchContext == null)
                SearchContext = CreateSearchContext();
        }

        /// <summary>
        /// Reacts to changes of the results (selection, paging).
        /// </summary>
        protected virtual void OnSearchResultsViewModelChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        private void SearchResultsViewModelOnSelected(object sender, QueryResultSelectedEventArgs e)
        {
            if (e.Key != null)
                SearchResultSelected(e.Key);
        }

        /// <summary>
        /// Shows the details of the result with the key.
        /// </summary>
        public virtual void SearchResultSelected(object key)
        {
            if (DetailsViewModel == null)
            {
                DetailsViewModel = CreateDetailsViewModel();
                // The details ask for the results to be searched again after an edit, or, with no
                // key, after their item was deleted, which also closes them.
                DetailsViewModel.SearchResultsRefreshRequired += (s, k) =>
                {
                    if (k == null) ItemSelected = false;
                    Refresh();
                };
            }
            SearchResultsViewModel.SelectedItemKey = key;
            DetailsViewModel.Key = key;
            DetailsViewModel.Refresh();
            ItemSelected = true;
            PushState();
        }

        /// <summary>
        /// Forgets the picked result, so the list shows no selection; the screens call it after
        /// opening the details of an item given by key, and those details stay open.
        /// </summary>
        public void Reset()
        {
            SearchResultsViewModel.SelectedItemKey = null;
        }

        /// <summary>
        /// Runs the search of the current query and context from the first page.
        /// </summary>
        public DelegateCommand SearchCommand => _searchCommand ?? (_searchCommand = new DelegateCommand(o =>
        {
            ItemSelected = false;
            SearchResultsViewModel.SearchContext = SearchContext;
            SearchResultsViewModel.Page = 0;
            SearchResultsViewModel.Refresh();
            PushState();
            Search?.Invoke(this, EventArgs.Empty);
        }));

        public DelegateCommand CloseDetailsCommand => _closeDetailsCommand ?? (_closeDetailsCommand = new DelegateCommand(o => ItemSelected = false));

        public DelegateCommand BackCommand => _backCommand ?? (_backCommand = new DelegateCommand(o => Back(), o => CanGoBack()));

        public DelegateCommand ForwardCommand => _forwardCommand ?? (_forwardCommand = new DelegateCommand(o => Forward(), o => CanGoForward()));

        /// <summary>
        /// Records the shown search (and picked result) as the newest step; steps after the
        /// current one are dropped.
        /// </summary>
        private void PushState()
        {
            var state = new SearchViewModelState(SearchResultsViewModel.Page, SearchResultsViewModel.PageIndex, SearchResultsViewModel.Query, SearchContext)
            {
                SelectedKey = SearchResultsViewModel.SelectedItemKey,
                ShowDetails = ItemSelected
            };
            if (_state != null)
            {
                _state.Next = null;
                state.Previous = _state;
            }
            _state = state;
            RaiseNavigation();
        }

        private void Revert(SearchViewModelState state)
        {
            _state = state;
            QueriesViewModel.SelectedQuery = state.Query;
            // The screen edits a copy: the step keeps its own context, and the results, holding
            // another instance, see the step's context as a change and search it again.
            SearchContext = state.SearchContext?.Clone();
            SelectedSearchContext = AvailableSearchContexts?.FirstOrDefault(sc => sc.Type == SearchContext?.GetType());
            SearchResultsViewModel.SelectedItemKey = state.SelectedKey;
            SearchResultsViewModel.Revert(state);
            ItemSelected = state.ShowDetails;
            DetailsViewModel?.Revert(state);
            RaiseNavigation();
        }

        private void RaiseNavigation()
        {
            BackCommand.RaiseCanExecuteChanged();
            ForwardCommand.RaiseCanExecuteChanged();
            Navigated?.Invoke(this, EventArgs.Empty);
        }

        public virtual bool CanNavigateAway(INavigateViewModel newViewModel)
        {
            return true;
        }

        public bool CanGoBack()
        {
            return _state?.Previous != null;
        }

        public void Back()
        {
            if (CanGoBack()) Revert(_state.Previous);
        }

        public bool CanGoForward()
        {
            return _state?.Next != null;
        }

        public void Forward()
        {
            if (CanGoForward()) Revert(_state.Next);
        }

        /// <summary>
        /// Runs the current search again and reloads the shown details.
        /// </summary>
        public virtual void Refresh()
        {
            SearchResultsViewModel?.Refresh();
            if (ItemSelected)
                DetailsViewModel?.Refresh();
        }

        public virtual void Dispose()
        {
            if (QueriesViewModel != null)
                QueriesViewModel.PropertyChanged -= QueriesViewModelOnPropertyChanged;
            if (SearchResultsViewModel != null)
            {
                SearchResultsViewModel.Selected -= SearchResultsViewModelOnSelected;
                SearchResultsViewModel.PropertyChanged -= OnSearchResultsViewModelChanged;
            }
        }

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// The saved queries of one kind, from the query service, and the one selected.
    /// </summary>
    public class QueriesViewModel : INotifyPropertyChanged
    {
        private IQuery _selectedQuery;

        public QueriesViewModel(QueryType queryType, IQuery selectedQuery = null)
        {
            var queryService = ServiceLocator.Instance.GetService<IQueryService>();
            if (queryService != null && queryService.Queries == null)
                queryService.GetQueries();
            var queries = queryService?.Queries ?? new List<IQuery>();
            Queries = queries.Where(q => q.QueryType == queryType).ToList();
            if (selectedQuery != null && !Queries.Contains(selectedQuery))
                Queries.Insert(0, selectedQuery);
            _selectedQuery = selectedQuery ?? Queries.FirstOrDefault();
        }

        public List<IQuery> Queries { get; }

        public IQuery SelectedQuery
        {
            get { return _selectedQuery; }
            set
            {
                if (Equals(value, _selectedQuery)) return;
                _selectedQuery = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedQuery)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
