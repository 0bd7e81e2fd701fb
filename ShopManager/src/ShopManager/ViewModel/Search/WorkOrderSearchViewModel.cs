/*
 * Searches work orders through the work-order search service and starts the dialog for creating a
 * new work order. The constructor gets the service, reads how many results to show from
 * preferences, and initializes the search with an optional query and context. It can also select
 * one result at once by its key. Overrides supply the available search contexts, the default
 * context, the default columns, the detail view model, and the parameters passed to reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRIRAVIK.Common.ViewModels.Edit;
using BRIRAVIK.Data;
using BRIRAVIK.Security;
using BRIRAVIK.Common;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Query;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using WorkOrder = BRIRAVIK.Services.ViewModels.WorkOrder;

namespace ShopManager.ViewModel.Search
{
    public sealed class WorkOrderSearchViewModel : SearchViewModel {
        private DelegateCommand _addWorkOrderCommand;

        /// <summary>
        /// Chains to the main constructor with no query and no key.
        /// </summary>
        public WorkOrderSearchViewModel(SearchContext searchContext) : this(searchContext, null) { }

        public WorkOrderSearchViewModel(SearchContext searchContext, IQuery query = null, object key = null) {
            Service = ServiceLocator.Instance.GetService<IWorkOrderSearchService>();
            // The preference key is the service's runtime type name followed by " NumberToShow",
            // with 50 passed as the fallback count.
            NumberToShow = Preferences.GetInt(Service.GetType().Name + " NumberToShow", 50);

            Initialize(query, searchContext);
            // When a key is given, that result is selected right after initialization and Reset is
            // then called.
            if (key != null) {
                SearchResultSelected(key);
                Reset();
            }
        }

        public DelegateCommand AddWorkOrderCommand {
            get { return _addWorkOrderCommand ?? (_addWorkOrderCommand = new DelegateCommand(AddWorkOrderExecute, CanAddWorkOrder)); }
            set { _addWorkOrderCommand = value; }
        }

        private void AddWorkOrderExecute(object obj) {
            // The new work order gets the current user's shop code, Pending status, and a
            // placeholder description before the edit dialog opens.
            var wo = new WorkOrder()
            {
                AarShopCode = CurrentUser.AARShopCode,
                Status = WorkOrderStatus.Pending,
                Description = "New Work Order"
            };

            try {
                var dlg = new EditWorkOrderViewModel(wo);
                ServiceLocator.Instance.GetService<IDialogService>().ShowDialog(dlg);
            }
            catch (LicenseException ex) {
                ALRATRA.Logging.Logger.LogException(ex);
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox("You do not currently have a license for this " + ex.LicenseType + " feature. \n\n" +
                    "Please contact ALRATRA Sales to purchase a " + ex.LicenseType + " license \n" +
                    "By email: sales@vendor.example \n" +
                    "By phone: 555-010-0100", "Licensed Feature", MessageDialogIcon.Warning);
            }
            catch (Exception ex) {
                ALRATRA.Logging.Logger.LogException(ex);
            }
        }

        private bool CanAddWorkOrder(object obj) {
            return true;
        }

        /// <summary>
        /// Offers three contexts: a date search over the date fields of the selected query's
        /// component type, defaulting to "startDate"; a plain text search by work order number; and
        /// an advanced search. The selection follows the type of the current SearchContext. When
        /// SearchContext is null, the comparison is against null and the selection becomes null.
        /// </summary>
        protected override void UpdateSearchContexts() {
            var componentTypeName = QueriesViewModel.SelectedQuery.ComponentTypeName;
            var dateFields = Service.GetDateFields(componentTypeName).ToList();
            var contextTypes = new List<SearchContextType>();

            contextTypes.Add(new SearchContextType("Date", typeof(DateSearchContext), dateFields, "startDate"));
            contextTypes.Add(new SearchContextType("Work Order Number", typeof (TextSearchContext), null));
            contextTypes.Add(new SearchContextType("Advanced Search", typeof(AdvancedSearchContext), Service, componentTypeName));
            AvailableSearchContexts = contextTypes;
            SelectedSearchContext = AvailableSearchContexts.FirstOrDefault(sc => sc.Type == SearchContext?.GetType());
        }

        public override Dictionary<string, object> ReportParameters {
            get {
                // The comparer makes the keys case-insensitive, so a report asking for "id" finds
                // "Id". The Id entry is null when there is no results view model or no selection.
                var dict = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase) {
                    { "Id", SearchResultsViewModel?.SelectedResults?.Select(r => (object)r.Key).ToList() },
                    { "AARShopCode", CurrentUser.AARShopCode }
                };
                return dict;
            }
        }

        protected override QueryType QueryType {
            get { return QueryType.WorkOrder; }
        }

        public override string Title {
            get { return "Work Orders"; }
        }

        public override FieldDefinitionList GetDefaultFieldDefinitions() {
            var list = new[] {
                Service.GetField("description"),
                Service.GetField("customer"),
                Service.GetField("status"),
                Service.GetField("desiredtotal"),
                Service.GetField("currentquantity"),
                Service.GetField("startdate"),
                Service.GetField("enddate")
            }.ToList();
            // GetField can return null for a name the service does not know, and such fields are
            // dropped before numbering. For example, if "customer" is missing, the six remaining
            // fields get Order 0 to 5 with no gap.
            list = list.Where(x => x != null).ToList();
            for (int i = 0; i < list.Count; i++) {
                list[i].Order = i;
            }
            return new FieldDefinitionList(list);
        }

        public override SearchResultStyleList GetDefaultStyles(string componentType = null) {
            // No default styles exist; componentType is ignored.
            return new SearchResultStyleList();
        }

        public override SearchResultDetailViewModel CreateDetailsViewModel() {
            return new WorkOrderSearchResultDetailViewModel();
        }

        protected override SearchContext CreateSearchContext() {
            var componentTypeName = QueriesViewModel.SelectedQuery.ComponentTypeName;
            // A new search starts as a date search on "startDate" with "Today" as its range.
            return new DateSearchContext(Service.GetDateFields(componentTypeName).ToList(), "startDate", "Today");
        }
    }
}
