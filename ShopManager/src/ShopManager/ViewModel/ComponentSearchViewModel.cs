using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ALRATRA.Logging;
using BRIRAVIK.Data;
using BRIRAVIK.Security;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Resources;
using BRIRAVIK.Services.Query;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;

namespace ShopManager.ViewModel
{
    /// <summary>
    /// Search screen for components: results come from the component service, the default context
    /// is today's components by timestamp, and a picked result opens the component's details.
    /// </summary>
    public sealed class ComponentSearchViewModel : SearchViewModel
    {
        /// <summary>
        /// Passes no query and no key, so a screen built this way opens no details when it is
        /// created.
        /// </summary>
        public ComponentSearchViewModel(SearchContext searchContext) : this(searchContext, null)
        {
        }

        public ComponentSearchViewModel(SearchContext searchContext, IQuery query = null, object key = null)
        {
            // Service must be set first. The page-size key below is built from its runtime type
            // name, and the search contexts read their date fields from it.
            Service = ServiceLocator.Instance.GetService<IComponentService>();
            // The page size is kept per service type, as on the other search screens.
            NumberToShow = Preferences.GetInt(Service.GetType().Name + " NumberToShow", 50);

            Initialize(query, searchContext);
            if (key != null)
            {
                // A given key opens that component's details at once. Reset then runs before the
                // constructor returns.
                SearchResultSelected(key);
                Reset();
            }
        }

        protected override QueryType QueryType => QueryType.Components;

        public override string Title => "Components";

        protected override void UpdateSearchContexts()
        {
            var componentTypeName = QueriesViewModel.SelectedQuery.ComponentTypeName;
            var contextTypes = new List<SearchContextType>
            {
                new SearchContextType("Date", typeof(DateSearchContext), Service.GetDateFields(componentTypeName).ToList(), "lastmodified"),
                new SearchContextType("CID", typeof(CidSearchContext), null),
                new SearchContextType("Wip Id", typeof(WipIdSearchContext), null),
                new SearchContextType("Shipment", typeof(ShipmentSearchContext), null),
                new SearchContextType("Location", typeof(LocationSearchContext), ServiceLocator.Instance.GetService<ILocationService>().GetLocations(componentTypeName, 0)),
                new SearchContextType("Advanced Search", typeof(AdvancedSearchContext), Service, componentTypeName)
            };
            AvailableSearchContexts = contextTypes;
            // Picks the entry whose context type matches the current SearchContext's runtime type.
            // With no SearchContext, or no matching type, nothing is selected.
            SelectedSearchContext = AvailableSearchContexts.FirstOrDefault(sc => sc.Type == SearchContext?.GetType());
        }

        /// <summary>
        /// A new dictionary is built on each read. The same selected keys go under both "Id" and
        /// "ComponentId", and key lookup ignores case.
        /// </summary>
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
                new FieldDefinition("lastmodified", "Last Modified", "Last Modified", "LastModified", typeof(DateTimeOffset), false, "g") { Order = 0 },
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
            // As on the assembly search, the details leave registering and nullifying to the
            // screen.
            var details = new ComponentSearchResultDetailViewModel();
            // Both events go to Register: true registers the component, false nullifies its
            // registration.
            details.RegisterSelectedComponent += (s, component) => Register(component, true);
            details.UnRegisterSelectedComponent += (s, component) => Register(component, false);
            return details;
        }

        /// <summary>
        /// Saves the component's registration as pending (RegisterPending, ModifyPending after
        /// RegisterModifyPending, or NullifyPending) and then calls the registration service in the
        /// background, so a request the service can't take now stays recorded.
        /// </summary>
        private static void Register(ComponentViewModel component, bool register)
        {
            // Nullifying a component that has no registration does nothing. Registering one
            // creates its registration from the component's Id.
            if (component == null || (!register && component.Registration == null)) return;
            var registration = component.Registration ?? (component.Registration = new RegistrationViewModel(component.Id.GetValueOrDefault()));
            // Nullify always gives NullifyPending. Register gives ModifyPending when the status
            // was RegisterModifyPending, and RegisterPending otherwise.
            registration.Status = !register ? RegistrationStatus.NullifyPending
                : registration.Status == RegistrationStatus.RegisterModifyPending ? RegistrationStatus.ModifyPending : RegistrationStatus.RegisterPending;
            // The pending status is saved before the service is called, so it stays recorded even
            // if the call below fails.
            ServiceLocator.Instance.GetService<IComponentService>().SaveRegistration(registration);
            // Copied to a local so the background branch acts on the status just saved, even if
            // registration.Status changes meanwhile.
            var status = registration.Status;

            Task.Run(() =>
            {
                try
                {
                    var client = RailincServiceHelper.GetRegistrationClient();
                    // With no client, nothing is sent and no message is shown.
                    if (status == RegistrationStatus.RegisterPending) client?.RegisterComponent(registration.Id);
                    else if (status == RegistrationStatus.ModifyPending) client?.ModifyRegistration(registration.Id);
                    else client?.RemoveRegistration(registration.Id);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    // The title depends on the requested action, not on the saved status.
                    ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox("Cannot connect to the registration service at this time." +
                        "Your request has been recorded and should be processed automatically when the service is back online.",
                        register ? "Registration Failed" : "Nullify Registration Failed", new[] { ResourceStrings.Ok }, MessageDialogIcon.Error);
                }
            });
        }

        protected override SearchContext CreateSearchContext()
        {
            var componentTypeName = QueriesViewModel.SelectedQuery.ComponentTypeName;
            // Default context: the "lastmodified" date field over "Today".
            return new DateSearchContext(Service.GetDateFields(componentTypeName).ToList(), "lastmodified", "Today");
        }
    }
}
