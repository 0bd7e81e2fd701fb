/*
 * Runs shipment searches limited to one direction and exposes the outcome through the inherited
 * results, selection and status properties. The constructor stores the field list and direction,
 * hooks scanner events, and picks a search context from the "SelectSearchContext" setting.
 * SearchByText filters by load number, while GetIncompleteShipments filters by an "Incomplete"
 * status. Each search clears the previous results, shows the wait cursor, runs the query on a
 * background task, selects the first result, and then resets the status, hides the cursor and
 * raises SearchComplete.
 */
using ALRATRA.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Common.Messages;
using BRIRAVIK.Services.Resources;

namespace BRIRAVIK.Common.ViewModels.Search
{
    public class ShipmentSearchViewModel : SearchViewModel
    {
        /// <summary>
        /// Backing field for GetIncompleteShipmentsCommand. It stays null until the property is
        /// first read.
        /// </summary>
        private DelegateCommand _getIncompleteShipmentsCommand;
        public ShipmentSearchViewModel(FieldDefinitionList fields, ShipmentDirection direction, List<SearchContext> searchContextList)
        {
            SearchFields = fields;
            Direction = direction;
            AddScannerEventHandlers();
            SearchStatus = null;
            AvailableSearchContexts = searchContextList;
            string searchSetting = Settings.GetString("SelectSearchContext");
            // If no context's Name matches the saved setting, the first context is used. An empty
            // list leaves SelectedSearchContext null.
            SelectedSearchContext = AvailableSearchContexts.FirstOrDefault(sc => sc.Name == searchSetting) ?? AvailableSearchContexts.FirstOrDefault();
        }

        public ShipmentDirection Direction { get; set; }
        /// <summary>
        /// A query runs only when the selected context is a TextSearchContext. Otherwise the task
        /// returns null and the status ends as no matching results.
        /// </summary>
        protected override async void SearchByText()
        {
            Logger.LogInfo("User searching for: " + (this.SelectedSearchContext as TextSearchContext)?.SearchText);
            SelectedResult = null;
            SearchResults = null;
            SearchStatus = "Searching...";
            Messenger.Send(new ShowWaitCursorMessage(true));
            try
            {
                // The service call runs on a thread-pool thread. The task is kept in searchTask
                // before being awaited.
                searchTask = Task.Run(() =>
                {
                    if (SelectedSearchContext is TextSearchContext)
                    {
                        var predicates = new List<QueryPredicate>()
                            {
                                new QueryPredicate()
                            {
                                // Both values are bound by name from the parameter list below. The
                                // search text fills @load, so only load numbers containing that
                                // text match.
                                Query = "Direction == @direction && LoadNumber.Contains(@load)"
                            }
                            };
                        var parameters = new List<QueryParameter>
                                             {
                                                 new QueryParameter("@direction", this.Direction),
                                                 new QueryParameter("@load", (this.SelectedSearchContext as TextSearchContext)?.SearchText)
                                             };
                        return ServiceLocator.Instance.GetService<IShipmentService>().Query(null, predicates, parameters, null, SearchFields, "CreationDate DESC");
                    }
                    return null;
                });
                SearchResults = await searchTask;
                // Null results leave SelectedResult null. Otherwise the newest shipment is
                // selected, because the query orders by CreationDate descending.
                SelectedResult = SearchResults?.FirstOrDefault();
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                // The whole exception is logged first. The dialog then shows only the innermost
                // message, so the root cause appears instead of a wrapping exception.
                while (e.InnerException != null)
                    e = e.InnerException;
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(e.Message, ResourceStrings.SearchFailed, MessageDialogIcon.Error);
            }
            finally
            {
                // Runs after success or failure. After a failure SearchResults is still null from
                // the reset above, so the status reads no matching results.
                if (SearchResults == null || !SearchResults.Any())
                {
                    SearchStatus = ResourceStrings.NoMatchingResultsFound;
                }
                else
                {
                    SearchStatus = null;
                }
                Messenger.Send(new ShowWaitCursorMessage(false));
                SearchComplete?.Invoke(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Overrides the scanner hook with an empty body, so detected barcodes cause no search
        /// here.
        /// </summary>
        protected override void BarcodeDetected(object sender, ALRATRA.Barcoding.RegularExpressionScannedEventArgs e)
        {

        }
        /// <summary>
        /// Created on first access and reused after that, so bindings always receive the same
        /// command instance.
        /// </summary>
        public DelegateCommand GetIncompleteShipmentsCommand => _getIncompleteShipmentsCommand ?? (_getIncompleteShipmentsCommand = new DelegateCommand(GetIncompleteShipmentsExecute));

        private void GetIncompleteShipmentsExecute(object obj)
        {
            GetIncompleteShipments();
        }

        /// <summary>
        /// Follows the same steps as SearchByText. Here the search text is not part of the query,
        /// but a TextSearchContext must still be selected.
        /// </summary>
        protected async void GetIncompleteShipments()
        {
            Logger.LogInfo("User searching for: " + (this.SelectedSearchContext as TextSearchContext)?.SearchText);
            SelectedResult = null;
            SearchResults = null;
            SearchStatus = "Searching...";
            Messenger.Send(new ShowWaitCursorMessage(true));
            try
            {
                searchTask = Task.Run(() =>
                {
                    if (SelectedSearchContext is TextSearchContext)
                    {
                        var predicates = new List<QueryPredicate>()
                            {
                                new QueryPredicate()
                            {
                                // The status is fixed in the query text, so direction is the only
                                // bound parameter.
                                Query = "Direction == @direction && Status == \"Incomplete\""
                            }
                            };
                        var parameters = new List<QueryParameter>
                                             {
                                                 new QueryParameter("@direction", this.Direction),
                                             };
                        return ServiceLocator.Instance.GetService<IShipmentService>().Query(null, predicates, parameters, null, SearchFields, "CreationDate DESC");
                    }
                    return null;
                });
                SearchResults = await searchTask;
                SelectedResult = SearchResults?.FirstOrDefault();
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                while (e.InnerException != null)
                    e = e.InnerException;
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(e.Message, ResourceStrings.SearchFailed, MessageDialogIcon.Error);
            }
            finally
            {
                // SearchStatus is cleared when results exist. Otherwise it shows the
                // no-matching-results text, including after an exception.
                if (SearchResults == null || !SearchResults.Any())
                {
                    SearchStatus = ResourceStrings.NoMatchingResultsFound;
                }
                else
                {
                    SearchStatus = null;
                }
                Messenger.Send(new ShowWaitCursorMessage(false));
                // Raised last, after the status is set and the wait cursor is hidden, so listeners
                // see the finished state.
                SearchComplete?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
