/*
 * Reads assemblies, audit transactions and work orders from the entity context, and each public
 * method opens its own context from Database.getEntities and disposes it before returning. Count,
 * Find and FindKeys share GetQueryable, which folds a list of WhereCondition into one assembly
 * query. The two audit methods project transactions and their detail rows into view models, then
 * rewrite every change in memory: ids become account, configuration, disposition or location
 * names, misfit codes become enum names, and element ids become display names with lookup values
 * swapped for their names. The work-order methods project entities into WorkOrder view models that
 * carry a detail count and the highest detail sequence.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using BRIRAVIK.Data;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Common.ViewModels;
using BRIRAVIK.Services.ViewModels;
using Database = BRIRAVIK.Data.Database;
using AuditTransaction = BRIRAVIK.Services.ViewModels.AuditTransaction;
using WorkOrder = BRIRAVIK.Services.ViewModels.WorkOrder;

namespace BRIRAVIK.Services
{
    public partial class DbAssemblyService : IAssemblyService, ISearchService
    {
        /// <summary>
        /// Conditions are applied strictly left to right, with no precedence: for A, then B joined
        /// by Or, then C joined by And, the result is (A ∪ B) ∩ C. Each condition filters the
        /// unfiltered seed, not the running result, and the sets are combined with Intersect and
        /// Union, so duplicate rows collapse. Selector is a dynamic LINQ string and Parameters
        /// fills its placeholders.
        /// </summary>
        private IQueryable<T> GetQueryable<T>(IQueryable<T> seed, IList<WhereCondition> whereConditions)
        {
            IQueryable<T> baseQuery = seed;

            WhereCondition firstCondition = whereConditions.FirstOrDefault();

            // The first condition's join type is never read; it only seeds the query. An empty
            // condition list makes firstCondition null and leaves the seed unfiltered.
            IQueryable<T> resultQuery = firstCondition == null ? baseQuery : baseQuery.Where(firstCondition.Selector, firstCondition.Parameters);

            // The first condition is already in resultQuery, so only the rest are combined here.
            foreach (WhereCondition whereCondition in whereConditions.Skip(1))
            {
                if (whereCondition.JoinType == JoinType.And)
                {
                    // And keeps only rows that are both in the running result and matched by this
                    // condition.
                    resultQuery = resultQuery.Intersect(baseQuery.Where(whereCondition.Selector, whereCondition.Parameters));
                }
                else
                {
                    // Every join type other than And is treated as Or and adds the rows this
                    // condition matches.
                    resultQuery = resultQuery.Union(baseQuery.Where(whereCondition.Selector, whereCondition.Parameters));
                }
            }
            return resultQuery;
        }

        /// <summary>
        /// The conditions are copied to a list because GetQueryable reads the first one and then
        /// enumerates them again. The count runs in the database before the context is disposed.
        /// </summary>
        public int Count(IEnumerable<WhereCondition> whereConditions)
        {
            using (var db = Database.getEntities())
            {
                IQueryable<Assembly> query = GetQueryable(db.Assemblies.AsQueryable(), whereConditions.ToList());
                return query.Count();
            }
        }

        public AssemblyViewModel Find(IEnumerable<WhereCondition> whereConditions)
        {
            using (var db = Database.getEntities())
            {
                IQueryable<Assembly> query = GetQueryable(db.Assemblies.AsQueryable(),
                    whereConditions.ToList());
                // Returns the first built view model, or null when nothing matches; the
                // null-conditional also covers a null result from CreateAssemblyViewModel.
                return CreateAssemblyViewModel(query, false)?.FirstOrDefault();
            }
        }

        /// <summary>
        /// Looks up an assembly of the given component type whose component carries, for every
        /// element flagged RequiredForUniqueness, an element with the same ElementId and Value. Any
        /// exception while building or running the query makes the method return null.
        /// </summary>
        public AssemblyViewModel Find(string componentType, IEnumerable<ComponentElementViewModel> elements)
        {
            using (var db = Database.getEntities())
            {
                try
                {
                    // Each element marked as required for uniqueness adds another Where to the
                    // chain. With no such elements the query is every assembly of the component
                    // type.
                    var UniquenessElements = elements.Where(elem => elem.RequiredForUniqueness == true);
                    // Aggregate seeds with the component-type filter and adds one Where per
                    // uniqueness element. Example: elements (E1, "5") and (E2, "A") yield
                    // assemblies whose component has an element E1 with value "5" and also an
                    // element E2 with value "A".
                    IQueryable<Assembly> query = UniquenessElements.Aggregate(db.Assemblies.Where(a => a.Component.ComponentTypeName == componentType),
                        (current, elem) => current.Where(a => a.Component.ComponentTypeName == componentType && 
                                                              a.Component.ComponentElements.Any(ce =>
                                                                                                  ce.ElementID == elem.ElementId &&
                                                                                                  ce.Value == elem.Value)));
                    return CreateAssemblyViewModel(query, false).FirstOrDefault();
                }
                catch (Exception ex)
                {
                    // The exception is only written to the console, so a caller gets the same null
                    // for a failure as for no match.
                    System.Console.WriteLine(ex); // DEBUG
                    return null;
                }
            }
        }



        /// <summary>
        /// Returns the ComponentID of each assembly matching the conditions, combined as in
        /// GetQueryable. ToList runs the query while the context is still open.
        /// </summary>
        public IEnumerable<Guid> FindKeys(IEnumerable<WhereCondition> whereConditions)
        {
            using (var db = Database.getEntities())
            {
                IQueryable<Assembly> query = GetQueryable(db.Assemblies.AsQueryable(),
                    whereConditions.ToList());
                return query.Select(a => a.ComponentID).ToList();
            }
        }

        /// <summary>
        /// Returns transactions of type "Deleted" whose timestamp lies inside the window, both ends
        /// inclusive. A null bound, or DateTime.MinValue and DateTime.MaxValue, leaves that side
        /// open.
        /// </summary>
        public IEnumerable<AuditTransaction> GetAuditArchive(DateTime? startTime = null, DateTime? endTime = null)
        {
            using (var db = Database.getEntities())
            {
                // The DateTime extremes map straight to the DateTimeOffset extremes, because
                // converting them with a local offset can fall outside the DateTimeOffset range
                // and throw. Any other value is converted with the usual DateTime to
                // DateTimeOffset rules.
                var startDate = (startTime == null || startTime == DateTime.MinValue ? DateTimeOffset.MinValue : (DateTimeOffset) startTime.Value);
                var endDate = (endTime == null || endTime == DateTime.MaxValue ? DateTimeOffset.MaxValue : (DateTimeOffset) endTime.Value);
                // The projection nests each transaction's detail rows as Change objects, and the
                // outer ToList materializes everything before the in-memory rewriting below.
                var transactions = db.AuditTransactions.Where(x => x.TransactionType.ToString() == "Deleted" && startDate <= x.Timestamp && endDate >= x.Timestamp)
                    .Select(x => new AuditTransaction
                    {
                        ObjectId = x.ObjectID,
                        ObjectType = x.ObjectTypeName,
                        TimeStamp = x.Timestamp,
                        UserName = x.UserName,
                        TransactionType = x.TransactionType.ToString(),
                        Changes = x.AuditTransactionDetails.Select(d => new Change()
                        {
                            FieldName = d.FieldName,
                            NewValue = d.NewValue,
                            OldValue = d.OldValue
                        }).ToList()
                    }).ToList();

                // Collects the FieldName of every change, so that only element descriptions whose
                // ElementID matches a field are looked up.
                IEnumerable<string> elementIds = transactions.SelectMany(x => x.Changes).Select(c => c.FieldName);

                // elements stays a query rather than a list, so each lookup on it below goes back
                // to the still-open context.
                var elements = db.ElementDescriptions.Where(ed => elementIds.Contains(ed.ElementID));

                foreach (var t in transactions)
                {
                    // Iterating a copy lets the Subcomponent branch remove a change from t.Changes
                    // without breaking the loop.
                    foreach (var change in t.Changes.ToList())
                    {
                        // Account
                        try
                        {
                            // Account ids are stored as Guid text and are replaced on both sides
                            // with the account name.
                            if (change.FieldName == "AccountId")
                            {
                                change.NewValue = ServiceLocator.Instance.GetService<IAccountService>().GetAccountName(new Guid(change.NewValue));
                                change.OldValue = ServiceLocator.Instance.GetService<IAccountService>().GetAccountName(new Guid(change.OldValue));
                            }
                        }
                        catch (Exception){ continue; }

                        // Subcomponent
                        try
                        {
                            if (change.FieldName == "Subcomponent")
                            {
                                // A subcomponent change with only a new value is dropped from the
                                // transaction. Otherwise the field is renamed to the component
                                // type of the new value's id.
                                if (change.OldValue == null && change.NewValue != null)
                                {
                                    t.Changes.Remove(change);
                                }
                                else
                                {
                                    change.FieldName = ServiceLocator.Instance.GetService<IComponentService>().GetComponentType(new Guid(change.NewValue));
                                }
                            }
                        }
                        catch (Exception){ continue; }

                        // Misfit
                        try
                        {
                            if (change.FieldName == "Misfit")
                            {
                                // Misfit values are stored as integer text and become MisfitCode
                                // member names. Enum.GetName gives null for a number that has no
                                // member.
                                change.NewValue = Enum.GetName(typeof(MisfitCode), int.Parse(change.NewValue));
                                change.OldValue = Enum.GetName(typeof(MisfitCode), int.Parse(change.OldValue));
                            }
                        }
                        catch (Exception){ continue; }

                        //Configuration
                        try
                        {
                            if (change.FieldName == "AssemblyConfiguration")
                            {
                                // Configuration ids become configuration names, and a null side is
                                // left as it is.
                                if (change.NewValue != null)
                                    change.NewValue = ServiceLocator.Instance.GetService<IAssemblyConfigurationService>().Find(new Guid(change.NewValue)).Name.ToString();
                                if (change.OldValue != null)
                                    change.OldValue = ServiceLocator.Instance.GetService<IAssemblyConfigurationService>().Find(new Guid(change.OldValue)).Name.ToString();
                            }
                        }
                        catch (Exception){ continue; }

                        // This step and the location step are not inside a try, so an exception
                        // from GetDispositionValue or GetLocationValue leaves the method.
                        if (change.FieldName == "DispositionId")
                        {
                            change.NewValue = GetDispositionValue(change.NewValue);
                            change.OldValue = GetDispositionValue(change.OldValue);
                            change.FieldName = "Disposition";
                        }

                        // Locations
                        if (change.FieldName == "LocationId")
                        {
                            change.NewValue = change.NewValue == null ? null : GetLocationValue(change.NewValue);
                            change.OldValue = change.OldValue == null ? null : GetLocationValue(change.OldValue);
                            change.FieldName = "Location";
                        }

                        // A field that names an element description is shown under that element's
                        // DisplayName.
                        var element = elements.FirstOrDefault(e => e.ElementID == change.FieldName);
                        if (element != null)
                        {
                            change.FieldName = element.DisplayName;

                            //change enum ints to names
                            if (element.ElementLookups.Any())
                            {
                                // count stops the scan once both sides have been replaced.
                                // Example: NewValue "2" and OldValue "1" with lookups 1 → Open and
                                // 2 → Closed give NewValue "Closed" and OldValue "Open", count
                                // reaches 2 and the loop breaks.
                                int count = 0;
                                foreach (var lookup in element.ElementLookups)
                                {
                                    if (lookup.Value == change.NewValue)
                                    {
                                        change.NewValue = lookup.Name;
                                        count++;
                                    }
                                    if (lookup.Value == change.OldValue)
                                    {
                                        change.OldValue = lookup.Name;
                                        count++;
                                    }
                                    if (count >= 2)
                                        break;
                                }
                            }
                        }
                    }
                }
                return transactions.ToList();
            }
        }

        /// <summary>
        /// Returns every transaction for one object id, whatever its type. Unlike the archive, it
        /// guards each conversion against null values, takes the configuration field name from the
        /// configuration service, shows element fields under their resource-string text, and drops
        /// fractions of a second from timestamps.
        /// </summary>
        public IEnumerable<AuditTransaction> GetAuditHistory(Guid assemblyId)
        {
            using (var db = Database.getEntities())
            {
                var transactions = db.AuditTransactions.Where(x => x.ObjectID == assemblyId)
                    .Select(x => new AuditTransaction
                    {
                        ObjectId = x.ObjectID,
                        ObjectType = x.ObjectTypeName,
                        TimeStamp = x.Timestamp,
                        UserName = x.UserName,
                        TransactionType = x.TransactionType.ToString(),
                        Changes = x.AuditTransactionDetails.Select(d => new Change()
                        {
                            FieldName = d.FieldName,
                            NewValue = d.NewValue,
                            OldValue = d.OldValue
                        }).ToList()
                    }).ToList();

                IEnumerable<string> elementIds = transactions.SelectMany(x => x.Changes).Select(c => c.FieldName);

                var elements = db.ElementDescriptions.Where(ed => elementIds.Contains(ed.ElementID));

                // Loads the resource strings whose ResourceName equals the DisplayName of one of
                // the matched elements, so that element fields can be shown with that text.
                var resourceStringValues = db.ResourceStringValues.Where(rs => elements.Any(e => e.DisplayName == rs.ResourceName ));

                foreach (var t in transactions)
                {
                    // Subtracts the ticks past the last whole second. Example: with TicksPerSecond
                    // at 10,000,000, a timestamp of 12,345,678 ticks loses 2,345,678 ticks and
                    // becomes 10,000,000.
                    t.TimeStamp = t.TimeStamp.AddTicks(-1* (t.TimeStamp.Ticks % TimeSpan.TicksPerSecond));
                    foreach (var change in t.Changes.ToList())
                    {
                        // Account
                        try
                        {
                            if (change.FieldName == "AccountId")
                            {
                                change.NewValue = change.NewValue == null ? null : ServiceLocator.Instance.GetService<IAccountService>().GetAccountName(new Guid(change.NewValue));
                                change.OldValue = change.OldValue == null ? null : ServiceLocator.Instance.GetService<IAccountService>().GetAccountName(new Guid(change.OldValue));
                            }
                        }
                        catch (Exception) { continue; }

                        // Subcomponent
                        try
                        {
                            if (change.FieldName == "Subcomponent")
                            {
                                if (change.OldValue == null && change.NewValue != null)
                                {
                                    t.Changes.Remove(change);
                                }
                                else
                                {
                                    change.FieldName = ServiceLocator.Instance.GetService<IComponentService>().GetComponentType(new Guid(change.NewValue));
                                }
                            }
                        }
                        catch (Exception) { continue; }

                        // Misfit
                        try
                        {
                            if (change.FieldName == "Misfit")
                            {
                                change.NewValue = change.NewValue == null ? null : Enum.GetName(typeof(MisfitCode), int.Parse(change.NewValue));
                                change.OldValue = change.OldValue == null ? null : Enum.GetName(typeof(MisfitCode), int.Parse(change.OldValue));
                            }
                        }
                        catch (Exception) { continue; }

                        //Configuration
                        try
                        {
                            // The field name that marks a configuration change is asked from the
                            // configuration service for each change, not fixed in this method.
                            if (change.FieldName == ServiceLocator.Instance.GetService<IAssemblyConfigurationService>().GetAssemblyConfigurationType())
                            {
                                if(change.NewValue != null)
                                    change.NewValue = (change.NewValue == null) ? null : ServiceLocator.Instance.GetService<IAssemblyConfigurationService>().Find(new Guid(change.NewValue)).Name.ToString();
                                if (change.OldValue != null)
                                    change.OldValue = (change.OldValue == null) ? null : ServiceLocator.Instance.GetService<IAssemblyConfigurationService>().Find(new Guid(change.OldValue)).Name.ToString();
                            }
                        }
                        catch (Exception) { continue; }

                        if (change.FieldName == "DispositionId")
                        {
                            change.NewValue = (change.NewValue == null) ? null : GetDispositionValue(change.NewValue);
                            change.OldValue = (change.OldValue == null) ? null : GetDispositionValue(change.OldValue);
                            change.FieldName = "Disposition";
                        }

                        // Locations
                        if (change.FieldName == "LocationId")
                        {
                            change.NewValue = change.NewValue == null ? null : GetLocationValue(change.NewValue);
                            change.OldValue = change.OldValue == null ? null : GetLocationValue(change.OldValue);
                            change.FieldName = "Location";
                        }

                        var element = elements.FirstOrDefault(e => e.ElementID == change.FieldName);
                        if (element != null)
                        {
                            // The field is renamed to the Value of the resource string for the
                            // element's DisplayName, and becomes null when no such resource string
                            // exists.
                            change.FieldName = resourceStringValues.FirstOrDefault(r => r.ResourceName == element.DisplayName)?.Value;

                            //change enum ints to names
                            if (element.ElementLookups.Any())
                            {
                                int count = 0;
                                foreach (var lookup in element.ElementLookups)
                                {
                                    if (lookup.Value == change.NewValue)
                                    {
                                        change.NewValue = lookup.Name;
                                        count++;
                                    }
                                    if (lookup.Value == change.OldValue)
                                    {
                                        change.OldValue = lookup.Name;
                                        count++;
                                    }
                                    if (count >= 2)
                                        break;
                                }
                            }
                        }
                    }
                }
                return transactions.ToList();
            }
        }

        /// <summary>
        /// Returns work orders for one shop code, newest CreationDate first, and only active ones
        /// when onlyActive is set. skip and take apply only when they are positive, so null or zero
        /// for take means no limit.
        /// </summary>
        public IEnumerable<WorkOrder> GetWorkOrders(string aarShopCode, bool onlyActive = false, int? skip = 0, int? take = null)
        {
            using (var db = Database.getEntities())
            {
                var query = db.WorkOrders.Where(wo => wo.AarShopCode == aarShopCode && (!onlyActive || wo.Status == WorkOrderStatus.Active));
                // The ordering must come before Skip, because Entity Framework requires sorted
                // input to page and also needs it to make the page order stable.
                query = query.OrderByDescending(wo => wo.CreationDate);
                if (skip.HasValue && skip.Value > 0)
                {
                    // The lambda overloads let Entity Framework send skip and take to the database
                    // as query parameters.
                    query = query.Skip(() => skip.Value);
                }
                if (take.HasValue && take.Value > 0)
                {
                    query = query.Take(() => take.Value);
                }
                // LastSequence is 0 when there are no details, since Max has no value over an
                // empty set. Example: details with sequences 1, 3 and 7 give CurrentQuantity 3 and
                // LastSequence 7.
                return query.Select(wo => new WorkOrder
                {
                    Id = wo.Id,
                    AarShopCode = wo.AarShopCode,
                    Status = wo.Status,
                    AccountId = wo.AccountId,
                    AccountName = wo.Account.Name,
                    Description = wo.Description,
                    DesiredTotal = wo.DesiredTotal,
                    PartNumber = wo.PartNumber,
                    CurrentQuantity = wo.Details.Count,
                    LastSequence = (wo.Details.Any() == false) ? 0 : wo.Details.Max(wod => wod.Sequence),
                    StartDate = wo.StartDate,
                    DueDate = wo.DueDate,
                    EndDate = wo.EndDate
                }).ToList();
            }
        }

        /// <summary>
        /// Finds the work order by primary key and builds the same view model as GetWorkOrders.
        /// Account and Details are read before the context is disposed at the end of the using
        /// block.
        /// </summary>
        public WorkOrder GetWorkOrder(Guid key)
        {
            using (var db = Database.getEntities())
            {
                var workOrder = db.WorkOrders.Find(key);
                return new WorkOrder
                {
                    Id = workOrder.Id,
                    AarShopCode = workOrder.AarShopCode,
                    Status = workOrder.Status,
                    AccountId = workOrder.AccountId,
                    AccountName = workOrder.Account.Name,
                    Description = workOrder.Description,
                    DesiredTotal = workOrder.DesiredTotal,
                    PartNumber = workOrder.PartNumber,
                    CurrentQuantity = workOrder.Details.Count,
                    LastSequence = (workOrder.Details.Any() == false) ? 0 : workOrder.Details.Max(wod => wod.Sequence),
                    StartDate = workOrder.StartDate,
                    DueDate = workOrder.DueDate,
                    EndDate = workOrder.EndDate
                };
            }
        }
    }
}
