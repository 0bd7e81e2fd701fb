using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using BRIRAVIK.Common.Messages;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Query;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;

namespace ShopManager.ViewModel.Search
{
    /// <summary>
    /// Search view model for machine inspection results.
    /// </summary>
    public sealed class MachineInspectionSearchViewModel : SearchViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MachineInspectionSearchViewModel"/> class.
        /// </summary>
        /// <param name="searchContext">The search context.</param>
        public MachineInspectionSearchViewModel(SearchContext searchContext)
            : this(searchContext, null, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MachineInspectionSearchViewModel"/> class.
        /// </summary>
        /// <param name="searchContext">The search context.</param>
        /// <param name="query">The query.</param>
        /// <param name="key">The primary key as the search result has been unserialized.</param>
        public MachineInspectionSearchViewModel(SearchContext searchContext, IQuery query = null, object key = null)
        {
            // The column count is stored per service type name, so every view backed by the same
            // service shares one preference, defaulting to 50 rows when none is saved.
            var service = ServiceLocator.Instance.GetService<IMachineInspectionService>();
            NumberToShow = Preferences.GetInt(service.GetType().Name + " NumberToShow", 50);
            Service = service;
            // Service must be assigned before Initialize, since initialization reaches through it
            // for available fields and date fields.
            Initialize(query, searchContext);

            // If key (ID) is set, please select the item with this ID.
            if (key != null)
            {
                // A key means this view is being restored from a serialized result; the matching
                // row is selected first and Reset runs only after that selection has been made.
                SearchResultSelected(key);
                Reset();
            }
        }


        /// <summary>
        /// Gets the report parameters.
        /// </summary>
        /// <value>The report parameters.</value>
        public override Dictionary<string, object> ReportParameters
        {
            get
            {
                var parameters = new Dictionary<string, object>();
                // Any failure while collecting parameters is swallowed, so the report receives
                // whatever entries were added before the failure.
                try
                {
                    // The selected keys go to the report as a list; with no results view or no
                    // selection the value is null rather than an empty list.
                    parameters.Add("Id", SearchResultsViewModel?.SelectedResults?.Select(r => r.Key).ToList());
                    parameters.Add("AARShopCode", BRIRAVIK.Security.CurrentUser.AARShopCode);
                    parameters.Add("MachineNumber", (DetailsViewModel as MachineInspectionSearchResultDetailViewModel)?.Inspection?.MachineNumber);
                }
                catch
                {
                    // Ignored
                }
                return parameters;
            }
        }

        /// <summary>
        /// Gets the type of the query.
        /// </summary>
        /// <value>
        /// The type of the query.
        /// </value>
        protected override QueryType QueryType => QueryType.MachineInspection;


        /// <summary>
        /// Gets the title.
        /// </summary>
        /// <value>
        /// The title.
        /// </value>
        public override string Title => "Machine Inspections";

        /// <summary>
        /// Gets the default list of columns.
        /// </summary>
        /// <value>
        /// The default columns.
        /// </value>
        public override FieldDefinitionList GetDefaultFieldDefinitions()
        {
            var defaultFieldIds = new[] { "timestamp", "machinename", "inspectiondefinition", "operator" };
            // The match ignores case on both sides, so an available field with Id "TimeStamp" is
            // still picked up as "timestamp".
            var fields = new FieldDefinitionList(Service.GetAvailableFields().SelectMany(g => g.Fields.OfType<FieldDefinition>()).Where(f => defaultFieldIds.Contains(f.Id.ToLower(), StringComparer.OrdinalIgnoreCase)));

            // Order follows the position in the service's field list, not the order of the id
            // array above.
            for (var i = 0; i < fields.Count; i++)
            {
                fields[i].Order = i;
            }

            return fields;
        }

        /// <summary>
        /// Gets the default list of styles.
        /// </summary>
        /// <returns>A list of styles.</returns>
        public override SearchResultStyleList GetDefaultStyles(string componentType)
        {
            return new SearchResultStyleList();
        }

        public override SearchResultDetailViewModel CreateDetailsViewModel()
        {
            return new MachineInspectionSearchResultDetailViewModel();
        }

        protected override void UpdateSearchContexts()
        {
            var dateFields = Service.GetAvailableFields().SelectMany(x => x.Fields.OfType<FieldDefinition>().AsEnumerable()).Where(x =>
            {
                // Nullable date fields are unwrapped so that DateTime? and DateTimeOffset? columns
                // also appear in the date context.
                var type = Nullable.GetUnderlyingType(x.DataType) ?? x.DataType;
                return type == typeof(DateTimeOffset) || type == typeof(DateTime);
            }).ToList();
            AvailableSearchContexts = new List<SearchContextType>
            {
                new SearchContextType("Date", typeof(DateSearchContext), dateFields, "timestamp"),
                new SearchContextType("Advanced Search", typeof(AdvancedSearchContext), Service),
            };
            // Picks the context type that matches the current context's runtime type; with no
            // current context, or no match, the selection is null.
            SelectedSearchContext = AvailableSearchContexts.FirstOrDefault(sc => sc.Type == SearchContext?.GetType());
        }

        protected override SearchContext CreateSearchContext()
        {
            var queryTypeName = QueriesViewModel.SelectedQuery.ComponentTypeName;
            // The new context starts on the "timestamp" field with the "Today" range, using the
            // date fields for the selected query's component type.
            return new DateSearchContext(Service.GetDateFields(queryTypeName).ToList(), "timestamp", "Today");
        }
    }
}
