/*
 * Saves and deletes the definition data for component types: business rules, recalls, the types
 * themselves with their sub-types and dispositions, and scrap reasons. Each public method opens
 * its own context from Database.getEntities(), finds the target row by its natural key (type name,
 * Id, or type name plus reason code), updates it or adds a new one, and commits with a single
 * SaveChanges. After a successful commit it sets one shared field (_ruleStore, _recallStore,
 * _componentTypes or _scrapReasonStore) back to null. The two recall methods also catch
 * EntityCommandExecutionException and run the same change as plain parameterized SQL over a new
 * SqlConnection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Data;
using System.Diagnostics;
using ALRATRA.Logging;
using System.Data.SqlClient;
using ComponentDisposition = BRIRAVIK.Data.ComponentDisposition;
using Z.EntityFramework.Extensions;
using System.Data.Entity;
using RENBEVIA.Reports;
using Database = BRIRAVIK.Data.Database;

namespace BRIRAVIK.Services
{
    public partial class DbComponentService : IComponentService, ISearchService
    {
        public void SaveBusinessRules(string componentType, BRIRAVIK.Services.ViewModels.BusinessRule ruleViewModel)
        {
            // Upserts one business rule under the named component type. If no type has that name,
            // nothing is added or changed, but SaveChanges still runs and _ruleStore is still
            // reset.
            using (LORRANIA6Entities lorrania6Entities = Database.getEntities())
            {
                ComponentType componentDb = lorrania6Entities.ComponentTypes.FirstOrDefault(c => c.Name == componentType);
                if (componentDb != null)
                {
                    // A rule without an Id skips the lookup and is always inserted as a new row;
                    // one with an Id that matches no row is inserted too.
                    ComponentBusinessRule componentBusinessRuleDb = ruleViewModel?.Id == null
                        ? null
                        : lorrania6Entities.ComponentBusinessRules.FirstOrDefault(b => b.Id == ruleViewModel.Id);

                    if (componentBusinessRuleDb == null)
                    {
                        // The new rule is linked through the ComponentType navigation property to
                        // the entity just loaded, so the relationship is set when the row is
                        // saved.
                        componentBusinessRuleDb = new ComponentBusinessRule
                        {
                            ComponentTypeName = ruleViewModel.ComponentTypeName,
                            ErrorCondition = ruleViewModel.ErrorCondition?.Expression,
                            ErrorMessage = ruleViewModel.ErrorMessage,
                            ComponentType = componentDb
                        };
                        lorrania6Entities.ComponentBusinessRules.Add(componentBusinessRuleDb);
                    }
                    else
                    {
                        // On update only these three columns are overwritten; the rule's
                        // ComponentType link is left as it is, even when componentType names a
                        // different type.
                        componentBusinessRuleDb.ComponentTypeName = ruleViewModel.ComponentTypeName;
                        componentBusinessRuleDb.ErrorCondition = ruleViewModel.ErrorCondition?.Expression;
                        componentBusinessRuleDb.ErrorMessage = ruleViewModel.ErrorMessage;
                    }
                }
                lorrania6Entities.SaveChanges();
                // Reached only when SaveChanges did not throw, so _ruleStore is left as it is when
                // the save fails.
                _ruleStore = null;
            }
        }

        /// <summary>
        /// Removes a recall for some component type;
        /// </summary>
        /// <param name="recallViewModel"></param>
        public void RemoveRecall(RecallDefinitionViewModel recallViewModel)
        {
            // Deletes the recall whose Id matches the view model, or returns without any change
            // when no row matches.
            using (LORRANIA6Entities lorrania6Entities = Database.getEntities())
            {
                try
                {
                    Recall recallDb = lorrania6Entities.Recalls.FirstOrDefault(b => b.Id == recallViewModel.Id);
                    if (recallDb == null) return;
                    lorrania6Entities.Recalls.Remove(recallDb);
                    lorrania6Entities.SaveChanges();
                    _recallStore = null;
                }
                catch (System.Data.Entity.Core.EntityCommandExecutionException)
                {
                    //Throws an exception because the DB is out of date. When the DB is updated
                    //This code can go away because the above code will work then.
                    Logger.LogInfo("Column Description in Table Recalls does not exist.");
                    try
                    {
                        // Fallback delete by Id, run on a separate connection because the EF query
                        // itself failed.
                        var sql = "Delete From Recalls Where Id=@Id";
                        using (SqlConnection connection = new SqlConnection(Database.sqlConnectionString))
                        {
                            using (SqlCommand command = new SqlCommand(sql, connection))
                            {
                                // A null Id is sent as 0, so the DELETE removes only a row whose
                                // Id is 0.
                                command.Parameters.AddWithValue("@Id", recallViewModel.Id ?? 0);

                                connection.Open();
                                int rowsAffected = command.ExecuteNonQuery();                                
                                connection.Close();

                            }
                        }
                        // Reset only if the raw delete did not throw; a failure is logged below
                        // and not rethrown, so the caller sees no error.
                        _recallStore = null;
                    }
                    catch (Exception exc)
                    {
                        Logger.LogException(exc);
                    }
                }
            }
        }

        /// <summary>
        /// Adds/Saves a recall for some component type.
        /// </summary>
        /// <param name="componentType"></param>
        /// <param name="recallViewModel"></param>
        public void SaveRecalls(string componentType, RecallDefinitionViewModel recallViewModel)
        {
            // Upserts a recall. As with business rules, an unknown component type means nothing is
            // written, though SaveChanges and the _recallStore reset still happen.
            using (LORRANIA6Entities lorrania6Entities = Database.getEntities())
            {
                ComponentType componentDb = lorrania6Entities.ComponentTypes.FirstOrDefault(c => c.Name == componentType);
                try
                {
                    if (componentDb != null)
                    {
                        // The lookup uses recallViewModel.Id, so a recall with a null or unmatched
                        // Id becomes a new row.
                        Recall recallDb = lorrania6Entities.Recalls.FirstOrDefault(b => b.Id == recallViewModel.Id);

                        if (recallDb == null)
                        {
                            // The ComponentType value stored on the recall comes from the view
                            // model, not from the componentType argument that was only used for
                            // the existence check.
                            recallDb = new Recall()
                            {
                                ComponentType = recallViewModel.ComponentType,
                                AddedBy = recallViewModel.AddedBy,
                                Description = recallViewModel.Description,
                                Criteria = recallViewModel.Criteria,
                                DateAdded = recallViewModel.DateAdded,
                                ExpirationDate = recallViewModel.ExpirationDate,
                                Reference = recallViewModel.Reference
                            };
                            lorrania6Entities.Recalls.Add(recallDb);
                        }
                        else
                        {
                            recallDb.ComponentType = recallViewModel.ComponentType;
                            recallDb.AddedBy = recallViewModel.AddedBy;
                            recallDb.Description = recallViewModel.Description;
                            recallDb.Criteria = recallViewModel.Criteria;
                            recallDb.DateAdded = recallViewModel.DateAdded;
                            recallDb.ExpirationDate = recallViewModel.ExpirationDate;
                            recallDb.Reference = recallViewModel.Reference;
                        }
                    }
                    lorrania6Entities.SaveChanges();
                    _recallStore = null;
                }
                catch (System.Data.Entity.Core.EntityCommandExecutionException)
                {
                    //Throws an exception because the DB is out of date. When the DB is updated
                    //This code can go away because the above code will work then.
                    Logger.LogInfo("Column Description in Table Recalls does not exist.");
                    try
                    {                        
                        // One batch both updates and inserts: the UPDATE matches on Id, and when
                        // @@ROWCOUNT is below 1 the INSERT adds a new row instead. For example, a
                        // view model with a null Id sends @Id as 0, so the UPDATE changes no row
                        // and the recall is inserted. Description is not among the columns this
                        // statement writes.
                        var sql = "UPDATE Recalls SET ComponentType=@ComponentType, " +
                            "AddedBy=@AddedBy, Criteria=@Criteria, DateAdded=@DateAdded, " +
                            "ExpirationDate=@ExpirationDate, Reference=@Reference " +
                            "WHERE Id=@Id IF @@ROWCOUNT < 1 BEGIN INSERT INTO [Recalls]([ComponentType],[Reference],[ExpirationDate],[DateAdded],[AddedBy],[Criteria]) " +
                            "VALUES (@ComponentType,@Reference,@ExpirationDate, @DateAdded, @AddedBy,@Criteria) END";
                        using (SqlConnection connection = new SqlConnection(Database.sqlConnectionString))
                        {
                            using (SqlCommand command = new SqlCommand(sql, connection))
                            {
                                // Same null-to-0 mapping as in RemoveRecall, which lets the INSERT
                                // branch handle recalls without an Id.
                                command.Parameters.AddWithValue("@Id", recallViewModel.Id ?? 0);
                                command.Parameters.AddWithValue("@ComponentType", recallViewModel.ComponentType);
                                // AddWithValue cannot take a C# null, so optional values are
                                // turned into DBNull.Value to send SQL NULL.
                                command.Parameters.AddWithValue("@Reference", (object)recallViewModel.Reference ?? DBNull.Value);
                                // The dates are sent as strings in the sortable "s" format
                                // (yyyy-MM-ddTHH:mm:ss), and a missing expiration date becomes
                                // DBNull.Value.
                                command.Parameters.AddWithValue("@ExpirationDate", (object)(recallViewModel.ExpirationDate.HasValue? recallViewModel.ExpirationDate.Value.ToString("s"): null)??DBNull.Value);
                                // DateAdded is not nullable here, so it is always sent as a
                                // formatted string.
                                command.Parameters.AddWithValue("@DateAdded", recallViewModel.DateAdded.ToString("s"));
                                command.Parameters.AddWithValue("@AddedBy", (object)recallViewModel.AddedBy ?? DBNull.Value);
                                command.Parameters.AddWithValue("@Criteria", (object)recallViewModel.Criteria ?? DBNull.Value);

                                connection.Open();
                                int rowsAffected = command.ExecuteNonQuery();                                
                                connection.Close();

                            }
                        }
                        // Like RemoveRecall, this is reset only after the raw SQL ran without
                        // throwing; any exception is logged and swallowed.
                        _recallStore = null;
                    }
                    catch (Exception exc)
                    {
                        Logger.LogException(exc);
                    }
                }
            }
        }

        /// <summary>
        /// Creates or updates a component type found by name, then syncs its sub-type links with
        /// the view model's list of names and stores the image Id.
        /// </summary>
        public void SaveComponentType(ComponentTypeViewModel componentViewModel, int? imageId)
        {
            using (LORRANIA6Entities lorrania6Entities = Database.getEntities())
            {               
                var componentDb = lorrania6Entities.ComponentTypes.FirstOrDefault(c => c.Name == componentViewModel.Name);

                // The four default dispositions are added only when the type is created; an
                // existing type keeps the dispositions it already has.
                if (componentDb == null)
                {
                    componentDb = new ComponentType();
                    componentDb.Name = componentViewModel.Name;
                    lorrania6Entities.ComponentTypes.Add(componentDb);

                    // Disposition codes are fixed: -1 Scrap, 0 Good, 1 In Process, 2 Hold.
                    componentDb.ComponentDispositions.Add(new ComponentDisposition()
                    {
                        ComponentTypeName = componentViewModel.Name,
                        Disposition = -1,
                        Value = "Scrap"
                    });

                    componentDb.ComponentDispositions.Add(new ComponentDisposition()
                    {
                        ComponentTypeName = componentViewModel.Name,
                        Disposition = 0,
                        Value = "Good"
                    });

                    componentDb.ComponentDispositions.Add(new ComponentDisposition()
                    {
                        ComponentTypeName = componentViewModel.Name,
                        Disposition = 1,
                        Value = "In Process"
                    });

                    componentDb.ComponentDispositions.Add(new ComponentDisposition()
                    {
                        ComponentTypeName = componentViewModel.Name,
                        Disposition = 2,
                        Value = "Hold"
                    });
                }

                // These fields and ImageId below are overwritten on every save, whether the type
                // is new or existing.
                componentDb.Description = componentViewModel.Description;
                componentDb.IsMountable = componentViewModel.IsMountable;


                // ToList takes a snapshot first, because removing items from SubComponentTypes
                // while the query still enumerates it would throw InvalidOperationException.
                foreach (var ctdb in componentDb.SubComponentTypes.Where(ct => !componentViewModel.SubComponentTypes.Contains(ct.Name)).ToList())
                {
                    componentDb.SubComponentTypes.Remove(ctdb);
                }
                // Adds each listed name that is not yet linked, loading that type by name. For
                // example, stored sub-types {A, B} and view-model list {B, C} remove A here and
                // add C.
                foreach (string subType in componentViewModel.SubComponentTypes.Where(sub => !componentDb.SubComponentTypes.Any(csub => sub == csub.Name)).ToList())
                {
                    var subComponentType = lorrania6Entities.ComponentTypes.FirstOrDefault(ct => ct.Name == subType);
                    componentDb.SubComponentTypes.Add(subComponentType);
                }
                // A null imageId clears any stored image reference.
                componentDb.ImageId = imageId;
                lorrania6Entities.SaveChanges();
                _componentTypes = null;
            }
        }

        /// <summary>
        /// Returns true when the type name is used either by an existing component or by a
        /// component configuration inside any assembly configuration; both queries always run.
        /// </summary>
        public bool IsComponentInUse(string componentName)
        {
            using (LORRANIA6Entities lorrania6Entities = Database.getEntities())
            {
                bool isComponent = lorrania6Entities.Components.Any(c => c.ComponentTypeName == componentName);
                bool isAssemblyConfig = lorrania6Entities.AssemblyConfigurations.Any(a => a.ComponentConfigurations.Any(c => c.ComponentTypeName == componentName));
                if (isComponent || isAssemblyConfig)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Deletes a component type by name, doing nothing when the name is not found.
        /// </summary>
        public void RemoveComponentType(string componentName)
        {
            using (LORRANIA6Entities lorrania6Entities = Database.getEntities())
            {
                var componentType = lorrania6Entities.ComponentTypes.FirstOrDefault(c => c.Name == componentName);
                if (componentType == null) return;
                // The type's dispositions are removed, and its sub-type collection emptied, before
                // the type itself, so that all of these changes are committed together by one
                // SaveChanges.
                lorrania6Entities.ComponentDispositions.RemoveRange(componentType.ComponentDispositions);
                componentType.SubComponentTypes.Clear();
                lorrania6Entities.ComponentTypes.Remove(componentType);
                lorrania6Entities.SaveChanges();
                _componentTypes = null;
            }
        }

        /// <summary>
        /// Scrap reasons are keyed by component type name plus reason code; deleting a pair that
        /// does not exist returns without any change.
        /// </summary>
        public void RemoveScrapReason(ScrapReason scrapReasonViewModel)
        {
            using (LORRANIA6Entities lorrania6Entities = Database.getEntities())
            {
                var scrapReasonDb = lorrania6Entities.ComponentScrapReasons.FirstOrDefault(s => s.ComponentTypeName == scrapReasonViewModel.ComponentType && s.ReasonCode == scrapReasonViewModel.Code);

                if (scrapReasonDb == null) return;
                lorrania6Entities.ComponentScrapReasons.Remove(scrapReasonDb);
                lorrania6Entities.SaveChanges();
                _scrapReasonStore = null;
            }
        }

        /// <summary>
        /// This method will save the sort order of the existing reasons.
        /// </summary>
        /// <param name="componentType"></param>
        /// <param name="sortOrderList"></param>
        public void SaveScrapOrder(string componentType, ObservableCollection<ScrapReason> sortOrderList)
        {
            // Copies SortOrder from the list onto every stored reason of this component type.
            using (LORRANIA6Entities lorrania6Entities = Database.getEntities())
            {

                foreach (var sortOrderDb in lorrania6Entities.ComponentScrapReasons.Where(s => s.ComponentTypeName == componentType))
                {
                    // Matches on both code and reason text, unlike the other scrap methods, which
                    // match on code only. If any stored reason has no match in the list, First
                    // throws InvalidOperationException before SaveChanges, and no orders are
                    // saved.
                    sortOrderDb.SortOrder = (sortOrderList.First(s => s.Code == sortOrderDb.ReasonCode && s.Reason == sortOrderDb.Reason).SortOrder);
                }
                lorrania6Entities.SaveChanges();
                _scrapReasonStore = null;
            }
        }

        public void SaveScrapReason(ScrapReason scrapReasonViewModel)
        {
            // Upserts a single scrap reason keyed by type name and code.
            using (LORRANIA6Entities lorrania6Entities = Database.getEntities())
            {
                var scrapReasonDb = lorrania6Entities.ComponentScrapReasons.FirstOrDefault(s => s.ComponentTypeName == scrapReasonViewModel.ComponentType && s.ReasonCode == scrapReasonViewModel.Code);
                if (scrapReasonDb == null)
                {
                    // A null Code is stored as reason code 0 on a new row.
                    scrapReasonDb = new ComponentScrapReason
                        {
                            ReasonCode = scrapReasonViewModel.Code ?? 0,
                        };
                    lorrania6Entities.ComponentScrapReasons.Add(scrapReasonDb);

                }
                // These fields are set for both new and existing rows, so an existing reason takes
                // the view model's text and sort order.
                scrapReasonDb.ComponentTypeName = scrapReasonViewModel.ComponentType;
                scrapReasonDb.SortOrder = scrapReasonViewModel.SortOrder;
                scrapReasonDb.Reason = scrapReasonViewModel.Reason;

                lorrania6Entities.SaveChanges();
                _scrapReasonStore = null;
            }
        }

        /// <summary>
        /// Batch form of SaveScrapReason: the same upsert runs for each item, and all items are
        /// committed in one SaveChanges at the end.
        /// </summary>
        public void SaveScrapReasons(IEnumerable<ScrapReason> scrapReasonViewModels)
        {
            using (LORRANIA6Entities lorrania6Entities = Database.getEntities())
            {
                foreach (var scrapReasonViewModel in scrapReasonViewModels)
                {
                    // The lookup queries the database, not entities added earlier in this loop, so
                    // two items in one batch with the same type and code are each added as a new
                    // entity.
                    var scrapReasonDb = lorrania6Entities.ComponentScrapReasons.FirstOrDefault(s => s.ComponentTypeName == scrapReasonViewModel.ComponentType && s.ReasonCode == scrapReasonViewModel.Code);

                    if (scrapReasonDb == null)
                    {
                        scrapReasonDb = new ComponentScrapReason
                        {
                            ReasonCode = scrapReasonViewModel.Code ?? 0,
                        };
                        lorrania6Entities.ComponentScrapReasons.Add(scrapReasonDb);
                    }
                    scrapReasonDb.ComponentTypeName = scrapReasonViewModel.ComponentType;
                    scrapReasonDb.SortOrder = scrapReasonViewModel.SortOrder;
                    scrapReasonDb.Reason = scrapReasonViewModel.Reason;
                }
                lorrania6Entities.SaveChanges();
                // Reset once for the whole batch, and only after the single commit succeeds.
                _scrapReasonStore = null;
            }
        }
    }
}
