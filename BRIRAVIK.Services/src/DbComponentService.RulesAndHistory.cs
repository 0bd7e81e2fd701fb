/*
 * Reads and writes component reference data and history through a context from
 * Database.getEntities, which each method opens and disposes itself. Scrap reasons for a component
 * type come back ranked by how often scraps used them, and unused reasons follow in alphabetical
 * order. Disposition values, business rules and recalls are written back to the database, and each
 * of these write paths sets its matching field (_dispositionStore, _ruleStore or _recallStore) to
 * null. Incoming business rules are matched against existing ones by message and condition
 * expression, and the merge returns a text summary of what changed. A component's history merges
 * mount, demount and inspection records, as child and as assembly, into one time-ordered list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Forms;
using ALRATRA.Logging;
using Microsoft.Reporting.WinForms;
using RENBEVIA.Reports;
using BRIRAVIK.Data;
using BRIRAVIK.Security;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;


namespace BRIRAVIK.Services
{
    /// <summary>
    /// This class holds some common methods reusable across the application
    /// </summary>
    public partial class DbComponentService : IComponentService, ISearchService
    {
        /// <summary>
        /// Pairs a display name and element id with a lookup flag and a format string.
        /// </summary>
        private class Element
        {
            public string DisplayName { get; set; }
            public string ElementId { get; set; }
            public bool HasLookups { get; set; }
            public string FormatString { get; set; }
        }

        #region Scrap Reason

        
        /// <summary>
        /// Returns the list of scrap reasons ordered by their usages
        /// </summary>
        /// <param name="componentType"></param>
        /// <returns></returns>
        public List<ScrapReason> GetScrapReasonsOrderedByUsage(string componentType)
        {
            // Every reason for the type starts at SortOrder -1. Used reasons then take their rank
            // in the usage list, and the rest are numbered after the highest rank given. Example:
            // scraps used code 7 five times and code 3 twice, and the type also has the unused
            // reasons "Bent" and "Alpha". Codes 7 and 3 get 0 and 1, then "Alpha" gets 2 and
            // "Bent" gets 3.
            using (var ctx = Database.getEntities())
            {
                //Get the full list of scrap reasons for the current component
                var allReasons = ctx.ComponentScrapReasons.Where(s => s.ComponentTypeName == componentType).Select(s => new ScrapReason
                {
                    Code = (short?)s.ReasonCode,
                    ComponentType = s.ComponentTypeName,
                    Reason = s.Reason,
                    SortOrder = -1
                }).ToList();

                //Get the list of reasons that has been used
                var usedReasons = ctx.ComponentScraps
                    .Where(c => c.Component.ComponentTypeName == componentType)
                    .GroupBy(c => c.ReasonCode)
                    .Select(l => new { Value = l.Key, Count = l.Count() })
                    .OrderByDescending(l => l.Count)
                    .Select(l => l.Value)
                    .ToList();


                //Create a list of sorted compoennt
                short sortOrder = 0;
                // The rank is the reason's index in usedReasons, not a running count, so a used
                // code missing from allReasons leaves a gap in the numbers. sortOrder ends as the
                // last index assigned, which is the highest because usedReasons is walked in
                // order.
                foreach (var reason in usedReasons)
                {
                    ScrapReason r = allReasons.FirstOrDefault(l => l.Code == reason);
                    if (r != null)
                    {
                        r.SortOrder = (short?)usedReasons.IndexOf(reason);
                        sortOrder = r.SortOrder.GetValueOrDefault();
                    }
                }

                // OrderBy buffers its whole source before yielding, so changing SortOrder inside
                // the loop below does not change which items are visited. When no used reason
                // matched, sortOrder is still 0 and numbering starts at 1.
                var toBeOrdered = allReasons.Where(l => l.SortOrder == -1).OrderBy(l => l.Reason);
                foreach (var i in toBeOrdered)
                {
                    i.SortOrder = ++sortOrder;
                }

                // Sorting by the assigned numbers puts used reasons first by descending count,
                // then unused ones by name.
                return allReasons.OrderBy(l => l.SortOrder).ToList();
            }
        }

        #endregion

        #region Business Rule


        /// <summary>
        /// Update disposition
        /// </summary>
        /// <param name="dispositionViewModel"></param>
        public void SaveDisposition(ViewModels.ComponentDisposition dispositionViewModel)
        {
            // When no disposition matches both the type and the code, the method returns without
            // saving and leaves _dispositionStore as it was. Otherwise only Value changes.
            using (var ctx = Database.getEntities())
            {
                var d = ctx.ComponentDispositions.FirstOrDefault(a => a.ComponentTypeName == dispositionViewModel.ComponentType && (int)a.Disposition == (int?)dispositionViewModel.Code);

                if (d == null) return;
                d.Value = dispositionViewModel.Value;
                ctx.SaveChanges();
                _dispositionStore = null;
            }
        }

        /// <summary>
        /// Create new rules if they don't exist. Others update
        /// </summary>
        /// <param name="businessRules"></param>
        /// <returns></returns>
        public List<string> MergeBusinessRules(List<ViewModels.BusinessRule> businessRules)
        {
            // Set to null before GetBusinessRules is called below, and again after saving at the
            // end.
            _ruleStore = null;

            // A null input returns an empty summary without opening a context.
            if (businessRules == null)
                return new List<string>();

            List<ViewModels.BusinessRule> allBizRulesInMemory = new List<ViewModels.BusinessRule>();
            List<string> mergeSummaryList = new List<string>();

            using (var ctx = Database.getEntities())
            {
                var allBizRulesToInsertInDb = new List<ComponentBusinessRule>();

                //Get a list of all rules in memory
                allBizRulesInMemory = GetBusinessRules().ToList();

                // Taken together, the two checks below skip any incoming rule whose expression
                // already belongs to a known rule, whatever its message. Only rules with a new
                // expression reach the database lookups. The known list is not refreshed inside
                // the loop, so new rules in the same batch do not filter each other.
                foreach (var rule in businessRules)
                {
                    //Skip rules whose condition is already known
                    if (allBizRulesInMemory.FirstOrDefault(r =>
                        r.ErrorMessage != rule.ErrorMessage && 
                        r.ErrorCondition.Expression == rule.ErrorCondition.Expression) != null)
                    {
                        continue;
                    }

                    if (allBizRulesInMemory.FirstOrDefault(r =>
                        r.ErrorMessage == rule.ErrorMessage &&
                        r.ErrorCondition.Expression == rule.ErrorCondition.Expression) != null)
                    {
                        continue;
                    }
                    

                    // Both lookups search for stored rules with the same message but a different
                    // condition; such a rule is the one to update. They query the database, so
                    // rules queued in allBizRulesToInsertInDb earlier in this loop are not seen
                    // before AddRange and SaveChanges.
                    var ruleQuery = ctx.ComponentBusinessRules
                        .Where(r => r.ErrorMessage == rule.ErrorMessage &&
                                    r.ErrorCondition != rule.ErrorCondition.Expression);

                    var firstRuleToBeUpdated = ctx.ComponentBusinessRules
                        .FirstOrDefault(r => r.ErrorMessage == rule.ErrorMessage &&
                                             r.ErrorCondition != rule.ErrorCondition.Expression);

                    // With several candidates, only the bearing-rule message is resolved. It picks
                    // the stored rule that contains the same bearing token as the incoming
                    // expression, testing $BEARING[2] before $BEARING[1]. Any other message is
                    // reported as an error at the top of the summary, and no stored rule is
                    // changed.
                    if (ruleQuery != null && ruleQuery.Count() > 1)
                    {
                        if (rule.ErrorMessage.Contains("Non-Fitted Axles require a UBR Bearing"))
                        {
                            var bearingPosition = (rule.ErrorCondition.Expression.Contains("$BEARING[2]") ? "$BEARING[2]" :
                                rule.ErrorCondition.Expression.Contains("$BEARING[1]") ? "$BEARING[1]" : null);

                            firstRuleToBeUpdated = ctx.ComponentBusinessRules
                                .FirstOrDefault(r => r.ErrorMessage == rule.ErrorMessage &&
                                                     r.ErrorCondition.Contains(bearingPosition) &&
                                                     r.ErrorCondition != rule.ErrorCondition.Expression);
                        }
                        else
                        {
                            mergeSummaryList.Insert(0, "Error - Detected Multiple Rules for: " + rule.ErrorMessage + Environment.NewLine + "Update Rules to be unique if you wish to use this tool.");
                            continue;
                        }
                    }

                    // Additions go to the front of the summary and updates to the end. Example:
                    // processing A (added), B (updated) and C (added) yields "Added - C", "Added -
                    // A", "Updated - B".
                    if (firstRuleToBeUpdated == null)
                    {
                        allBizRulesToInsertInDb.Add(new ComponentBusinessRule
                        {
                            ComponentTypeName = rule.ComponentTypeName,
                            ErrorMessage = rule.ErrorMessage,
                            ErrorCondition = rule.ErrorCondition?.Expression
                        });

                        mergeSummaryList.Insert(0, "Added - " + rule.ErrorMessage);
                    }
                    else
                    {
                        firstRuleToBeUpdated.ErrorCondition = rule.ErrorCondition?.Expression;
                        mergeSummaryList.Add("Updated - " + rule.ErrorMessage);
                    }
                }

                // Queued inserts and changes to tracked rules are written in one SaveChanges call
                // after the loop.
                ctx.ComponentBusinessRules.AddRange(allBizRulesToInsertInDb);
                ctx.SaveChanges();
            }
            
            _ruleStore = null;
            return mergeSummaryList;
        }

        /// <summary>
        /// Update Recalls or Intsert into Recall table if records not exist.
        /// </summary>
        /// <param name="recallsList"></param>
        /// <returns></returns>
        public int MergeRecalls(List<RecallDefinitionViewModel> recallsList)
        {
            // Set to null even when the input is null.
            _recallStore = null;

            if (recallsList == null)
                return 0;

            try
            {
                using (var ctx = Database.getEntities())
                {
                    foreach (var recallVm in recallsList)
                    {
                        // Matching compares Criteria trimmed and ignoring case. A new row takes
                        // the incoming Criteria and ComponentType as given, while a matched row
                        // keeps its own values.
                        var recall = ctx.Recalls.FirstOrDefault(r => r.Criteria.Trim().Equals(recallVm.Criteria.Trim(), StringComparison.InvariantCultureIgnoreCase));

                        if (recall == null)
                        {
                            recall = new Data.Recall
                            {
                                ComponentType = recallVm.ComponentType,
                                Criteria = recallVm.Criteria
                            };

                            ctx.Recalls.Add(recall);
                        }

                        // These fields are set on both new and matched rows, so updating a recall
                        // also replaces AddedBy and DateAdded with the current user and time.
                        recall.AddedBy = CurrentUser.Username;
                        recall.DateAdded = DateTime.Now;
                        recall.ExpirationDate = recallVm.ExpirationDate;
                        recall.Reference = recallVm.Reference;

                        // Saving once per item commits earlier items even if a later one fails. It
                        // also lets a later item with the same criteria in the same list find and
                        // update the row just saved.
                        ctx.SaveChanges();
                    }

                    // The count is the number of input items, including those that updated an
                    // existing recall.
                    return recallsList.Count();
                }
            }
            catch (System.Data.Entity.Core.EntityCommandExecutionException)
            {
                // Only EntityCommandExecutionException is turned into a general Exception with a
                // database-version message; other exceptions pass through unchanged.
                Logger.LogInfo("Column Description in Table Recalls does not exist.");
                throw new Exception("Database version needs to be updated to use this feature");
            }
        }

        #endregion

        /// <summary>
        /// Returns the complete history of a component
        /// </summary>
        /// <param name="componentId"></param>
        /// <returns></returns>
        public List<ComponentHistoryItem> GetCompleteHistory(Guid? componentId)
        {
            // Each of the seven queries is materialized with ToList before the lists are combined,
            // so the merge and sort below run in memory.
            using (var ctx = Database.getEntities())
            {
                // Rows where the component is the child report the assembly as parent. The next
                // query, where the component is the assembly, reports the child instead.
                var demountHistory =
                    ctx.DemountDatas
                    .Where(dm => dm.ComponentID == componentId)
                    .Select(dm => new ComponentHistoryItem
                    {
                        Timestamp = dm.DemountDate,
                        TransactionType = "demounted",
                        TransactionId = dm.Id,
                        ParentId = dm.AssemblyID,
                        ParentType = dm.Assembly.Component.ComponentTypeName,
                        Name = dm.Assembly.Component.ComponentType.Description,
                        Station = dm.Machine.MachineName,
                        Username = dm.Operator
                    })
                    .ToList();


                var demountAssemblyHistory =
                    ctx.DemountDatas
                    .Where(dm => dm.AssemblyID == componentId)
                    .Select(dm => new ComponentHistoryItem
                    {
                        Timestamp = dm.DemountDate,
                        TransactionType = "demounted",
                        TransactionId = dm.Id,
                        ChildId = dm.ComponentID,
                        ChildType = dm.Component.ComponentTypeName,
                        Name = dm.Component.ComponentType.Description,
                        Station = dm.Machine.MachineName,
                        Username = dm.Operator
                    })
                    .ToList();


                var mountHistory =
                    ctx.MountDatas
                    .Where(md => md.ComponentID == componentId)
                    .Select(md => new ComponentHistoryItem
                    {
                        Timestamp = md.MountTimeStamp,
                        TransactionType = "mounted",
                        TransactionId = md.Id,
                        ParentId = md.AssemblyID,
                        ParentType = md.Assembly.Component.ComponentTypeName,
                        Name = md.Assembly.Component.ComponentType.Description,
                        Station = md.Machine.MachineName,
                        Username = md.Operator
                    })
                    .ToList();


                var mountAssemblyHistory =
                    ctx.MountDatas
                    .Where(md => md.AssemblyID == componentId)
                    .Select(md => new ComponentHistoryItem
                    {
                        Timestamp = md.MountTimeStamp,
                        TransactionType = "mounted",
                        TransactionId = md.Id,
                        ChildId = md.ComponentID,
                        ChildType = md.Component.ComponentTypeName,
                        Name = md.Component.ComponentType.Description,
                        Station = md.Machine.MachineName,
                        Username = md.Operator
                    })
                    .ToList();


                // Only inspections not linked to any assembly sub-inspection count as standalone
                // here. Linked ones appear through the assembly inspection query below, which
                // carries the parent assembly.
                var singleInspectionHistory =
                    ctx.ComponentInspections.Where(ci => 
                        ci.ComponentID == componentId &&
                        ci.AssemblyInspectionSubInspections.Any() == false)
                    .Select(ci => new ComponentHistoryItem
                    {
                        Timestamp = ci.Timestamp,
                        TransactionType = "inspected",
                        TransactionId = ci.ID,
                        Station = ci.ComponentInspectionDefinition.Name,
                        Username = ci.UserName
                    })
                    .ToList();


                var assemblyInspectionAsSingleInspectionHistory =
                    ctx.AssemblyInspections
                    .Where(ai => ai.AssemblyInspectionSubInspections
                        .Any(sub => sub.ComponentInspection.ComponentID == componentId))
                    .Select(ai => new ComponentHistoryItem
                    {
                        Timestamp = ai.Timestamp,
                        TransactionType = "inspected",
                        TransactionId = ai.Id,
                        ParentId = ai.AssemblyId,
                        ParentType = ai.Assembly.Component.ComponentTypeName,
                        Name = ai.Assembly.Component.ComponentType.Description,
                        Station = ai.AssemblyInspectionDefinition.Name,
                        Username = ai.UserName
                    })
                    .ToList();


                // When the component is itself the assembly, its assembly inspections carry
                // neither parent nor child fields.
                var assemblyInspectionHistory =
                    ctx.AssemblyInspections
                    .Where(ai => ai.AssemblyId == componentId)
                    .Select(ai => new ComponentHistoryItem
                    {
                        Timestamp = ai.Timestamp,
                        TransactionType = "inspected",
                        TransactionId = ai.Id,
                        Station = ai.AssemblyInspectionDefinition.Name,
                        Username = ai.UserName
                    })
                    .ToList();


                // Union drops only items that ComponentHistoryItem's equality treats as the same.
                // OrderBy is stable, so items with equal timestamps keep this Union order:
                // demounts, then mounts, then inspections.
                IEnumerable<ComponentHistoryItem> history =
                    demountHistory.Union(demountAssemblyHistory)
                        .Union(mountAssemblyHistory)
                        .Union(mountHistory)
                        .Union(singleInspectionHistory)
                        .Union(assemblyInspectionHistory)
                        .Union(assemblyInspectionAsSingleInspectionHistory);

                // Oldest entries come first.
                return history.OrderBy(r => r.Timestamp).ToList();
            }
        }
    }
}
