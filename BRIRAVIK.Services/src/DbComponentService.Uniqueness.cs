/*
 * Answers existence and uniqueness questions about components against the entity database: whether
 * a CID or WIP id is held by another component, whether mount or demount records exist, and which
 * stored component clashes with a candidate. Each method opens its own object from
 * Database.getEntities and disposes it before returning. Uniqueness checks run in a fixed order:
 * CID, then WIP ids, then, only for components without an Id, the elements flagged
 * RequiredForUniqueness. Inspection rows are turned into view models, and the business rule list
 * is read once and kept.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using ALRATRA.Logging;
using BRIRAVIK.Data;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Common.ViewModels;
using BRIRAVIK.Services.ViewModels;
using Database = BRIRAVIK.Data.Database;

namespace BRIRAVIK.Services
{
    public partial class DbComponentService : IComponentService, ISearchService
    {
        /// <summary>
        /// Projects each inspection and its element id/value pairs into anonymous objects and
        /// materializes them with ToList, then builds one view model per row. A null definition id
        /// becomes 0 through GetValueOrDefault.
        /// </summary>
        private IEnumerable<ComponentInspectionViewModel> CreateInspectionViewModel(IQueryable<ComponentInspection> source)
        {
            // The object opened here is never used inside the block; the query runs through
            // source, and the object is only disposed at the end.
            using (Database.getEntities())
            {
                /* go get it */
                var prelist = source.AsNoTracking()
                    .Select(i => new
                    {
                        i.AARShopCode,
                        i.MachineNumber,
                        i.UserName,
                        DefinitionId = i.ComponentInspectionDefinitionId,
                        DefinitionName = i.ComponentInspectionDefinition.Name,
                        ID = i.ID,
                        Timestamp = i.Timestamp,
                        i.Shift,
                        ComponentID = i.ComponentID,
                        Elements = i.ComponentInspectionElements.Select(e => new
                        {
                            e.ElementID,
                            e.Value
                        }).ToList()
                    })
                    .ToList();
                var lst = new List<ComponentInspectionViewModel>();

                foreach (var i in prelist)
                {
                    var cinsp = new ComponentInspectionViewModel(i.AARShopCode, i.MachineNumber, i.UserName, i.DefinitionId.GetValueOrDefault(), i.ComponentID)
                    {
                        Id = i.ID,
                        Timestamp = i.Timestamp,
                        Shift = i.Shift
                    };

                    // The loop walks the elements the view model constructor created, not the
                    // fetched ones, so fetched pairs with no matching view model element are
                    // dropped and unmatched view model elements get a null Value.
                    foreach (var elem in cinsp.Elements)
                    {
                        // If an inspection holds several rows for one element id, the first one
                        // returned wins.
                        var inspectionElement = i.Elements.FirstOrDefault(e => e.ElementID == elem.ElementId);
                        elem.Value = inspectionElement?.Value;
                    }
                    lst.Add(cinsp);
                }

                return lst;
            }
        }

        /// <summary>
        /// True when a component other than id holds wipId among its WIP ids; a null or empty wipId
        /// makes the predicate false for every row, so the result is false.
        /// </summary>
        public bool WipIdExists(Guid? id, string wipId)
        {
            using (var entities = Database.getEntities())
            {
                return entities.Components.Any(c => 
                    !string.IsNullOrEmpty(wipId) && 
                    c.ID != id && 
                    c.WipIds.Any(w => w.WipId == wipId));
            }
        }

        /// <summary>
        /// Returns one entry per input string, true when any ComponentWipIds row has that value,
        /// with no component excluded. For inputs A and B where only A is stored, the result is
        /// A=true, B=false. A repeated input makes ToDictionary throw.
        /// </summary>
        public Dictionary<string, bool> WipIdExists(IEnumerable<string> wipIds)
        {
            using (var entities = Database.getEntities())
            {
                var existing = entities.ComponentWipIds.Where(w => wipIds.Contains(w.WipId)).Select(w => w.WipId).ToList();

                var dict = wipIds.ToDictionary(k => k, v => existing.Contains(v));

                return dict;
            }
        }

        /// <summary>
        /// Same rule as the single WIP id check, applied to the CID column: false for a null or
        /// empty cid, otherwise true when another component carries it.
        /// </summary>
        public bool CidExists(Guid? id, string cid)
        {
            using (var entities = Database.getEntities())
            {
                return entities.Components.Any(c =>
                    !string.IsNullOrEmpty(cid) &&
                    c.ID != id &&
                    c.CID == cid);
            }
        }

        /// <summary>
        /// Mirrors the batch WIP id check for CIDs; repeated inputs also make ToDictionary throw
        /// here.
        /// </summary>
        public Dictionary<string, bool> CidExists(IEnumerable<string> cids)
        {
            using (var entities = Database.getEntities())
            {
                var existing = entities.Components.Where(c => cids.Contains(c.CID)).Select(c => c.CID).ToList();

                var dict = cids.ToDictionary(k => k, v => existing.Contains(v));

                return dict;
            }
        }

        /// <summary>
        /// True when at least one mount record exists for the component.
        /// </summary>
        public bool IsRemount(Guid componentId)
        {
            using (var entities = Database.getEntities())
            {
                return entities.MountDatas.Any(md => md.ComponentID == componentId);
            }
        }

        /// <summary>
        /// Returns the number of demount records rather than a flag. When the query fails the error
        /// is logged and 0 is returned, so a failure looks the same as having no demounts.
        /// </summary>
        public int? IsDemount(Guid componentId)
        {
            try
            {
                using (var entities = Database.getEntities())
                {
                    return entities.DemountDatas.Count(dm => dm.ComponentID == componentId);
                }
            }
            catch (Exception e)
            {
                Logger.LogError(string.Format("Unable to retrieve demount data for {0}", componentId), "IsDemount");
                Logger.LogException(e);
                return 0;
            }
        }

        #region Uniqueness Testing

        /// <summary>
        /// Returns the full view model, loaded through Find, of the first stored component that
        /// clashes with comp, or null when none does. After comp's own checks find nothing, an
        /// assembly's sub-components are checked one by one.
        /// </summary>
        public ComponentViewModel HasUniquenessConflicts(ComponentViewModel comp)
        {
            using (var entities = Database.getEntities())
            {
                /* get cid */
                var cidMatch = !string.IsNullOrEmpty(comp?.Cid) ? entities.Components.FirstOrDefault(c => !string.IsNullOrEmpty(c.CID) && c.CID == comp.Cid && c.ID != comp.Id) : null;
                if (cidMatch != null)
                    return Find(cidMatch.ID);

                /* check wsids */
                var wipIds = comp.WipIds.ToList();
                // A pending NewWipId is added so an id not yet saved is tested along with the
                // existing ones.
                if (!string.IsNullOrWhiteSpace(comp.NewWipId)) wipIds.Add(comp.NewWipId);
                var conflictingWipId = entities.ComponentWipIds.FirstOrDefault(w => wipIds.Contains(w.WipId) && w.ComponentId != comp.Id);
                if (conflictingWipId != null)
                    return Find(conflictingWipId.Component.ID);

                /* determine elements that need to match for uniqueness */
                if (comp.Id == null)
                {
                    // The element test only runs when at least one element is flagged and every
                    // flagged element has a value; a partly filled set skips it.
                    var criteria = comp.Elements.OfType<ComponentElementViewModel>().Where(e => e.RequiredForUniqueness).ToList();
                    if (criteria.Any() && criteria.All(e => !string.IsNullOrEmpty(e.Value)))
                    {
                        /* test that criteria */
                        try
                        {
                            // Aggregate chains one Where per criterion, so a match must satisfy
                            // all of them. For criteria E1=X and E2=Y the query keeps only
                            // components having element E1 with value X and element E2 with value
                            // Y.
                            var query = criteria.Aggregate(entities.Components.AsQueryable(),
                                                        (current, cond) =>
                                                        current.Where(c => c.ComponentElements.Any(ce => ce.ElementID == cond.ElementId && ce.Value != null && ce.Value == cond.Value)));

                            if (query.Any(c => c.ID != comp.Id))
                            {
                                /* conflict detected. return */
                                var conflicted = query.FirstOrDefault(c => c.ID != comp.Id);
                                return Find(conflicted?.ID);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failing element query is written to the console and treated as no
                            // conflict.
                            Console.WriteLine(ex);
                        }
                    }
                }
            }

            // Sub-components are checked after the context above is disposed, each recursive call
            // opening its own; the recursion only happens when the assembly itself had no
            // conflict.
            var asm = comp as AssemblyViewModel;
            if (asm != null)
            {
                foreach (var m in asm.SubComponents)
                {
                   // The first sub-component with a conflict reports it.
                   var conflict = HasUniquenessConflicts(m);
                   if (conflict != null) return conflict;
                }
            }
            return null;
        }

        /// <summary>
        /// Runs the same CID, WIP id and element checks but loads no conflicting component; details
        /// names the first kind found, "CID", "WIPID" or "ELEMENTS", and is null when false.
        /// Sub-components of an assembly are not checked here.
        /// </summary>
        public bool HasUniquenessConflicts(ComponentViewModel componentVm, out string details)
        {
            using (var entities = Database.getEntities())
            {
                  /* check cid */
                if (!string.IsNullOrEmpty(componentVm.Cid))
                {
                    if(entities.Components.Where(c=>c.CID != null ).Any(c => c.CID == componentVm.Cid && componentVm.Id != c.ID))
                    {
                        details = "CID";
                        return true;
                    }
                }

                /* check wsids */
                if (!string.IsNullOrEmpty(componentVm.NewWipId) || componentVm.WipIds.Any())
                {
                    // A clash is any WIP id row owned by another component whose value equals
                    // NewWipId or appears in WipIds.
                    if(entities.ComponentWipIds.Any(w => componentVm.Id != w.ComponentId && (w.WipId == componentVm.NewWipId || componentVm.WipIds.Contains(w.WipId))))
                    {
                        details = "WIPID";
                        return true;
                    }
                }

                /* determine elements that need to match for uniqueness */
                var criteria = componentVm.Elements.OfType<ComponentElementViewModel>().Where(e => e.RequiredForUniqueness).ToList();

                // As in the other overload, the element test is limited to unsaved components
                // whose flagged elements all have values.
                if (!componentVm.Id.HasValue && criteria.Any() && criteria.All(e => !string.IsNullOrEmpty(e.Value)))
                {
                    /* test that criteria */
                    try
                    {
                        var query = criteria.Aggregate(entities.Components.AsQueryable(),
                                                            (current, cond) =>
                                                            current.Where(c => c.ComponentElements.Any(ce => ce.ElementID == cond.ElementId && ce.Value != null && ce.Value == cond.Value)));

                        /* if items are found, there is a conflict */
                        if (query.Any(c => c.ID != componentVm.Id))
                        {
                            details = "ELEMENTS";
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing element query is written to the console and the method falls
                        // through to report no conflict.
                        Console.WriteLine(ex);
                    }
                }
            }

            details = null;
            return false;
        }

        #endregion

        #region Rule Store

        /// <summary>
        /// The first read loads every ComponentBusinessRules row into _ruleStore; later reads
        /// return that same list, so rules changed in the database afterwards are not seen by this
        /// instance.
        /// </summary>
        private IEnumerable<ComponentBusinessRule> RuleStore
        {
            get
            {
                if (_ruleStore == null)
                {
                    using (var entities = Database.getEntities())
                    {
                        _ruleStore = entities.ComponentBusinessRules.ToList();
                    }
                }
                return _ruleStore;
            }
        }

        #endregion
    }
}
