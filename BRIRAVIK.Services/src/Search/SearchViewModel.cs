using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ALRATRA.Barcoding;
using BRIRAVIK.Common.Messages;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Common.ViewModels.Search
{
    /// <summary>
    /// Base of the station search screens of BRIRAVIK.Common: the user picks a search context and
    /// finds by it, or scans a barcode. A derived screen runs the search and fills the results.
    /// (Named in BRIRAVIK.Common, as its derived screens are; the program's own search screens
    /// derive from ShopManager.ViewModel.SearchViewModel.)
    /// </summary>
    public abstract class SearchViewModel : ViewModelBase
    {
        private ComponentTypeViewModel _componentType;
        private FieldDefinitionList _searchFields;
        private List<SearchContext> _availableSearchContexts;
        private SearchContext _selectedSearchContext;
        private string _searchStatus;
        private List<QueryResultViewModel> _searchResults;
        private QueryResultViewModel _selectedResult;
        private DelegateCommand _findCommand;

        /// <summary>
        /// The running or last search.
        /// </summary>
        protected Task<List<QueryResultViewModel>> searchTask;

        public ComponentTypeViewModel ComponentType
        {
            get { return _componentType; }
            set { SetProperty(ref _componentType, value); }
        }

        /// <summary>
        /// The columns of the results.
        /// </summary>
        public FieldDefinitionList SearchFields
        {
            get { return _searchFields; }
            set { SetProperty(ref _searchFields, value); }
        }

        public List<SearchContext> AvailableSearchContexts
        {
            get { return _availableSearchContexts; }
            set { SetProperty(ref _availableSearchContexts, value); }
        }

        public SearchContext SelectedSearchContext
        {
            get { return _selectedSearchContext; }
            set { SetProperty(ref _selectedSearchContext, value); }
        }

        /// <summary>
        /// What the screen tells of the search, such as "Searching..."; null when there are
        /// results.
        /// </summary>
        public string SearchStatus
        {
            get { return _searchStatus; }
            set { SetProperty(ref _searchStatus, value); }
        }

        public List<QueryResultViewModel> SearchResults
        {
            get { return _searchResults; }
            set { SetProperty(ref _searchResults, value); }
        }

        /// <summary>
        /// The picked result; picking one sends its key in a SearchResultSelectedMessage.
        /// </summary>
        public QueryResultViewModel SelectedResult
        {
            get { return _selectedResult; }
            set
            {
                if (!SetProperty(ref _selectedResult, value) || value == null) return;
                Messenger.Send(new SearchResultSelectedMessage { Key = value.Key });
            }
        }

        /// <summary>
        /// Runs the search of the selected context.
        /// </summary>
        public DelegateCommand FindCommand => _findCommand ?? (_findCommand = new DelegateCommand(o => SearchByText()));

        /// <summary>
        /// Called when a search has ended, whatever it found.
        /// </summary>
        public EventHandler SearchComplete { get; set; }

        protected abstract void SearchByText();

        protected abstract void BarcodeDetected(object sender, RegularExpressionScannedEventArgs e);

        /// <summary>
        /// Hands the barcodes the station's scanners recognise to BarcodeDetected.
        /// </summary>
        protected void AddScannerEventHandlers()
        {
            foreach (var scanner in ScannerList.Items)
                scanner.OnRegularExpressionDetected += BarcodeDetected;
        }

        /// <summary>
        /// The columns of SearchFields, as a query selects them.
        /// </summary>
        protected IReadOnlyList<SelectField> GetSearchFields()
        {
            return SearchFields;
        }
    }
}
