/*
 * Builds a catalogue of searchable demount fields for each assembly component type and runs paged
 * demount searches with Dynamic LINQ. The constructor fills a dictionary, keyed by component type
 * name, with three field groups per type: Demount, Component and Assembly. The Component and
 * Assembly groups are extended from that type's element descriptions for the shop code. GetField,
 * GetFieldSelector, GetAvailableFields and GetDateFields read that dictionary. GetQueryResults
 * filters demount rows by type and applies the where conditions through GetQueryable;
 * GetDemountResults then orders, pages and projects each row using selectors looked up with
 * GetFieldSelector.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Runtime.InteropServices.ComTypes;
using BRIRAVIK.Data;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Common.ViewModels;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Tools.ConditionEvaluator;
using DemountDisposition = BRIRAVIK.Data.DemountDisposition;
using Database = BRIRAVIK.Data.Database;

namespace BRIRAVIK.Services.CommonServices.Implementations
{
  public class DbDemountSearchService : IDemountSearchService
  {
    /// <summary>
    /// Shop code passed to the element description service, so the extended Component and Assembly
    /// fields reflect this shop's element setup.
    /// </summary>
    private string _aarShopCode;
    /// <summary>
    /// Built once in the constructor and never rebuilt. The key is ComponentTypeViewModel.Name, and
    /// each value holds the Demount, Component and Assembly groups in that order. Lookups by a name
    /// that is not a key throw KeyNotFoundException.
    /// </summary>
    private Dictionary<string, List<FieldDefinitionGroup>> _availableFields { get; set; }

    /// <summary>
    /// Names the key member. GetDemountResults projects each row's key under this same alias, Id.
    /// </summary>
    public string KeySelector { get; } = "Id";

    /// <summary>
    /// Builds the whole field catalogue at construction, so the component, element description and
    /// assembly configuration services must already be resolvable through ServiceLocator when this
    /// is created.
    /// </summary>
    public DbDemountSearchService(string aarShopCode)
    {
      _aarShopCode = aarShopCode;
      // Must run after _aarShopCode is set, because the element description lookups inside it pass
      // that code.
      SetAvailableFields();
    }

    private void SetAvailableFields()
    {
      _availableFields = new Dictionary<string, List<FieldDefinitionGroup>>();

      IAssemblyConfigurationService assemblyService = ServiceLocator.Instance.GetService<IAssemblyConfigurationService>();

      // Adds one entry per assembly type. Dictionary.Add throws if two types share the same Name.
      foreach (ComponentTypeViewModel componentType in ServiceLocator.Instance.GetService<IComponentService>().GetAssemblyTypes())
      {
        List<FieldDefinitionGroup> fdg = new List<FieldDefinitionGroup>();

        FieldDefinitionGroup core;

        // The fourth argument of each FieldDefinition is a Dynamic LINQ expression evaluated
        // against a DemountData row. GetDemountResults splices it into its select string, for
        // example "DemountDate as Field0".
        core = new FieldDefinitionGroup
        {
          DisplayName = "Demount",
          Fields = new ObservableCollection<IFieldNode>()
            {
              new FieldDefinition("DemountDate", "Demount Date", "Demount Date", "DemountDate", typeof(DateTimeOffset), false, "g"),
              new FieldDefinition("Operator", "Operator", "Operator", "Operator", typeof(SearchResultUser)),
              new FieldDefinition("Disposition", "Disposition", "Disposition", "Disposition", typeof(DemountDisposition)),
              new FieldDefinition("Comment", "Comment", "Comment", "Comment", typeof(string)),
              new FieldDefinition("CreationDate", "Date Created", "Creation Date", "CreationDate", typeof(DateTimeOffset?)),
            }
        };

        fdg.Add(core);

        // Paths under Component start from the demounted component on the demount row, not from
        // the assembly.
        FieldDefinitionGroup componentCore = new FieldDefinitionGroup
        {
          DisplayName = "Component",
          Fields = new ObservableCollection<IFieldNode>()
            {
              new FieldDefinition("ComponentType", "Component Type", "ComponentType", "Component.ComponentTypeName", typeof(string)),
              new FieldDefinition("Position", "Position", "Position", "Position", typeof(short)),
              new FieldDefinition("ComponentCid", "Component CID", "ComponentCid", "Component.CID", typeof(string)),
              new FieldDefinition("ComponentSerial", "Serial #", "ComponentSerial", "Component.ComponentElements.FirstOrDefault(ElementDescription.PropertyName == \"SerialNumber\").Value", typeof(string)),
            }
        };

        fdg.Add(componentCore);

        // Looks up element descriptions by componentType.ToString(), while the dictionary key
        // below uses componentType.Name.
        IEnumerable<ComponentElementViewModel> componentElements = ServiceLocator.Instance.GetService<IElementDescriptionService>().GetComponentElementDescriptions(componentType.ToString(),
          null, _aarShopCode);

        // Drops elements with no PropertyName and keeps only the first element for each
        // PropertyName. This keeps the generated ids "Elements" + PropertyName distinct within
        // this group.
        var componentExtendedProperties = componentElements
          .Where(i => !string.IsNullOrEmpty(i.PropertyName))
          .GroupBy(i => i.PropertyName, (key, group) => group.First());

        foreach (var element in componentExtendedProperties)
        {
          // Lookup-backed elements show the chosen lookup's Name. Free-valued elements show the
          // stored Value. For an element with PropertyName Gauge and lookups, the id is
          // "ElementsGauge" and the selector ends in
          // FirstOrDefault(ElementDescription.PropertyName == "Gauge").Lookup.Name.
          if (element.HasLookups)
          {
            componentCore.Fields.Add(new FieldDefinition($"Elements{element.PropertyName}", element.DisplayName,
              $"{componentType.ToString()} {element.DisplayName}",
              $"Component.ComponentElements.FirstOrDefault(ElementDescription.PropertyName == \"{element.PropertyName}\").Lookup.Name", typeof(string)));
          }
          else
          {
            componentCore.Fields.Add(new FieldDefinition($"Elements{element.PropertyName}", element.DisplayName,
              $"{componentType.ToString()} {element.DisplayName}",
              $"Component.ComponentElements.FirstOrDefault(ElementDescription.PropertyName == \"{element.PropertyName}\").Value", typeof(string)));
          }
        }

        // Paths under Assembly start from the assembly the demount row belongs to. The work order
        // fields take the first WorkOrderDetails entry. For HasMisfit and HasRemount, only mount
        // data flagged IsCurrent counts. For HadMisfit and HadRemount, any mount data counts.
        FieldDefinitionGroup assemblyCore = new FieldDefinitionGroup
        {
          DisplayName = "Assembly",
          Fields = new ObservableCollection<IFieldNode>()
            {
              new FieldDefinition("cid", "CID", "CID", "Assembly.Component.CID", typeof(string)),
              new FieldDefinition("config", "Configuration", "Assembly Configuration", "Assembly.AssemblyConfiguration.Name", typeof(string)),
              new FieldDefinition("lastmodified", "Last Modified", "Assembly Last Modified", "Assembly.Component.LastModified", typeof(DateTimeOffset), false, "g"),
              new FieldDefinition("disposition", "Disposition", "Assembly Disposition", "Assembly.Component.Disposition.Value", typeof(string)),
              new FieldDefinition("customer", "Customer", "Assembly Customer", "Assembly.Component.Account.Name", typeof(string)),
              new FieldDefinition("workorder", "Work Order", "Assembly Work Order", "Assembly.WorkOrderDetails.FirstOrDefault().WorkOrder.Description", typeof(string)),
              new FieldDefinition("workorderstatus", "Work Order Status", "Assembly Work Order Status", "Assembly.WorkOrderDetails.FirstOrDefault().WorkOrder.Status", typeof(WorkOrderStatus)),
              new FieldDefinition("workordersequence", "Work Order Sequence", "Assembly Work Order Sequence", 
                "Assembly.WorkOrderDetails.FirstOrDefault() == null ? Int32?(null) : Assembly.WorkOrderDetails.FirstOrDefault().Sequence", typeof(int)),
              new FieldDefinition("workordercustomer", "Work Order Account", "Assembly Work Order Account", " Assembly.WorkOrderDetails.FirstOrDefault().WorkOrder.Account.Name", typeof(string)),
              new FieldDefinition("registrationstatus", "Registration Status", "Assembly Registration Status", "Assembly.Registration.Status == null ? \"None\" : Assembly.Registration.Status", typeof(RegistrationStatus?)),
              new FieldDefinition("registrationdate", "Registration Date", "Assembly Registration Date", "Assembly.Registration.DateRegistered", typeof(DateTimeOffset), false, "g"),
              new FieldDefinition("registrationresponse", "Registration Response", "Assembly Registration Response", "Assembly.Registration.Response", typeof(string)),
              new FieldDefinition("Timestamp", "Timestamp", "Assembly Timestamp", "Assembly.Timestamp", typeof(DateTimeOffset), false, "g"),
              new FieldDefinition("HasMisfit", "Has Misfit", "Assembly Has Misfits", "Assembly.MountDatas.Any(IsCurrent == true && Misfit > 0)", typeof(bool)),
              new FieldDefinition("HadMisfit", "Had Misfit", "Assembly Had Misfits", "Assembly.MountDatas.Any(Misfit > 0)", typeof(bool)),
              new FieldDefinition("HasRemount", "Has Remount", "Assembly Has Remount", "Assembly.MountDatas.Any(IsCurrent == true && Remount == true)", typeof(bool)),
              new FieldDefinition("HadRemount", "Had Remount", "Assembly Had Remount", "Assembly.MountDatas.Any(Remount == true)", typeof(bool)),
            }
        };

        // Makes the same element description request as the Component group, but this list is used
        // unfiltered and unduplicated.
        var assemblyElements = ServiceLocator.Instance.GetService<IElementDescriptionService>().GetComponentElementDescriptions(componentType.ToString(),
          null, _aarShopCode);

        // Identifies elements by ElementId rather than PropertyName. The ids are "Elements" +
        // ElementId, and the selectors match on ElementId under the assembly's own component.
        foreach (ComponentElementViewModel element in assemblyElements)
        {
          if (element.HasLookups)
          {
            assemblyCore.Fields.Add(new FieldDefinition("Elements" + element.ElementId, element.DisplayName,
              componentType.ToString() + " " + element.DisplayName,
              "Assembly.Component.ComponentElements.FirstOrDefault(ElementId == \"" + element.ElementId + "\").Lookup.Name", typeof(string)));
          }
          else
          {
            assemblyCore.Fields.Add(new FieldDefinition("Elements" + element.ElementId, element.DisplayName,
              componentType.ToString() + " " + element.DisplayName,
              "Assembly.Component.ComponentElements.FirstOrDefault(ElementId == \"" + element.ElementId + "\").Value", typeof(string)));
          }
        }

        fdg.Add(assemblyCore);

        // The group list order, Demount, Component then Assembly, is the order GetField and
        // GetFieldSelector search.
        _availableFields.Add(componentType.Name, fdg);
      }
    }

    /// <summary>
    /// A null componentType reads the "ALL" key, which throws unless a component type with that
    /// Name was registered. The result is a deferred Union across all groups, so duplicate
    /// definitions are collapsed by FieldDefinition equality.
    /// </summary>
    public IEnumerable<FieldDefinition> GetDateFields(string componentType)
    {
      IEnumerable<FieldDefinition> filteredFDs = new List<FieldDefinition>();

      var fromArray = _availableFields[componentType ?? "ALL"];

      foreach (FieldDefinitionGroup fieldDef in fromArray)
      {
        filteredFDs = filteredFDs.Union(GetDateFields(fieldDef));
      }

      return filteredFDs;
    }

    protected IEnumerable<FieldDefinition> GetDateFields(FieldDefinitionGroup group)
    {
      // Counts a field as a date when its DataType is exactly DateTimeOffset, DateTime or either
      // nullable form. Fields typed as string are excluded even if they hold dates.
      IEnumerable<FieldDefinition> filteredFDs = group.Fields.OfType<FieldDefinition>().Where(fd => fd.DataType == typeof(DateTimeOffset)
      || fd.DataType == typeof(DateTimeOffset?) || fd.DataType == typeof(DateTime) || fd.DataType == typeof(DateTime?));

      // Recurses into nested groups, so date fields at any depth under the group are included.
      foreach (FieldDefinitionGroup subgroup in group.Fields.OfType<FieldDefinitionGroup>())
      {
        filteredFDs = filteredFDs.Union(GetDateFields(subgroup));
      }

      return filteredFDs;
    }

    /// <summary>
    /// Returns the cached list itself, so changes a caller makes to it or its groups alter the
    /// catalogue for later calls.
    /// </summary>
    public List<FieldDefinitionGroup> GetAvailableFields(string componentType)
    {
      var fromArray = _availableFields[componentType];

      return fromArray;
    }

    /// <summary>
    /// Searches the groups in order and returns the first definition that the group's FindField
    /// matches. Returns null when no group has the id.
    /// </summary>
    public FieldDefinition GetField(string id, string componentType)
    {
      var fromArray = _availableFields[componentType];

      foreach (var fieldDef in fromArray)
      {
        FieldDefinition fd = fieldDef.FindField(id);
        if (fd != null) return fd;
      }
      return null;
    }

    /// <summary>
    /// Uses the same search order as GetField but returns only the selector expression. Returns
    /// null when the id is not found.
    /// </summary>
    public string GetFieldSelector(string id, string componentType)
    {
      var fromArray = _availableFields[componentType];

      foreach (var fieldDef in fromArray)
      {
        FieldDefinition fd = fieldDef.FindField(id);
        if (fd != null) return fd.Selector;
      }
      return null;
    }

    public List<QueryResultViewModel> Query(string componentType, IEnumerable<Guid> keys, FieldDefinitionList selectedFieldDefinitions, string orderBy = null)
    {
      throw new NotImplementedException();
    }

    public List<QueryResultViewModel> Query(string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext, FieldDefinitionList selectedFieldDefinitions, string orderBy = null, int? index = null, int? count = null)
    {
      throw new NotImplementedException();
    }

    public List<QueryResultViewModel> Query(string shopCode, string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext, FieldDefinitionList selectedFields, string orderBy = null, int? index = null,
      int? count = null)
    {
      throw new NotImplementedException();
    }

    public Guid[] GetKeys(string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext, string orderBy = null, int? index = null, int? count = null)
    {
      throw new NotImplementedException();
    }

    public int Count(string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext)
    {
      throw new NotImplementedException();
    }

    public Dictionary<string, int> GroupCount(string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext, FieldDefinition groupBy, string dateGroupBy = null)
    {
      throw new NotImplementedException();
    }

    public List<QueryResultViewModel> Query(IEnumerable<Guid> keys, FieldDefinitionList selectedFieldDefinitions, string orderBy = null)
    {
      throw new NotImplementedException();
    }

    public List<QueryResultViewModel> Query(List<QueryPredicate> predicates, List<QueryParameter> parameters, FieldDefinitionList selectedFieldDefinitions, string orderBy = null)
    {
      throw new NotImplementedException();
    }

    public List<QueryResultViewModel> Query(List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext, FieldDefinitionList selectedFieldDefinitions, string orderBy = null)
    {
      throw new NotImplementedException();
    }

    public List<QueryResultViewModel> Query(List<QueryPredicate> predicates, List<QueryParameter> parameters, int index, int count, FieldDefinitionList selectedFieldDefinitions, string orderBy = null)
    {
      throw new NotImplementedException();
    }

    public List<QueryResultViewModel> Query(List<QueryPredicate> predicates, List<QueryParameter> parameters, int index, int count, SearchContext searchContext, FieldDefinitionList selectedFieldDefinitions, string orderBy = null)
    {
      throw new NotImplementedException();
    }

    public Guid[] GetKeys(List<QueryPredicate> predicates, List<QueryParameter> parameters, string orderBy = null)
    {
      throw new NotImplementedException();
    }

    public Guid[] GetKeys(List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext, string orderBy = null)
    {
      throw new NotImplementedException();
    }

    public Guid[] GetKeys(List<QueryPredicate> predicates, List<QueryParameter> parameters, int index, int count, SearchContext searchContext, string orderBy = null)
    {
      throw new NotImplementedException();
    }

    public int Count(List<QueryPredicate> predicates, List<QueryParameter> parameters)
    {
      throw new NotImplementedException();
    }

    public int Count(List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext)
    {
      throw new NotImplementedException();
    }

    /// <summary>
    /// A non-positive take returns an empty list without opening a database context.
    /// </summary>
    public IEnumerable<QueryResultViewModel> GetQueryResults(string componentType, IEnumerable<WhereCondition> whereConditions, IReadOnlyList<SelectField> fieldDefinitions, int skip, int take, string orderBySelector = "DemountDate DESC")
    {
      if (take <= 0)
        return new List<QueryResultViewModel>();

      // GetDemountResults fills a concrete list before returning, so all rows are read before this
      // using block disposes the context.
      using (var db = Database.getEntities())
      {
        // Limits demount rows to those whose assembly component has the requested type name, and
        // uses AssemblyId as each row's key. The default ordering puts the newest demounts first.
        return GetDemountResults(componentType, db.DemountDatas.Where(dm => dm.Assembly.Component.ComponentTypeName == componentType), "AssemblyId", whereConditions, fieldDefinitions, skip, take, orderBySelector);
      }
    }

    private IEnumerable<QueryResultViewModel> GetDemountResults<T>(string componentType, IQueryable<T> seed, string keySelector, IEnumerable<WhereCondition> whereConditions, IReadOnlyList<SelectField> fieldDefinitions, int skip, int take, string orderBy)
    {
      int numFields = 0;
      // Builds a Dynamic LINQ projection in which the field at position i is aliased Field{i}.
      // numFields increments as string.Join enumerates. With key AssemblyId and two fields, the
      // result is "new (AssemblyId as Id, <sel0> as Field0, <sel1> as Field1)". With no fields,
      // the comma is left out and the result is "new (AssemblyId as Id)".
      string selectString = string.Format("new ({0} as Id{1}{2})", keySelector, fieldDefinitions.Any() ? "," : string.Empty,
        string.Join(", ", fieldDefinitions.Select(f => string.Format("{0} as Field{1}", GetFieldSelector(f.Id, componentType), numFields++))));

      IQueryable<T> queryable = GetQueryable(seed, whereConditions.ToList());

      IQueryable<T> queryableSubset = queryable;

      // Ordering comes before Skip and Take, so each page is a stable slice of the filtered,
      // ordered rows.
      queryableSubset = queryableSubset.OrderBy(orderBy);
      // The lambda overloads of Skip and Take from System.Data.Entity send skip and take to the
      // database as parameters instead of constants.
      queryableSubset = queryableSubset.Skip(() => skip).Take(() => take);

      IQueryable select = queryableSubset.Select(selectString);

      // Row indexes are 1-based positions across all pages. With skip 20, the first returned row
      // gets Index 21.
      int index = skip + 1;

      List<QueryResultViewModel> resultList = new List<QueryResultViewModel>();

      foreach (object result in select)
      {
        Type type = result.GetType();

        // Reads the projected key by reflection. The as cast yields null if the projected Id is
        // not a Guid.
        Guid? rowKey = type.GetProperty("Id")
          .GetValue(result, null) as Guid?;

        List<Field> fields = new List<Field>();

        // Matches each selected field to its Field{i} property by position, which follows the
        // alias numbering in selectString. The result keeps the caller's Id, format string and
        // Hidden flag.
        for (int i = 0; i < fieldDefinitions.Count; i++)
        {
          object fieldValue = type.GetProperty(string.Format("Field{0}", i))
            .GetValue(result, null);

          fields.Add(new Field(fieldDefinitions[i].Id, fieldValue, fieldDefinitions[i].FormatString) { Hidden = fieldDefinitions[i].Hidden });
        }

        resultList.Add(new QueryResultViewModel(rowKey, fields) { Index = index++ });
      }

      return resultList;
    }

    /// <summary>
    /// Conditions are combined strictly left to right with no precedence. An And intersects with
    /// the result so far and an Or unions with it. For example, "A Or B And C" gives (A ∪ B) ∩ C.
    /// Each condition is applied to the unfiltered seed, not to the running result. No conditions
    /// leave the seed unfiltered.
    /// </summary>
    private IQueryable<T> GetQueryable<T>(IQueryable<T> seed, IList<WhereCondition> whereConditions)
    {
      IQueryable<T> queryable = seed;
      var firstCondition = whereConditions.FirstOrDefault();
      // The first condition's JoinType is not consulted, and it only seeds the running result. For
      // example, A, then And B, then Or C gives (A ∩ B) ∪ C.
      var firstQueryable = firstCondition == null ? queryable : queryable.Where(firstCondition.Selector, firstCondition.Parameters);

      foreach (var condition in whereConditions.Skip(1))
      {
        if (condition.JoinType == JoinType.And)
        {
          // Intersect and Union are set operations, so the combined query also removes duplicate
          // rows.
          firstQueryable = firstQueryable.Intersect(queryable.Where(condition.Selector, condition.Parameters));
        }
        else
        {
          firstQueryable = firstQueryable.Union(queryable.Where(condition.Selector, condition.Parameters));
        }
      }

      return firstQueryable;
    }
  }
}
