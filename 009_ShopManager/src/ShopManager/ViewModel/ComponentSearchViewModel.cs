using System;
using System.Collections.Generic;
using System.Linq;
using BRIRAVIK.Security;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Query;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;

namespace ShopManager.ViewModel
{
    /// <summary>
    /// Search screen for components: results come from the component service, the default context
    /// is today's components by timestamp, and a picked result opens the component's details.
    /// </summary>
    public sealed class ComponentSearchViewModel : SearchViewModel
    {
        public ComponentSearchViewModel(SearchContext searchContext) : this(searchContext, null)
        {
        }

        public ComponentSearchViewModel(SearchContext searchContext, IQuery query = null, object key = null)
        {
            Service = ServiceLocator.Instance.GetService<IComponentService>();
            // The page size is kept per service type, as on the other search screens.
            NumberToShow = Preferences.GetInt(Service.GetType().Name + " NumberToShow", 50);

            Initialize(query, searchContext);
            if (key != null)
            {
                SearchResultSelected(key);
                Reset();
            }
        }

        protected override QueryType QueryType => QueryType.Component;

        public override string Title => "Components";

        protected override void UpdateSearchContexts()
        {
            var componentTypeName = QueriesViewModel.SelectedQuery.ComponentTypeName;
            var contextTypes = new List<SearchContextType>
            {
                new SearchContextType("Date", typeof(DateSearchContext), Service.GetDateFields(componentTypeName).ToList(), "Timestamp"),
                new SearchContextType("CID", typeof(CidSearchContext), null),
                new SearchContextType("Wip Id", typeof(WipIdSearchContext), null),
                new SearchContextType("Shipment", typeof(ShipmentSearchContext), null),
                new SearchContextType("Location", typeof(LocationSearchContext), ServiceLocator.Instance.GetService<ILocationService>().GetLocations(componentTypeName, 0)),
                new SearchContextType("Advanced Search", typeof(AdvancedSearchContext), Service, componentTypeName)
            };
            AvailableSearchContexts = contextTypes;
            SelectedSearchContext = AvailableSearchContexts.FirstOrDefault(sc => sc.Type == SearchContext?.GetType());
        }

        public override Dictionary<string, object> ReportParameters => new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase)
        {
            { "Id", SearchResultsViewModel?.SelectedResults?.Select(r => r.Key).ToList() },
            { "ComponentId", SearchResultsViewModel?.SelectedResults?.Select(r => r.Key).ToList() },
            { "AARShopCode", CurrentUser.AARShopCode }
        };

        public override FieldDefinitionList GetDefaultFieldDefinitions()
        {
            return new FieldDefinitionList(new List<FieldDefinition>
            {
                new FieldDefinition("Timestamp", "Timestamp", "Timestamp", "Timestamp", typeof(DateTimeOffset), false, "g") { Order = 0 },
                new FieldDefinition("cid", "CID", "CID", "Cid", typeof(string), false) { Order = 1 },
                new FieldDefinition("disposition", "Disposition", "Disposition", "Disposition.Value", typeof(string), false) { Order = 2 },
            });
        }

        public override SearchResultStyleList GetDefaultStyles(string componentType = null)
        {
            return new SearchResultStyleList();
        }

        public override SearchResultDetailViewModel CreateDetailsViewModel()
        {
            return new ComponentSearchResultDetailViewModel();
        }

        protected override SearchContext CreateSearchContext()
        {
            var componentTypeName = QueriesViewModel.SelectedQuery.ComponentTypeName;
            return new DateSearchContext(Service.GetDateFields(componentTypeName).ToList(), "Timestamp", "Today");
        }
    }
}
