/*
 * Reads and saves component data: business rules come from the in-memory RuleStore, component
 * types from ComponentTypesStore, and recalls and components from an entity context that each
 * method opens with Database.getEntities and disposes when its using block ends. Searches driven
 * by WhereCondition lists go through GetQueryable, which folds the conditions into a single
 * IQueryable before Count, FindKeys or Find runs it. Most component lookups end in
 * CreateComponentViewModel, which maps the filtered Component query to view models. Several search
 * methods catch any exception, write it to the console and return null, so callers must handle
 * null as well as an empty result.
 */
using ALRATRA.Logging;
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reflection;
using BRIRAVIK.Data;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Common.ViewModels;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Tools.ConditionEvaluator;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// This class provides methods for accessing, maintaining, and reporting on component data.
    /// </summary>
    public partial class DbComponentService : IComponentService, ISearchService
    {
        /// <summary>
        /// Matches rules by exact type name and copies them to a list before projecting. Each
        /// ErrorCondition text is parsed with null as the component, unlike the overload taking a
        /// ComponentViewModel. An unknown type name gives an empty list.
        /// </summary>
        public IEnumerable<BusinessRule> GetBusinessRules(string componentTypeName)
        {
            List<ComponentBusinessRule> r = (from comp in RuleStore where comp.ComponentTypeName == componentTypeName select comp).ToList<ComponentBusinessRule>();
            return (from rule in r
                    select new BusinessRule
                    {
                        Id = rule.Id,
                        ComponentTypeName = rule.ComponentTypeName,
                        ErrorMessage = rule.ErrorMessage,
                        ErrorCondition = ConditionParser.Parse(null, rule.ErrorCondition)
                    }).ToList<BusinessRule>();
        }

        /// <summary>
        /// Same projection as the name overload, but over every rule in RuleStore; conditions are
        /// again parsed with a null component.
        /// </summary>
        public IEnumerable<BusinessRule> GetBusinessRules()
        {
            List<ComponentBusinessRule> r = ((from comp in RuleStore select comp).ToList<ComponentBusinessRule>());
            return (from rule in r
                    select new BusinessRule
                    {
                        Id = rule.Id,
                        ComponentTypeName = rule.ComponentTypeName,
                        ErrorMessage = rule.ErrorMessage,
                        ErrorCondition = ConditionParser.Parse(null, rule.ErrorCondition)
                    }).ToList<BusinessRule>();
        }

        /// <summary>
        /// Fetches at most one recall row only to see whether the query can run; the row itself is
        /// ignored. Only EntityCommandExecutionException, which Entity Framework raises when the
        /// SQL command fails, becomes false; any other exception propagates to the caller.
        /// </summary>
        public bool IsRecallsTableUpToDate()
        {
            using (var context = BRIRAVIK.Data.Database.getEntities())
            {
                try
                {
                    Recall r = context.Recalls.FirstOrDefault();
                    return true;
                }
                catch(System.Data.Entity.Core.EntityCommandExecutionException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// The first query projects every column, including Description. If it throws for any
        /// reason, the catch block runs the same filter again without Description, so those view
        /// models keep Description at its default value.
        /// </summary>
        public IEnumerable<RecallDefinitionViewModel> GetRecallDefinitions(string componentType)
        {
            using (var context = BRIRAVIK.Data.Database.getEntities())
            {
                try {
                    var resultViewModels = context.Recalls.Where(r => r.ComponentType == componentType)
                                                            .Select(r => new RecallDefinitionViewModel
                                                            {
                                                                Id = r.Id,
                                                                ComponentType = r.ComponentType,
                                                                Description = r.Description,
                                                                Reference = r.Reference,
                                                                ExpirationDate = r.ExpirationDate,
                                                                DateAdded = r.DateAdded,
                                                                AddedBy = r.AddedBy,
                                                                Criteria = r.Criteria
                                                            }).ToList();

                    return resultViewModels;
                }
                catch(Exception E) // Table may not exist!
                {
                        // Fallback projection without Description; an exception thrown here is not
                        // caught and propagates.
                        var resultViewModels = context.Recalls.Where(r => r.ComponentType == componentType)
                    .Select(r => new RecallDefinitionViewModel
                    {
                        Id = r.Id,
                        ComponentType = r.ComponentType,
                        Reference = r.Reference,
                        ExpirationDate = r.ExpirationDate,
                        DateAdded = r.DateAdded,
                        AddedBy = r.AddedBy,
                        Criteria = r.Criteria
                    }).ToList();

                        return resultViewModels;
                }
            }
        }

        /// <summary>
        /// Same two-step fallback as the filtered overload, but over all recalls regardless of
        /// component type.
        /// </summary>
        public IEnumerable<RecallDefinitionViewModel> GetRecallDefinitions()
        {
            using (var context = BRIRAVIK.Data.Database.getEntities())
            {
                try {
                    var resultViewModels = context.Recalls
                                                            .Select(r => new RecallDefinitionViewModel
                                                            {
                                                                Id = r.Id,
                                                                ComponentType = r.ComponentType,
                                                                Description = r.Description,
                                                                Reference = r.Reference,
                                                                ExpirationDate = r.ExpirationDate,
                                                                DateAdded = r.DateAdded,
                                                                AddedBy = r.AddedBy,
                                                                Criteria = r.Criteria
                                                            }).ToList();

                    return resultViewModels;
                }
                catch(Exception E) // Table may not exist!
                {
                        var resultViewModels = context.Recalls
                    .Select(r => new RecallDefinitionViewModel
                    {
                        Id = r.Id,
                        ComponentType = r.ComponentType,
                        Reference = r.Reference,
                        ExpirationDate = r.ExpirationDate,
                        DateAdded = r.DateAdded,
                        AddedBy = r.AddedBy,
                        Criteria = r.Criteria
                    }).ToList();

                        return resultViewModels;
                }
            }
        }

        /// <summary>
        /// Filters by the view model's ComponentType and passes the view model itself to
        /// ConditionParser.Parse, so each parsed condition is built with this component rather than
        /// null.
        /// </summary>
        public IEnumerable<BusinessRule> GetBusinessRules(ComponentViewModel componentViewModel)
        {
            List<ComponentBusinessRule> r = (from comp in RuleStore where comp.ComponentTypeName == componentViewModel.ComponentType select comp).ToList<ComponentBusinessRule>();
            return (from rule in r
                    select new BusinessRule
                    {
                        Id = rule.Id,
                        ComponentTypeName = rule.ComponentTypeName,
                        ErrorMessage = rule.ErrorMessage,
                        ErrorCondition = ConditionParser.Parse(componentViewModel, rule.ErrorCondition)
                    }).ToList<BusinessRule>();
        }

        /// <summary>
        /// Returns null when no stored type has exactly this name.
        /// </summary>
        public ComponentTypeViewModel GetComponentType(string componentTypeName)
        {
            return ComponentTypesStore.FirstOrDefault(ct => ct.Name == componentTypeName);
        }

        public IEnumerable<ComponentTypeViewModel> GetComponentTypes()
        {
            return ComponentTypesStore.ToList();
        }

        /// <summary>
        /// Runs in two passes. The first inserts or updates each type by Name and copies
        /// Description, IsMountable and ImageId. The first SaveChanges commits any new types, so
        /// the second pass can link assembly types to them. Existing assembly links are only ever
        /// added to, never removed.
        /// </summary>
        public void SaveComponentTypes(IEnumerable<ComponentTypeViewModel> componentTypes)
        {
            using (var context = BRIRAVIK.Data.Database.getEntities())
            {
                var dbTypes = context.ComponentTypes.ToList();

                foreach(var type in componentTypes)
                {
                    // Matching runs in memory against the list loaded above, so types added
                    // earlier in this loop are not in dbTypes.
                    var dbType = dbTypes.FirstOrDefault(t => t.Name == type.Name);
                    if (dbType == null)
                    {
                        dbType = new ComponentType() { Name = type.Name };
                        context.ComponentTypes.Add(dbType);
                    }

                    dbType.Description = type.Description;
                    dbType.IsMountable = type.IsMountable;
                    dbType.ImageId = type.ImageId;
                }

                context.SaveChanges();

                // Reloads the types with the AssemblyTypes navigation included, so the Any check
                // below sees the links already stored and the same link is not added twice.
                dbTypes = context.ComponentTypes.Include("AssemblyTypes").ToList();

                foreach (var type in componentTypes.Where(ct => ct.AssemblyTypes.Any()))
                {
                    var dbType = dbTypes.FirstOrDefault(ct => ct.Name == type.Name);
                    foreach (var assemblyType in type.AssemblyTypes)
                    {
                        // Assembly types are looked up by name among all component types: a name
                        // listed in AssemblyTypes refers to another component type.
                        if (!dbType.AssemblyTypes.Any(at => at.Name == assemblyType))
                            dbType.AssemblyTypes.Add(dbTypes.FirstOrDefault(at => at.Name == assemblyType));
                    }
                }

                context.SaveChanges();
            }

            // Clears the cached _componentTypes once the save has completed, so it no longer holds
            // the values from before the save.
            _componentTypes = null;
        }

        public IEnumerable<ComponentTypeViewModel> GetMountableComponentTypes()
        {
            return ComponentTypesStore.Where(ct => ct.IsMountable).ToList();
        }

        /// <summary>
        /// keyValue must be a Guid, because it is cast to one inside the query. Returns null when
        /// no component has that ID.
        /// </summary>
        public ComponentViewModel Find(object keyValue)
        {
            using (var context = BRIRAVIK.Data.Database.getEntities())
            {
                var query = context.Components.Where(c => c.ID == (Guid)keyValue);

                return CreateComponentViewModel(query).FirstOrDefault();
            }
        }

        /// <summary>
        /// ids.Contains is translated into a SQL IN list over the given IDs. The query is returned
        /// without a ToList call in this method.
        /// </summary>
        public IEnumerable<ComponentViewModel> Find(IEnumerable<Guid> ids)
        {
            using (var context = BRIRAVIK.Data.Database.getEntities())
            {
                var query = context.Components.Where(c => ids.Contains(c.ID));

                return CreateComponentViewModel(query);
            }
        }

        /// <summary>
        /// The id must exist: for an unknown id FirstOrDefault yields null, and reading
        /// ComponentType then throws NullReferenceException.
        /// </summary>
        public string GetComponentType(Guid id)
        {
            using (var context = BRIRAVIK.Data.Database.getEntities())
            {
                var query = context.Components.Where(c => c.ID == id);

                return CreateComponentViewModel(query).FirstOrDefault().ComponentType;
            }
        }

        /// <summary>
        /// Returns only the first component that matches the combined conditions. Null means either
        /// that nothing matched or that an exception was caught and printed.
        /// </summary>
        public ComponentViewModel Find(IEnumerable<WhereCondition> whereConditions)
        {
            using (var DBContext = BRIRAVIK.Data.Database.getEntities())
            {
                try
                {
                    IQueryable<Component> result = GetQueryable(DBContext.Components.AsQueryable(), whereConditions);
                    return CreateComponentViewModel(result).FirstOrDefault();
                }
                catch (Exception E)
                {
                    Console.WriteLine(E);
                    return null;
                }
            }
        }

        /// <summary>
        /// True when any assembly lists the component among its subcomponents. The first Any is
        /// implied by the second, which checks the component ID.
        /// </summary>
        public bool HasParent(Guid id)
        {
            using (var context = BRIRAVIK.Data.Database.getEntities())
            {
                IQueryable<Data.Assembly> assemblies = context.Assemblies.Where(c => c.AssemblySubcomponents.Any()
                                                                                        && c.AssemblySubcomponents.Any(s => s.ComponentID == id));

                return assemblies.Any();
            }
        }

        /// <summary>
        /// Matches assembly components that have at least one subcomponent. The search text can
        /// occur in the assembly's own CID or any of its WIP IDs, or in a subcomponent's CID or WIP
        /// IDs. Contains is translated to a SQL substring match, so searching for "12" also finds
        /// "A123".
        /// </summary>
        public IEnumerable<ComponentViewModel> FindAssemblies(string searchText)
        {
            using (var context = BRIRAVIK.Data.Database.getEntities())
            {
                try
                {
                    IQueryable<Component> result = context.Components.Where(c => c.Assembly.AssemblySubcomponents.Any() &&
                                                                                    (c.CID.Contains(searchText) || c.WipIds.Any(w => w.WipId.Contains(searchText)) ||
                                    c.Assembly.AssemblySubcomponents.Any(s => (s.Component.CID.Contains(searchText) || s.Component.WipIds.Any(sw => sw.WipId.Contains(searchText))))));

                    return CreateComponentViewModel(result).ToList();
                }
                catch (Exception E)
                {
                    Console.WriteLine(E);
                    return null;
                }
            
            }
        }

        /// <summary>
        /// Combines the conditions strictly left to right with no operator precedence, and the
        /// first condition's JoinType is ignored. For example, A, then B as InnerJoin, then C as
        /// another join type gives (A AND B) OR C, while A, B as a non-inner join, then C as
        /// InnerJoin gives (A OR B) AND C. An empty list returns the seed unfiltered.
        /// </summary>
        private IQueryable<T> GetQueryable<T>(IQueryable<T> seed, IEnumerable<WhereCondition> whereConditions)
        {
            var condition = whereConditions.FirstOrDefault();

            // Selector is a System.Linq.Dynamic.Core expression string whose placeholders are
            // filled from Parameters.
            var result = condition == null ? seed : seed.Where(condition.Selector, condition.Parameters);

            foreach (var workCondition in whereConditions.Skip(1))
            {
                if (workCondition.JoinType == JoinType.InnerJoin)
                {
                    // Each condition is applied to the full seed and then combined as a set, so
                    // Intersect acts as AND, Union acts as OR, and duplicate rows are removed.
                    result = result.Intersect(seed.Where(workCondition.Selector, workCondition.Parameters));
                }
                else // OR statement...
                {
                    result = result.Union(seed.Where(workCondition.Selector, workCondition.Parameters));
                }
            }

            return result;
        }

        /// <summary>
        /// Unlike FindKeys, this catches nothing, so an invalid selector string throws to the
        /// caller.
        /// </summary>
        public int Count(IEnumerable<WhereCondition> whereConditions)
        {
            using (var context = BRIRAVIK.Data.Database.getEntities())
            {
                IQueryable<Component> result = GetQueryable(context.Components.AsQueryable(), whereConditions);

                return result.Count();
            }
        }

        /// <summary>
        /// Returns only the IDs, materialized while the context is still open; null signals a
        /// caught exception.
        /// </summary>
        public IEnumerable<Guid> FindKeys(IEnumerable<WhereCondition> whereConditions)
        {
            using (var context = BRIRAVIK.Data.Database.getEntities())
            {
                try
                {
                    IQueryable<Component> result = GetQueryable(context.Components.AsQueryable(), whereConditions);

                    return result.Select(c => c.ID).ToList();
                }
                catch (Exception E)
                {
                    Console.WriteLine(E);
                    return null;
                }
            }
        }

        /// <summary>
        /// Treats the elements marked RequiredForUniqueness as an identity key and returns every
        /// stored component that shares all of them, newest LastModified first. It returns null
        /// rather than an empty list when there are no key elements or no matches.
        /// </summary>
        public List<ComponentViewModel> Find(IEnumerable<ComponentElementViewModel> elements)
        {
            using (var context = BRIRAVIK.Data.Database.getEntities())
            {
                try
                {
                    //Get the unique component elements
                    IEnumerable<ComponentElementViewModel> uniqueElements = elements.Where(elem => elem.RequiredForUniqueness);

                    // Without this check, Aggregate would return every component, since no filter
                    // would be applied.
                    if (!uniqueElements.Any())
                        return null;

                    //start with a queryable IQueryable of all the components, then determine the ids,  
                    IQueryable<Guid> ids = uniqueElements.Aggregate(context.Components.AsQueryable(),
                        (IQueryable<Component> current, ComponentElementViewModel componentElement) =>
                            current.Where(c => c.ComponentElements.Any(e => e.ElementID == componentElement.ElementId &&
                                                                   e.Value == componentElement.Value)))
                            .Select(c => c.ID);

                    // Any runs a query of its own, separate from the final fetch below.
                    if (!ids.Any())
                        return null;

                    // The ID subquery is not executed on its own; it is combined into this query
                    // and runs in the database when ToList is called.
                    IQueryable<Component> components = context.Components.Where(c => ids.Contains(c.ID));

                    return CreateComponentViewModel(components.OrderByDescending(c => c.LastModified)).ToList();
                }
                catch (Exception E)
                {
                    Console.WriteLine(E);
                    return null;
                }
            }
        }
        /// <summary>
        /// Walks from ComponentElements to their owning Component. The element's ElementID must
        /// equal elementId, and its Value only has to contain serialNumber as a substring, so
        /// partial serial numbers also match.
        /// </summary>
        public IEnumerable<ComponentViewModel> FindBySerialNumber(string AarShopcode, string componentType, string serialNumber, string elementId)
        {
            using (var context = BRIRAVIK.Data.Database.getEntities())
            {
                IQueryable<Component> result = context.ComponentElements.Where(e => e.ElementID == elementId && e.Value.Contains(serialNumber)).Select(c => c.Component);

                return CreateComponentViewModel(result).ToList();
                
            }
        }
    }
}
