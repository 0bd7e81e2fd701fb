/*
 * Stores and reads the business rules attached to a shipment type. Each rule pairs an error
 * condition expression with an error message and can also list required account ids. Saving
 * updates the rule matched by Id or adds a new one, writes it, and copies the stored Id back onto
 * the view model. It then passes the view model to SaveRuleAccounts. Reading turns the stored
 * rules into view models and parses each stored condition text with ConditionParser. Each method
 * opens and disposes its own entity context. An EntityCommandExecutionException from the account
 * data does not fail the call: the rule data is still saved or returned.
 */
namespace BRIRAVIK.Services.CommonServices.Implementations
{
    using System;
    using System.Collections.Generic;
    using System.Data.Entity;
    using System.Data.Entity.Core;
    using System.Linq;
    using System.Linq.Dynamic.Core;
    using ALRATRA.Logging;
    using ALRATRA;
    using BRIRAVIK.Data;
    using BRIRAVIK.Services.Services.Interfaces;
    using BRIRAVIK.Tools.ConditionEvaluator;
    using BRIRAVIK.Services.Search;
    using BRIRAVIK.Services.ViewModels;
    using Database = BRIRAVIK.Data.Database;

    public partial class DbShipmentService : IShipmentService, ISearchService
    {
        /// <summary>
        /// A rule is written only when a shipment type with exactly this name exists. Otherwise the
        /// rules table is left untouched, but SaveRuleAccounts still runs with the view model as it
        /// came in.
        /// </summary>
        public void SaveBusinessRules(string shipmentType, ShipmentBusinessRule ruleViewModel)
        {
            using (var bd = Database.getEntities())
            {
                var shipmentTypeEntity = bd.ShipmentTypes
                        .FirstOrDefault(c => c.Name == shipmentType);
                if (shipmentTypeEntity != null)
                {
                    // A view model without an Id skips the lookup. A missing Id and an Id not
                    // found in the table both lead to adding a new rule rather than updating one.
                    var ruleEntity = ruleViewModel?.Id == null
                        ? null 
                        : bd.ShipmentTypeBusinessRules
                            .FirstOrDefault(b => b.Id == ruleViewModel.Id);
                    if (ruleEntity == null)
                    {
                        ruleEntity = new ShipmentTypeBusinessRule()
                        {
                            ShipmentTypeName = shipmentTypeEntity.Name,
                            ErrorCondition =  ruleViewModel?.ErrorCondition?.Expression,
                            ErrorMessage = ruleViewModel?.ErrorMessage,
                        };
                        bd.ShipmentTypeBusinessRules.Add(ruleEntity);
                    }
                    else
                    {
                        ruleEntity.ShipmentTypeName = shipmentTypeEntity.Name;
                        ruleEntity.ErrorCondition = ruleViewModel.ErrorCondition?.Expression;
                        ruleEntity.ErrorMessage = ruleViewModel.ErrorMessage;
                    }
                    bd.SaveChanges();
                    // The Id is copied back after SaveChanges. A later save of the same view model
                    // then finds this row and updates it instead of adding a duplicate, and
                    // SaveRuleAccounts receives the rule's Id.
                    ruleViewModel.Id = ruleEntity.Id;
                }
            }
            // The account save runs after the rule's context has been disposed. An
            // EntityCommandExecutionException from it is only logged, so the rule saved above is
            // kept.
            try
            {
                SaveRuleAccounts(ruleViewModel);
            }
            catch (EntityCommandExecutionException)
            {
                Logger.LogInfo("ShipmentTypeBusinessRules_Accounts table does not exist.");
            }
        }

        public IEnumerable<ShipmentBusinessRule> GetShipmentBusinessRules(string shipmentName)
        {
            List<ShipmentTypeBusinessRule> shipmentQuery;
            using (var bd = Database.getEntities())
            {
                var rulesList = bd.ShipmentTypeBusinessRules.Where(r => r.ShipmentTypeName == shipmentName);
                // The rules are materialised here so that the fallback mapping in the catch can
                // reuse the same list without querying the rule table again.
                shipmentQuery = rulesList.ToList();
                try
                {
                    var ruleTypeViewModel = shipmentQuery.Select(r => new ShipmentBusinessRule()
                    {
                        Id = r.Id,
                        ShipmentTypeName = r.ShipmentTypeName,
                        ErrorMessage = r.ErrorMessage,
                        ErrorCondition = ConditionParser.Parse(null, r.ErrorCondition),
                        RequireAccounts = r.ShipmentTypeBusinessRules_Accounts
                            .Select(s => s.AccountId).ToList()
                    })
                        .ToList();
                    return ruleTypeViewModel;
                }
                catch (EntityCommandExecutionException)
                {
                    // Reading ShipmentTypeBusinessRules_Accounts threw, so the rules are mapped
                    // again without RequireAccounts. Callers still get every rule, just with no
                    // account requirements.
                    var ruleTypeViewModel = shipmentQuery.Select(r => new ShipmentBusinessRule()
                    {
                        Id = r.Id,
                        ShipmentTypeName = r.ShipmentTypeName,
                        ErrorMessage = r.ErrorMessage,
                        ErrorCondition = ConditionParser.Parse(null, r.ErrorCondition)
                    })
                        .ToList();
                    return ruleTypeViewModel;
                }
            }
        }

        /// <summary>
        /// Returns null when no rule has this Id. Otherwise the rule is mapped the same way as in
        /// GetShipmentBusinessRules, including the fallback that leaves out RequireAccounts when
        /// reading the account links throws.
        /// </summary>
        public ShipmentBusinessRule GetShipmentBusinessRule(Guid ruleId)
        {
            ShipmentBusinessRule businessRule;
            using (var bd = Database.getEntities())
            {
                var rule = bd.ShipmentTypeBusinessRules
                    .FirstOrDefault(r => r.Id == ruleId);
                if (rule == null)
                    return null;
                try
                {
                    businessRule = new ShipmentBusinessRule()
                    {
                        Id = rule.Id,
                        ShipmentTypeName = rule.ShipmentTypeName,
                        ErrorMessage = rule.ErrorMessage,
                        ErrorCondition = ConditionParser.Parse(null, rule.ErrorCondition),
                        RequireAccounts = rule.ShipmentTypeBusinessRules_Accounts
                            .Select(s => s.AccountId).ToList()
                    };

                    return businessRule;
                }
                catch (EntityCommandExecutionException)
                {
                    businessRule = new ShipmentBusinessRule()
                    {
                        Id = rule.Id,
                        ShipmentTypeName = rule.ShipmentTypeName,
                        ErrorMessage = rule.ErrorMessage,
                        ErrorCondition = ConditionParser.Parse(null, rule.ErrorCondition)
                    };
                    return businessRule;
                }
            }
        }
    }
}
