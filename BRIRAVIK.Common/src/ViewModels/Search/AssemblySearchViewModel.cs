/*
 * Runs assembly searches for a search screen, either from the user's selected search context or
 * from scanned barcodes, and publishes the outcome through SearchResults, SelectedResult and
 * SearchStatus. Each search follows the same sequence: clear the previous results, send a
 * wait-cursor message, run the service query on a pool thread stored in searchTask, and await it.
 * A finally block then sets the status, hides the cursor and raises SearchComplete.
 * BarcodeDetected routes each scan by its type to a Cid, WIP ID or property search, and the Cid
 * and WIP ID searches also replace the selected search context so it holds the scanned value.
 * Exceptions that reach a search's outer catch are logged and shown in a message box with the
 * innermost exception's message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using ALRATRA.Barcoding;
using ALRATRA.Logging;
using BRIRAVIK.Common.Messages;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Annotations;
using BRIRAVIK.Services.Resources;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Services.Services.Interfaces;
using ComponentTypeViewModel = BRIRAVIK.Services.ViewModels.ComponentTypeViewModel;

namespace BRIRAVIK.Common.ViewModels.Search
{
    /// <summary>
    /// Assembly-specific search view model. The constructor picks a search context and can start a
    /// search at once, so creating it may already call the assembly service.
    /// </summary>
    public class AssemblySearchViewModel : SearchViewModel
    {
        /// <summary>
        /// When true, the text and WIP ID searches add a condition that
        /// Component.AssemblySubcomponents is empty. The Cid and property searches ignore this
        /// flag.
        /// </summary>
        private bool _topLevelAssembliesOnly;
        /// <summary>
        /// Root element names accepted for XML barcodes. They are matched with List.Contains
        /// against the upper-cased root name, so only upper-case entries can ever match.
        /// </summary>
        private List<string> _componentTypes;

        public AssemblySearchViewModel(FieldDefinitionList fields, ComponentTypeViewModel type, List<string> componentTypes, List<SearchContext> searchContextList, bool returnTopLevelAssembliesOnly = false, string defaultSearchContext = null)
        {
            _topLevelAssembliesOnly = returnTopLevelAssembliesOnly;

            ComponentType = type;

            SearchFields = fields;
            AddScannerEventHandlers();
            SearchStatus = null;
            _componentTypes = componentTypes;


            AvailableSearchContexts = searchContextList;
            // An explicit default context name takes precedence over the saved setting. In either
            // branch an unknown or missing name falls back to the first available context, and an
            // empty list leaves SelectedSearchContext null.
            if (!String.IsNullOrEmpty(defaultSearchContext))
            {
                SelectedSearchContext = AvailableSearchContexts.FirstOrDefault(sc => sc.Name == defaultSearchContext) ?? AvailableSearchContexts.FirstOrDefault();
            }
            else
            {
                // Reads the saved context name under the key SelectSearchContext. The fallback
                // passed here is defaultSearchContext, which is null or empty whenever this branch
                // runs.
                var searchSetting = Services.Settings.GetString("SelectSearchContext", defaultSearchContext);
                SelectedSearchContext = AvailableSearchContexts.FirstOrDefault(sc => sc.Name == searchSetting) ?? AvailableSearchContexts.FirstOrDefault();
            }

            // Runs the find command immediately when it reports it can execute, so opening the
            // view can start a search with the chosen context.
            if (FindCommand.CanExecute(null))
                FindCommand.Execute(null);
        }

        /// <summary>
        /// Searches with the selected context. The previous results are cleared first. A missing
        /// context, or a Cid, WIP ID or serial number context with an empty value, ends the method
        /// before the wait cursor is shown, so no status change or SearchComplete event follows.
        /// </summary>
        protected override async void SearchByText()
        {
            SelectedResult = null;
            SearchResults = null;
            if (SelectedSearchContext == null) return;
            if (SelectedSearchContext is CidSearchContext cidSearchContext && string.IsNullOrEmpty(cidSearchContext.Cid)) return;
            if (SelectedSearchContext is WipIdSearchContext wipSearchContext && string.IsNullOrEmpty(wipSearchContext.WipId)) return;
            if (SelectedSearchContext is SerialNumberSearchContext snSearchContext && string.IsNullOrEmpty(snSearchContext.SerialNumber)) return;

            // SelectedSearchContext is known to be non-null at this point.
            Logger.LogInfo("User searching for: " + SelectedSearchContext.AsString);
            SearchStatus = "Searching...";
            Messenger.Send(new ShowWaitCursorMessage(true));

            try
            {
                // The query runs on a pool thread. Its own catch logs the error and returns null,
                // so a service failure shows up as the no-results status rather than a dialog.
                searchTask = Task.Run(() =>
                {
                    try
                    {
                        List<QueryPredicate> predicates = new List<QueryPredicate>();

                        // Filters by the view's component type only when one is named. With no
                        // type name, every component type is searched.
                        if (!string.IsNullOrEmpty(ComponentType?.Name))
                        {
                            predicates.Add(new QueryPredicate(ComponentType?.Name,"Component.ComponentTypeName == @componentType",new List<QueryParameter>{new QueryParameter("@componentType",ComponentType?.Name,null)}));
                        }
                        if (_topLevelAssembliesOnly)
                        {
                            // Excludes rows whose component has any assembly subcomponents. This
                            // predicate takes no parameters.
                            predicates.Add(new QueryPredicate(ComponentType?.Name,"!Component.AssemblySubcomponents.Any()", new List<QueryParameter>{}));
                        }
                        
                        // The parameters of all predicates are flattened into one list passed next
                        // to them, so parameter names must be unique across predicates. Here only
                        // @componentType is ever added.
                        return ServiceLocator.Instance.GetService<IAssemblyService>().Query(ComponentType?.Name,predicates,predicates.SelectMany(p=>p.Parameters).ToList(),SelectedSearchContext,SearchFields,null).ToList();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex);
                    }
                    return null;
                });

                var searchResults = await searchTask;
                // Keeps only the first 500 rows and tells the user. For example, 730 results are
                // cut to rows 0 through 499 and the remaining 230 are dropped.
                if (searchResults != null && searchResults.Count>500) // limit results to 500
                {
                    searchResults = searchResults.GetRange(0,500);
                    ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ResourceStrings.LargeNumberOfResultsPrompt, ResourceStrings.LargeNumberOfResults,MessageDialogIcon.Question);
                }
                SearchResults = searchResults;
                // Selects the first row, or null when the search returned nothing or failed.
                SelectedResult = SearchResults?.FirstOrDefault();

                // With no rows, an id-based context is looked up by its id alone. If a component
                // with that Cid or WIP ID exists, the message names its component type, so the
                // user learns why this search did not return it.
                if (SearchResults == null || SearchResults.Any() == false)
                {
                    if (SelectedSearchContext is CidSearchContext cidContext && !string.IsNullOrEmpty(cidContext.Cid))
                    {
                        var componentByCid = ServiceLocator.Instance.GetService<IAssemblyService>().FindByCid(cidContext.Cid);
                        if (componentByCid != null)
                        {
                            ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(String.Format(ResourceStrings.SearchByCidInvalidType, componentByCid.ComponentType, cidContext.Cid), ResourceStrings.SearchFailed, MessageDialogIcon.Error);
                        }
                    }
                    if (SelectedSearchContext is WipIdSearchContext wipContext &&  !string.IsNullOrEmpty(wipContext.WipId))
                    {
                        // The WIP ID lookup is scoped to the machine's shop code.
                        var componentByWip= ServiceLocator.Instance.GetService<IAssemblyService>().FindByWipid(ALRATRA.MachineSettings.AARShopCode, wipContext.WipId);
                        if (componentByWip != null)
                        {
                            ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(String.Format(ResourceStrings.SearchByWipIdInvalidType, componentByWip.ComponentType, wipContext.WipId), ResourceStrings.SearchFailed, MessageDialogIcon.Error);
                        }
                    }
                    
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                while (ex.InnerException != null) ex = ex.InnerException; // Show last inner exception (it'll be the most recent one and we need to look through the full stack)
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ex.Message, ResourceStrings.SearchFailed, MessageDialogIcon.Error);
            }
            finally
            {
                // Runs on every path that got past the guards, including failures, so the wait
                // cursor shown earlier is hidden and listeners are told the search ended.
                if (SearchResults == null || !SearchResults.Any())
                {
                    SearchStatus = ResourceStrings.NoMatchingResultsFound;
                }
                else
                {
                    SearchStatus = null;
                }
                Messenger.Send(new ShowWaitCursorMessage(false));
                SearchComplete?.Invoke(this,EventArgs.Empty);
            }
        }

        /// <summary>
        /// Finds assemblies that have a subcomponent of the scanned component's type whose
        /// uniqueness elements all match the barcode values. If any element marked
        /// RequiredForUniqueness has no value, the status lists those elements as
        /// PropertyName(ElementId) and the method returns before the wait cursor or SearchComplete.
        /// </summary>
        private async void SearchByProperties(ComponentViewModel component)
        {
            SelectedResult = null;
            SearchResults = null;
            var missingElements = component.Elements.OfType<ComponentElementViewModel>().Where(e => (e.RequiredForUniqueness && String.IsNullOrEmpty(e.Value))).ToList();
            if (missingElements.Any())
            {
                SearchStatus = "Barcode is missing: \n " + String.Join(",", missingElements.Select(e => e.PropertyName + "(" + e.ElementId + ")"));
                Logger.LogInfo("Search by property failed because not all Required elements had a value: " + String.Join("; ", missingElements.Select(e => e.ElementId ?? "")));
                return;
            }
            // Only uniqueness elements become query conditions. Other scanned elements are left
            // out of the search.
            var elements = component.Elements.OfType<ComponentElementViewModel>().Where(e => e.RequiredForUniqueness && !String.IsNullOrEmpty(e.Value)).ToList();
            Logger.LogInfo("User searching by properties: " + String.Join("; ", elements.Select(e => e.ElementId + "=" + e.Value)));
            SearchStatus = "Searching...";
            Messenger.Send(new ShowWaitCursorMessage(true));

            try
            {
                // Unlike the other searches, this query has no inner catch. A service failure
                // therefore propagates through the await to the outer catch and is shown in a
                // message box.
                searchTask = Task.Run(() =>
                {
                    List<WhereCondition> conditions = new List<WhereCondition>();
                    // Starts as null. When no component type is named, += on a null string yields
                    // just the appended text, so the query begins at the subcomponent clause.
                    String queryString = null;
                    if (!string.IsNullOrEmpty(ComponentType?.Name))
                    {
                        queryString = "Component.ComponentTypeName == @componentType && ";
                    }
                    // The Any(true seed lets every element clause start with &&. For one element
                    // E1 with value V, the result is AssemblySubcomponents.Where(ComponentTypeName
                    // == @subcomponentType).Any(true && Component.ComponentElements.Any(ElementId
                    // == @E1 && Value != null && Value == @E1_Value)), with @E1 bound to "E1" and
                    // @E1_Value bound to V.
                    queryString += "AssemblySubcomponents.Where(ComponentTypeName == @subcomponentType).Any(true ";
                    var parameters = new Dictionary<string, object>
                        {{"@componentType", ComponentType?.Name}, {"@subcomponentType", component.ComponentType}};
                    foreach (var element in elements)
                    {
                        queryString += " && Component.ComponentElements.Any(ElementId == @" + element.ElementId + " &&  Value != null && Value == @" + element.ElementId + "_Value)";
                        // Parameter names are built from ElementId. Two elements with the same
                        // ElementId make Dictionary.Add throw an ArgumentException, which reaches
                        // the outer catch.
                        parameters.Add("@" + element.ElementId, element.ElementId);
                        parameters.Add("@" + element.ElementId + "_Value", element.Value);
                    }
                    queryString += ")";

                    // The whole expression is sent as a single condition with the And join type.
                    conditions.Add(new WhereCondition("byProperties", queryString, parameters, JoinType.And));
                    // Unlike SearchByText, no 500-row cap or prompt is applied here. The service
                    // call receives 0 and 100 as its numeric arguments.
                    return ServiceLocator.Instance.GetService<IAssemblyService>().GetQueryResults(ComponentType?.Name, conditions, GetSearchFields(), 0, 100, null, null).ToList();
                });
                SearchResults = await searchTask;
                SelectedResult = SearchResults?.FirstOrDefault();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                while (ex.InnerException != null) ex = ex.InnerException; // Show last inner exception (it'll be the most recent one and we need to look through the full stack)
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ex.Message, ResourceStrings.SearchFailed, MessageDialogIcon.Error);
            }
            finally
            {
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
        /// Searches by a scanned Cid. It first selects the first context whose runtime type is
        /// exactly CidSearchContext, so subclasses do not match, and writes the Cid into it. If no
        /// such context exists, SelectedSearchContext becomes null, but the search still runs with
        /// the cid argument.
        /// </summary>
        private async void SearchByCid(string cid)
        {
            Logger.LogInfo("User searching by Cid: " + cid);
            SelectedSearchContext = AvailableSearchContexts.FirstOrDefault((c) => c.GetType() == typeof(CidSearchContext));
            if (SelectedSearchContext is CidSearchContext ctx)
            {
                ctx.Cid = cid;
            }

            SelectedResult = null;
            SearchResults = null;
            SearchStatus = "Searching...";
            Messenger.Send(new ShowWaitCursorMessage(true));
            try
            {
                searchTask = Task.Run(() =>
                {
                    try
                    {
                        // An empty Cid yields an empty list without calling the service, which
                        // leads to the no-results status.
                        if (string.IsNullOrEmpty(cid)) return new List<QueryResultViewModel>();
                        List<WhereCondition> conditions = new List<WhereCondition>();
                        if (!string.IsNullOrEmpty(ComponentType?.Name))
                        {
                            conditions.Add(new WhereCondition("componentType", "Component.ComponentTypeName == @componentType", new Dictionary<string, object> {{"@componentType", ComponentType?.Name}}));
                        }
                        // Requires a non-null Cid equal to the scanned value. The cid is also
                        // passed as the last argument of the service call.
                        conditions.Add(new WhereCondition("cidSearch", "Component.Cid != null && Component.Cid == @cid", new Dictionary<string, object> { { "@cid", cid } }));
                        return ServiceLocator.Instance.GetService<IAssemblyService>().GetQueryResults(ComponentType?.Name, conditions, GetSearchFields(),0, 100, null, cid).ToList();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex);
                        return null;
                    }
                });
                SearchResults = await searchTask;
                SelectedResult = SearchResults?.FirstOrDefault();

                // As in SearchByText, a lookup by Cid alone names the component type when the Cid
                // belongs to a component this search did not return.
                if (SearchResults == null || SearchResults.Any() == false)
                {
                    var componentByCid = ServiceLocator.Instance.GetService<IAssemblyService>().FindByCid(cid);
                    if (componentByCid != null)
                    {
                        ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(String.Format(ResourceStrings.SearchByCidInvalidType, componentByCid.ComponentType, cid), ResourceStrings.SearchFailed, MessageDialogIcon.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                while (ex.InnerException != null) ex = ex.InnerException; // Show last inner exception (it'll be the most recent one and we need to look through the full stack)
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ex.Message, ResourceStrings.SearchFailed, MessageDialogIcon.Error);
            }
            finally
            {
                if (SearchResults == null || SearchResults.Any() == false)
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
        /// Follows the same flow as SearchByCid for a WIP ID. The context is chosen by the exact
        /// type WipIdSearchContext, and the id is written into its WipId.
        /// </summary>
        private async void SearchByWipId(string wipid)
        {
            Logger.LogInfo("User searching by Wip ID: " + wipid);
            SelectedSearchContext = AvailableSearchContexts.FirstOrDefault((c) => c.GetType() == typeof(WipIdSearchContext));
            if (SelectedSearchContext is WipIdSearchContext ctx)
            {
                ctx.WipId = wipid;
            }
            SelectedResult = null;
            SearchResults = null;
            SearchStatus = "Searching...";
            Messenger.Send(new ShowWaitCursorMessage(true));
            try
            {
                searchTask = Task.Run(() =>
                {
                    try
                    {
                        // An empty WIP ID returns an empty list without a service query.
                        if (string.IsNullOrEmpty(wipid)) return new List<QueryResultViewModel>();
                        List<WhereCondition> conditions = new List<WhereCondition>();
                        if (!string.IsNullOrEmpty(ComponentType?.Name))
                        {
                            conditions.Add(new WhereCondition("componentType", "Component.ComponentTypeName == @componentType", new Dictionary<string, object> { { "@componentType", ComponentType?.Name } }));
                        }
                        // Every WIP ID test uses WipId.Contains rather than equality, so a short
                        // value can match several components' ids. In this branch the three
                        // alternatives are independent, and all are combined with the
                        // no-subcomponent test.
                        if (_topLevelAssembliesOnly)
                        {
                            // only return assemblies that aren't subcomponents of other assemblies and contain the wipId in the WipIds property
                            conditions.Add(new WhereCondition("wipIdSearch", "( !Component.AssemblySubcomponents.Any() &&  (Component.WipIds.Any(WipId.Contains(@wipid))" +
                                                                              "     || AssemblySubcomponents.Any(Component.WipIds.Any(WipId.Contains(@wipid)))" +
                                                                              "     || AssemblySubcomponents.Any(Component.Assembly.AssemblySubcomponents.Any(Component.WipIds.Any(WipId.Contains(@wipid))))" +
                                                                              "   ))"
                                , new Dictionary<string, object> { { "@wipid", wipid } }));
                        }
                        else
                        {
                            // Because of how the parentheses close, the second and third
                            // alternatives here both sit inside the outer
                            // AssemblySubcomponents.Any(...). Its closing parenthesis is the last
                            // character of the string.
                            conditions.Add(new WhereCondition("wipIdSearch", "Component.WipIds.Any(WipId.Contains(@wipid)) " +
                                                                             " || AssemblySubcomponents.Any(Component.WipIds.Any(WipId.Contains(@wipid))  " +
                                                                             " || Component.Assembly.AssemblySubcomponents.Any(Component.WipIds.Any(WipId.Contains(@wipid))) )"
                                                                                                                                                                                , new Dictionary<string, object> { { "@wipid", wipid } }));
                            // NOTE: the subcomponent queries pull back all results that the machine is connected to.  although it seems odd, this allows the machine to display an error about the site mismatch instead of displaying 'no matching results'
                        }
                        // The WIP ID goes to the service as the last argument, as the Cid does in
                        // SearchByCid.
                        return ServiceLocator.Instance.GetService<IAssemblyService>().GetQueryResults(ComponentType?.Name, conditions, GetSearchFields(), 0, 100, null, wipid).ToList();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex);
                        return null;
                    }
                });
                SearchResults = await searchTask;
                SelectedResult = SearchResults?.FirstOrDefault();

                if (SearchResults == null || SearchResults.Any() == false)
                {
                    // Uses the same shop-code-scoped lookup as SearchByText to explain an empty
                    // result when the WIP ID exists elsewhere.
                    var componentByWip = ServiceLocator.Instance.GetService<IAssemblyService>().FindByWipid(ALRATRA.MachineSettings.AARShopCode, wipid);
                    if (componentByWip != null)
                    {
                        ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(String.Format(ResourceStrings.SearchByWipIdInvalidType, componentByWip.ComponentType, wipid), ResourceStrings.SearchFailed, MessageDialogIcon.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                while (ex.InnerException != null) ex = ex.InnerException; // Show last inner exception (it'll be the most recent one and we need to look through the full stack)
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ex.Message, ResourceStrings.SearchFailed, MessageDialogIcon.Error);
            }
            finally
            {
                if (SearchResults == null || SearchResults.Any() == false)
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
        /// Handles a decoded scan by switching on the upper-cased barcode type. The body runs
        /// through Dispatcher.Invoke on the application's dispatcher, so the view-model properties
        /// change on that thread. Because the search methods are async void, Invoke returns once
        /// each one reaches its first await. Any exception not caught inside a case is only logged.
        /// </summary>
        protected override void BarcodeDetected(object sender, RegularExpressionScannedEventArgs e)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    var xmlDoc = new XmlDocument();
                    String xmlNodeName="";
                    switch (e.Type.ToUpper())
                    {
                        // Cid and WIP ID scans pass the barcode's Value property as the id to
                        // search for.
                        case "COMPONENTID":
                            SearchByCid(e.Properties["Value"]);
                            break;
                        case "WORKINPROGRESS":
                            SearchByWipId(e.Properties["Value"]);
                            break;
                        case "XML":
                            try
                            {
                                // Parses the raw scan text as XML. Its upper-cased root element
                                // name must be one of the configured component types, and a
                                // document with no root gives a null name.
                                xmlDoc.LoadXml(e.RawData);
                                xmlNodeName = xmlDoc.DocumentElement?.Name?.ToUpper();
                                if (_componentTypes.Contains(xmlNodeName))
                                {
                                    ComponentViewModel component = new ComponentViewModel(ALRATRA.MachineSettings.AARShopCode, ALRATRA.MachineSettings.MachineNumber, xmlNodeName, 0);
                                    ComponentViewModel.SetBarcodeProperties(component, e.Properties);
                                    SearchByProperties(component);
                                    // This break leaves the switch. Parse failures and unknown
                                    // root names fall through to the invalid-type status below.
                                    break;
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.LogException(ex);
                            }
                            // Clears earlier results so the invalid-barcode status is not shown
                            // beside rows from a previous search.
                            SelectedResult = null;
                            SearchResults = null;
                            SearchStatus = ResourceStrings.InvalidBarcodeType;
                            Logger.LogInfo("XML Barcode detected but not of a known subcomponent type");
                            break;
                        default:
                            try
                            {
                                // The valid type names are fetched from the component service on
                                // every scan and compared upper-cased, so the type match ignores
                                // case.
                                var validTypes = ServiceLocator.Instance.GetService<IComponentService>().GetComponentTypes().Select(ct => ct.Name.ToUpper()).ToList();
                                var barcodeType = e.Type.ToUpper();
                                if (validTypes.Contains(barcodeType))
                                {
                                    ComponentViewModel component = new ComponentViewModel(ALRATRA.MachineSettings.AARShopCode, ALRATRA.MachineSettings.MachineNumber, barcodeType, 0);
                                    ComponentViewModel.SetBarcodeProperties(component, e.Properties);
                                    SearchByProperties(component);
                                    // A matching type leaves the switch here. A failed service
                                    // call or an unknown type falls through to the rejection
                                    // below.
                                    break;
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.LogException(ex);
                            }
                            SelectedResult = null;
                            SelectedResult = null;
                            SearchResults = null;
                            // The status message uses the barcode type as scanned, not the
                            // upper-cased form used for matching.
                            SearchStatus = e.Type + " barcode not valid for this inspection.";
                            Logger.LogInfo("Barcode of type " + e.Type + " detected but not of a known subcomponent type");
                            break;
                    }

                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }
            });

        }

    }
}
