/*
 * View model for a dialog that searches components or assemblies by CID, WIP ID or serial number
 * and lets the user pick one result. SearchCommand runs SearchExecute, which picks one of three
 * async search methods from the selected context's name. Each method builds a query string with
 * named parameters, runs it on the thread pool through the assembly or component service, and
 * publishes the rows to SearchResults and SelectedResult. The shared searchTask field lets an
 * older search that finishes late drop its results. SelectCommand turns the chosen row's key into
 * a component, stores it in SelectedComponent and raises OnCloseDialog with true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ALRATRA.Logging;
using BRIRAVIK.Common;
using BRIRAVIK.Common.Messages;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Resources;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;

namespace ShopManager.ViewModel.Search
{
  public class AssociationSearchViewModel : ICloseable, INotifyPropertyChanged
  {
    #region Properties
    /// <summary>
    /// Its Name decides which search runs in SearchExecute; each search method also writes the
    /// search text into it when it is a CidSearchContext.
    /// </summary>
    private BRIRAVIK.Services.Search.SearchContext _selectedSearchContext;
    private List<SearchContext> _availableSearchContexts;
    private string _searchText;
    /// <summary>
    /// Holds the most recently started search. After awaiting, each search method compares its own
    /// task with this field, so results from an earlier, slower search cannot overwrite those of a
    /// newer one.
    /// </summary>
    protected Task<List<QueryResultViewModel>> searchTask;
    private DelegateCommand _searchCommand;
    private ComponentViewModel _subComponent;
    /// <summary>
    /// Null while a search runs and after a failed search; an empty collection means the search ran
    /// but matched nothing.
    /// </summary>
    private ObservableCollection<QueryResultViewModel> _searchResults;
    private QueryResultViewModel _selectedResult;
    /// <summary>
    /// Replaced on every GetSearchFields call, which means once per search.
    /// </summary>
    private FieldDefinitionList _searchFields;
    private DelegateCommand _selectCommand;

    public ObservableCollection<QueryResultViewModel> SearchResults
    {
      get { return _searchResults; }
      set
      {
        if (Equals(value, _searchResults)) return;
        _searchResults = value;
        OnPropertyChanged(nameof(SearchResults));
      }
    }

    public QueryResultViewModel SelectedResult
    {
      get { return _selectedResult; }
      set
      {
        if (Equals(value, _selectedResult)) return;
        _selectedResult = value;
        OnPropertyChanged(nameof(SelectedResult));
      }
    }

    /// <summary>
    /// Raises no change notification; it is set in the constructor, and the search code reads it to
    /// find the SerialNumberSearchContext that supplies the element id.
    /// </summary>
    public List<SearchContext> AvailableSearchContexts
    {
      get { return _availableSearchContexts; }
      set { _availableSearchContexts = value; }
    }

    public SearchContext SelectedSearchContext
    {
      get { return _selectedSearchContext; }
      set
      {
        if (Equals(value, _selectedSearchContext)) return;
        _selectedSearchContext = value;
        OnPropertyChanged(nameof(SelectedSearchContext));
      }
    }

    /// <summary>
    /// Set by SelectExecute just before the dialog closes, so the caller can read the chosen item
    /// after OnCloseDialog fires with true; it raises no change notification.
    /// </summary>
    public ComponentViewModel SelectedComponent { get; set; }

    public string SearchText
    {
      get { return _searchText; }
      set
      {
        if (Equals(value, _searchText)) return;
        _searchText = value;
        OnPropertyChanged(nameof(SearchText));
        // Lets bound controls re-query the command; CanSearch returns true whatever the text, and
        // empty input is rejected inside SearchExecute instead.
        SearchCommand.RaiseCanExecuteChanged();
      }
    }

    public DelegateCommand SearchCommand
    {
      // Created on first access; the SearchText setter touches it, so it exists once text has been
      // entered.
      get { return _searchCommand ?? (_searchCommand = new DelegateCommand(SearchExecute, CanSearch)); }
    }

    public ComponentViewModel SubComponent
    {
      get { return _subComponent; }
      set
      {
        if (Equals(value, _subComponent)) return;
        _subComponent = value;
        OnPropertyChanged(nameof(SubComponent));
      }
    }

    public FieldDefinitionList SearchFields
    {
      get { return _searchFields; }
      set
      {
        if (Equals(value, _searchFields)) return;
        _searchFields = value;
        OnPropertyChanged(nameof(SearchFields));
      }
    }

    #endregion

    /// <summary>
    /// The first context becomes the selected one, and SelectedSearchContext is null when the list
    /// is empty; a null list makes FirstOrDefault throw ArgumentNullException.
    /// </summary>
    public AssociationSearchViewModel(List<SearchContext> availableContexts, ComponentViewModel component)
    {
      AvailableSearchContexts = availableContexts;
      SelectedSearchContext = availableContexts.FirstOrDefault();
      SubComponent = component;
    }

    public DelegateCommand SelectCommand
    {
      get { return _selectCommand ?? (_selectCommand = new DelegateCommand(SelectExecute, CanSelect)); }
    }

    private bool CanSelect(object obj)
    {
      return true;
    }

    /// <summary>
    /// Only a QueryResultViewModel parameter with a non-null Key is used. The key is looked up as
    /// an assembly first and then as a component. The dialog closes only when one of them is found;
    /// otherwise it stays open with no message.
    /// </summary>
    private void SelectExecute(object obj)
    {
      if (obj is QueryResultViewModel selectedItem)
      {
        if (selectedItem.Key == null) return;
        SelectedComponent = ServiceLocator.Instance.GetService<IAssemblyService>().Find(selectedItem.Key) ??
                            ServiceLocator.Instance.GetService<IComponentService>().Find(selectedItem.Key);
        if (SelectedComponent == null) return;
        OnCloseDialog?.Invoke(this, true);
      }
    }

    private bool CanSearch(object obj)
    {
      return true;
    }

    /// <summary>
    /// Blank or whitespace-only text does nothing. The context name must be exactly "CID" or "WIP
    /// ID"; any other name, for example "Serial", runs the serial number search.
    /// </summary>
    private void SearchExecute(object obj)
    {
      if (string.IsNullOrWhiteSpace(SearchText))
      {
        return;
      }

      switch (SelectedSearchContext.Name)
      {
        case "CID":
          SearchByCid(SearchText);
          break;
        case "WIP ID":
          SearchByWipId(SearchText);
          break;
        default:
          SearchBySerialNumber(SearchText);
          break;
      }
    }

    /// <summary>
    /// Async void, so SearchExecute does not wait for it; every failure is caught inside and shown
    /// in a message box instead of leaving the method.
    /// </summary>
    private async void SearchBySerialNumber(string searchText)
    {
      Logger.LogInfo("User searching by WipId: " + searchText);
      if (SelectedSearchContext is CidSearchContext cidContext)
      {
        cidContext.Cid = searchText;
      }

      // Clearing both properties before the search leaves the result list empty while the wait
      // cursor is shown.
      SelectedResult = null;
      SearchResults = null;

      // Paired with the false message in the finally block, so the cursor is restored on every
      // path, including the early return for a stale search.
      Messenger.Send(new ShowWaitCursorMessage(true));
      var serialNumberContext = (SerialNumberSearchContext) AvailableSearchContexts.FirstOrDefault(f =>
        f is SerialNumberSearchContext);
      try
      {
        // Runs off the calling thread; any exception inside is logged and becomes a null result,
        // which leaves SearchResults null.
        searchTask = Task.Run(() =>
        {
          try
          {
            if (SubComponent is AssemblyViewModel)
            {
              // For an assembly the query matches assemblies of the parent's type that contain a
              // subcomponent of this type, where that subcomponent has an element with the serial
              // number element id and a value equal to the text. With ElementId "E7" the element
              // part reads "ElementId == @E7 && Value != null && Value == @E7_Value", and
              // @E7_Value is bound to SearchText.
              var conditions = new List<WhereCondition>();

              string query = null;
              if (!string.IsNullOrEmpty(SubComponent.ComponentType))
              {
                query = @"Component.ComponentTypeName == @componentType && ";
              }

              // The Any( opened here is closed by the ")" appended after the element condition.
              query += "AssemblySubcomponents.Where(ComponentTypeName == @subcomponentType).Any(true ";
              var parameters = new Dictionary<string, object>()
              {
                {"@componentType", SubComponent.ParentAssembly.ComponentType},
                {"@subcomponentType", SubComponent.ComponentType},
              };
              query += " && Component.ComponentElements.Any(ElementId == @" + serialNumberContext?.ElementId + " &&  Value != null && Value == @" +
                       serialNumberContext?.ElementId + "_Value)";
              parameters.Add("@" + serialNumberContext?.ElementId, serialNumberContext?.ElementId);
              parameters.Add("@" + serialNumberContext?.ElementId + "_Value", SearchText);
              query += ")";
              conditions.Add(new WhereCondition("byProperties", query, parameters));
              return ServiceLocator.Instance.GetService<IAssemblyService>().GetQueryResults(SubComponent.ComponentType,
                conditions, GetSearchFields()).ToList();
            }
            else
            {
              // For a plain component the query matches components of this type that have an
              // element with the serial number element id and a value equal to the search text.
              var conditions = new List<WhereCondition>();

              string query = "ComponentTypeName == @componentType";
              var parameters = new Dictionary<string, object>()
              {
                {"@componentType", SubComponent.ComponentType}
              };
              query += " && ComponentElements.Any(ElementId == @" + serialNumberContext?.ElementId + " && Value == @" + serialNumberContext?.ElementId + "_Value)";
              parameters.Add("@" + serialNumberContext?.ElementId, serialNumberContext?.ElementId);
              parameters.Add("@" + serialNumberContext?.ElementId + "_Value", SearchText);
              conditions.Add(new WhereCondition("byProperties", query, parameters));
              return ServiceLocator.Instance.GetService<IComponentService>()
                .GetQueryResults(SubComponent.ComponentType, conditions, GetSearchFields()).ToList();
            }
          }
          catch (Exception ex)
          {
            Logger.LogException(ex);
            return null;
          }
        });
        // Captures the task before awaiting so it can later be compared with the searchTask field.
        var task = searchTask;
        var result = await task;
        if (task != searchTask) return;
        // A null result, meaning the search threw, leaves SearchResults null; otherwise the rows
        // are copied into a new ObservableCollection.
        SearchResults = result != null ? new ObservableCollection<QueryResultViewModel>(result) : null;
        // The first row is preselected; when there are no rows, SelectedResult stays null.
        SelectedResult = SearchResults?.FirstOrDefault();
        // When nothing matched, the text is tried as an assembly CID. If an assembly is found, the
        // message reports that the item exists but has a different type, formatted with that
        // assembly's type and the search text.
        if (SearchResults == null || !SearchResults.Any())
        {
          var assembly = ServiceLocator.Instance.GetService<IAssemblyService>().FindByCid(searchText);
          if (assembly != null)
          {
            ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(
              String.Format(ResourceStrings.SearchByCidInvalidType, assembly.ComponentType, searchText),
              ResourceStrings.SearchFailed,
              MessageDialogIcon.Error);
          }
        }
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
        // Walks to the innermost exception so the message box shows its message rather than a
        // wrapper's.
        while (ex.InnerException != null)
        {
          ex = ex.InnerException;
        }

        ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ex.Message, ResourceStrings.SearchFailed,
          MessageDialogIcon.Error);
      }
      finally
      {
        Messenger.Send(new ShowWaitCursorMessage(false));
      }
    }

    private async void SearchByWipId(string searchText)
    {

      Logger.LogInfo("User searching by WipId: " + searchText);
      if (SelectedSearchContext is CidSearchContext cidContext)
      {
        cidContext.Cid = searchText;
      }

      SelectedResult = null;
      SearchResults = null;

      Messenger.Send(new ShowWaitCursorMessage(true));

      try
      {
        // Same flow as the serial number search: query built and run on the thread pool, then
        // stale-result check, publish and CID fallback.
        searchTask = Task.Run(() =>
        {
          try
          {
            if (SubComponent is AssemblyViewModel)
            {
              if (string.IsNullOrEmpty(searchText))
              {
                return new List<QueryResultViewModel>();
              }
              else
              {
                var conditions = new List<WhereCondition>();
                if (!string.IsNullOrEmpty(SubComponent.ComponentType))
                {
                  conditions.Add(new WhereCondition("componentType",
                    "Component.ComponentTypeName == @componentType",
                    new Dictionary<string, object>() {{"@componentType", SubComponent.ComponentType}}));
                }

                // For assemblies the WIP ID is matched with Contains at three levels: the
                // assembly's own component, its subcomponents, and the subcomponents of the
                // assembly those subcomponents belong to. A search for "12" thus also matches
                // "A123".
                conditions.Add(new WhereCondition("wipIdSearch",
                  "Component.WipIds.Any(WipId.Contains(@wipid))  || AssemblySubcomponents.Any(Component.WipIds.Any(WipId.Contains(@wipid))   || Component.Assembly.AssemblySubcomponents.Any(Component.WipIds.Any(WipId.Contains(@wipid))) )",
                  new Dictionary<string, object>() {{"@wipid", searchText}}));
                return ServiceLocator.Instance.GetService<IAssemblyService>().GetQueryResults(SubComponent.ComponentType, conditions, GetSearchFields(), 0,
                  startsWith: searchText).ToList();
              }
            }
            else
            {
              // For components the WIP ID must be equal, not contained. With a type set, a
              // component matches on its own WIP IDs or through its assembly's subcomponents.
              // Without a type, only components with no subcomponents match on their own WIP IDs,
              // plus those whose assembly has a matching subcomponent.
              string query = null;
              var conditions = new List<WhereCondition>();
              var parameters = new Dictionary<string, object>()
                      {
                          { "@wipid", searchText }
                      };
              if (!string.IsNullOrEmpty(SubComponent.ComponentType))
              {
                query =
                  "( WipIds.Any(WipId == @wipid) || Assembly.AssemblySubcomponents.Any(Component.WipIds.Any(WipId == @wipid)) ) && ComponentTypeName == @componentType";
                parameters.Add("@componentType", SubComponent.ComponentType);
              }
              else
              {
                query = "( (!AssemblySubcomponents.Any() && WipIds.Any(WipId == @wipid)) || Assembly.AssemblySubcomponents.Any(Component.WipIds.Any(WipId == @wipid)))";
              }

              conditions.Add(new WhereCondition("wipIdSearch", query, parameters));

              return ServiceLocator.Instance.GetService<IComponentService>()
                .GetQueryResults(SubComponent.ComponentType, conditions, GetSearchFields(), 0, Int32.MaxValue, startsWith: searchText)
                .ToList();
            }
          }
          catch (Exception ex)
          {
            Logger.LogException(ex);
            return null;
          }
        });
        // Same stale-search check as in the serial number search; a newer search has replaced
        // searchTask, so these results are dropped.
        var task = searchTask;
        var result = await task;
        if (task != searchTask) return;
        SearchResults = result != null ? new ObservableCollection<QueryResultViewModel>(result) : null;
        SelectedResult = SearchResults?.FirstOrDefault();
        if (SearchResults == null || !SearchResults.Any())
        {
          var assembly = ServiceLocator.Instance.GetService<IAssemblyService>().FindByCid(searchText);
          if (assembly != null)
          {
            ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(
              String.Format(ResourceStrings.SearchByCidInvalidType, assembly.ComponentType, searchText),
              ResourceStrings.SearchFailed,
              MessageDialogIcon.Error);
          }
        }
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
        while (ex.InnerException != null)
        {
          ex = ex.InnerException;
        }

        ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ex.Message, ResourceStrings.SearchFailed,
          MessageDialogIcon.Error);
      }
      finally
      {
        Messenger.Send(new ShowWaitCursorMessage(false));
      }
      
    }

    private async void SearchByCid(string searchText)
    {
      Logger.LogInfo("User searching by Cid: " + searchText);
      if (SelectedSearchContext is CidSearchContext cidContext)
      {
        cidContext.Cid = searchText;
      }
      
      SelectedResult = null;
      SearchResults = null;

      Messenger.Send(new ShowWaitCursorMessage(true));

      try
      {
        // Runs the CID query on the thread pool and returns an empty list for empty text in both
        // branches.
        searchTask = Task.Run(() =>
        {
          try
          {
            if (SubComponent is AssemblyViewModel)
            {
              if (string.IsNullOrEmpty(searchText))
              {
                return new List<QueryResultViewModel>();
              }
              else
              {
                var conditions = new List<WhereCondition>();
                if (!string.IsNullOrEmpty(SubComponent.ComponentType))
                {
                  conditions.Add(new WhereCondition("componentType",
                    "Component.ComponentTypeName == @componentType",
                    new Dictionary<string, object>() {{"@componentType", SubComponent.ComponentType}}));
                }

                // The assembly branch needs an exact, non-null CID match, while the component
                // branch below uses Contains. So "12" finds a component whose CID is "A123", but
                // only an assembly whose CID is exactly "12".
                conditions.Add(new WhereCondition("cidSearch", "Component.Cid != null && Component.Cid == @cid",
                  new Dictionary<string, object>() {{"@cid", searchText}}));
                return ServiceLocator.Instance.GetService<IAssemblyService>().GetQueryResults(SubComponent.ComponentType, conditions, GetSearchFields(), 0,
                  startsWith: searchText).ToList();
              }
            }
            else
            {
              if (string.IsNullOrEmpty(searchText))
              {
                return new List<QueryResultViewModel>();
              }
              else
              {
                string query = null;
                var conditions = new List<WhereCondition>();
                var parameters = new Dictionary<string, object>()
                {
                  {"@cid", searchText}
                };
                if (!string.IsNullOrEmpty(SubComponent.ComponentType))
                {
                  // The CID may match the component itself or any subcomponent of its assembly;
                  // the type filter applies to the component that is returned.
                  query =
                    "( CID.Contains(@cid) || Assembly.AssemblySubcomponents.Any(Component.CID.Contains(@cid)) ) && ComponentTypeName == @componentType";
                  parameters.Add("@componentType", SubComponent.ComponentType);
                }
                else
                {
                  // With no type, components that have subcomponents are matched only through
                  // their assembly's subcomponents.
                  query =
                    "( (!AssemblySubcomponents.Any() && CID.Contains(@cid)) || Assembly.AssemblySubcomponents.Any(Component.CID.Contains(@cid)))";
                }

                conditions.Add(new WhereCondition("cidSearch", query, parameters));

                return ServiceLocator.Instance.GetService<IComponentService>()
                  .GetQueryResults(SubComponent.ComponentType, conditions, GetSearchFields(), 0, Int32.MaxValue,
                    startsWith: SearchText).ToList();
              }
            }
          }
          catch (Exception ex)
          {
            Logger.LogException(ex);
            return null;
          }
        });
        var task = searchTask;
        var result = await task;
        if (task != searchTask) return;
        SearchResults = result != null ? new ObservableCollection<QueryResultViewModel>(result) : null;
        SelectedResult = SearchResults?.FirstOrDefault();
        if (SearchResults == null || !SearchResults.Any())
        {
          var assembly = ServiceLocator.Instance.GetService<IAssemblyService>().FindByCid(searchText);
          if (assembly != null)
          {
            ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(
              String.Format(ResourceStrings.SearchByCidInvalidType, assembly.ComponentType, searchText),
              ResourceStrings.SearchFailed,
              MessageDialogIcon.Error);
          }
        }
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
        while (ex.InnerException != null)
        {
          ex = ex.InnerException;
        }

        ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ex.Message, ResourceStrings.SearchFailed,
          MessageDialogIcon.Error);
      }
      finally
      {
        Messenger.Send(new ShowWaitCursorMessage(false));
      }
    }

    /// <summary>
    /// Builds the result columns: the CID and WIP ID fields at Order 1, and the serial number
    /// element field at Order 2 when a serial number context exists. It also replaces SearchFields,
    /// and since it is called inside the Task.Run bodies, that assignment runs on the search's
    /// worker thread.
    /// </summary>
    private List<SelectField> GetSearchFields()
    {
     
      var idField = ServiceLocator.Instance.GetService<IComponentService>().GetField("cid",SubComponent.ComponentType);
      idField.Order = 1;
      
      var wipField = ServiceLocator.Instance.GetService<IComponentService>().GetField("wipid", SubComponent.ComponentType);
      wipField.Order = 1;

     
      var serialNumberContext = (SerialNumberSearchContext) AvailableSearchContexts.FirstOrDefault(c =>
        c is SerialNumberSearchContext);
      // The element field id is "Elements" followed by the element id, for example "ElementsE7";
      // it is skipped when there is no serial number context.
      FieldDefinition fd = serialNumberContext!=null? ServiceLocator.Instance.GetService<IComponentService>().GetField("Elements" + serialNumberContext.ElementId, SubComponent.ComponentType): null;
      SearchFields = new FieldDefinitionList()
      {
        idField,
        wipField
      };
      if (fd != null)
      {
        fd.Order = 2;
        SearchFields.Add(fd);
      }

      // Each field definition becomes a visible SelectField with the same id, selector and format
      // string.
      return SearchFields.Select(f => new SelectField() {Id = f.Id,Selector = f.Selector,FormatString = f.FormatString,Hidden = false}).ToList();
    }

   

    #region INotifyPropertyChanged
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the caller's name when none is given, though every setter here
    /// passes nameof explicitly.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion

    #region ICloseable
    /// <summary>
    /// Raised only by SelectExecute, with true, once a component has been resolved.
    /// </summary>
    public event EventHandler<bool?> OnCloseDialog;
    #endregion
  }
}
