/*
 * Reads and writes shipment types, shipment contents and shipping carriers, and works out the next
 * load number for a shop. Each method opens its own entity context from Database.getEntities
 * inside a using block, so no tracked entity carries over from one call to the next. Query results
 * are projected into view models and materialized with ToList before the context is disposed.
 * Writes are saved with the current user's name. Adding a component first tests it against the
 * shipment type's business rules, then appends it with the next item index.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.SqlServer;
using System.Linq;
using System.Text.RegularExpressions;
using BRIRAVIK.Data;
using BRIRAVIK.Security;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Tools.ConditionEvaluator;
using BRIRAVIK.Services.ViewModels;
using ShippingCarrier = BRIRAVIK.Services.ViewModels.ShippingCarrier;
using ShipmentDirection = BRIRAVIK.Services.ViewModels.ShipmentDirection;
using ShipmentItemType = BRIRAVIK.Services.ViewModels.ShipmentItemType;
using ShippingMethod = BRIRAVIK.Services.ViewModels.ShippingMethod;

namespace BRIRAVIK.Services.CommonServices.Implementations
{
    public partial class DbShipmentService : IShipmentService, ISearchService
    {
        /// <summary>
        /// The projection runs inside the query, so only Name, Direction and ItemType are read;
        /// ToList materializes the rows before the context closes.
        /// </summary>
        public IEnumerable<ShipmentTypeViewModel> GetShipmentTypes()
        {
            using (LORRANIA6Entities ctx = Database.getEntities())
            {
                List<ShipmentTypeViewModel> retVal = ctx.ShipmentTypes.Select(t => new ShipmentTypeViewModel()
                                                                                   {
                                                                                       Name = t.Name,
                                                                                       Direction = (ShipmentDirection) t.Direction,
                                                                                       ItemType = (ShipmentItemType) t.ItemType
                                                                                   }).ToList();

                return retVal;
            }
        }

        /// <summary>
        /// The shipment types of the direction that carry the kind of item.
        /// </summary>
        public IEnumerable<ShipmentTypeViewModel> GetShipmentTypes(ShipmentDirection direction, ShipmentItemType itemType)
        {
            // The direction and item type filter runs in memory over every type loaded by the
            // parameterless overload, not in the database.
            return GetShipmentTypes().Where(t => t.Direction == direction && t.ItemType == itemType).ToList();
        }

        public ShipmentTypeViewModel GetShipmentType(string name)
        {
            using (LORRANIA6Entities ctx = Database.getEntities())
            {
                // Yields null when no type has this name; the first match is used if several share
                // it.
                ShipmentType item = ctx.ShipmentTypes.FirstOrDefault(t => t.Name == name);

                return (item != null) ? new ShipmentTypeViewModel()
                {
                    Name = item.Name,
                    Direction = (ShipmentDirection)item.Direction,
                    ItemType = (ShipmentItemType)item.ItemType
                } : null;
            }
        }

        /// <summary>
        /// Returns true on success; a missing shipment or a broken business rule throws instead of
        /// returning false.
        /// </summary>
        public bool AddComponentToShipment(Guid shipmentId, ComponentViewModel componentVm, string username = null)
        {
            using (LORRANIA6Entities ctx = Database.getEntities())
            {
                Shipment dbShipment = ctx.Shipments.FirstOrDefault(s => s.Id == shipmentId);
                if (dbShipment == null)
                    throw new Exception("Failed to load shipment");

                // A rule with no account rows applies to every shipment; otherwise it applies only
                // when the shipment's account, or the default value when no account is set, is
                // among the rule's accounts.
                if (dbShipment.ShipmentType.BusinessRules.Any())
                {
                    foreach (ShipmentTypeBusinessRule br in dbShipment.ShipmentType.BusinessRules)
                    {
                        try
                        {
                            List<ShipmentTypeBusinessRules_Accounts> rulesAccounts = ctx.ShipmentTypeBusinessRules_Accounts.Where(s => s.ShipmentTypeBusinessRuleId == br.Id).ToList();
                            if (!rulesAccounts.Any() || rulesAccounts.Any(s => s.AccountId == dbShipment.AccountId.GetValueOrDefault()))
                            {
                                // The rule's ErrorCondition is evaluated against the component,
                                // and only a result whose value is the boolean true counts as a
                                // violation, which aborts the add with the rule's message.
                                Condition r = ConditionParser.Parse(componentVm, br.ErrorCondition);
                                if (r?.Value is bool && (bool)r.Value)
                                {
                                    throw new Exception(br.ErrorMessage);
                                }
                            }
                        }
                        catch
                        {
                            // Any exception in the try block lands here, including the violation
                            // thrown just above, so the condition is tested again without the
                            // account filter. A violation therefore still throws, and if the
                            // account lookup fails the rule is applied to every account.
                            Condition r = ConditionParser.Parse(componentVm, br.ErrorCondition);
                            if (r?.Value is bool && (bool)r.Value)
                            {
                                throw new Exception(br.ErrorMessage);
                            }
                        }
                        
                    }
                }
                
                // ItemIndex is one more than the current highest index, or 1 for an empty
                // shipment; for example, indexes 1, 2 and 5 give 6, which is then cast to short.
                // When no username is passed, the current user's name is used.
                dbShipment.ShipmentDetails.Add
                    (
                    new ShipmentDetail
                    {
                        ItemID = componentVm.Id.GetValueOrDefault(),
                        ItemIndex = (short)(!dbShipment.ShipmentDetails.Any()
                                        ? 1 : (dbShipment.ShipmentDetails.Max(sd => sd.ItemIndex)+1)),
                        Username = username ?? CurrentUser.Username
                    });
                ctx.SaveChanges(CurrentUser.Username);
                return true;
            }
        }

        public bool RemoveComponentFromShipment(Guid shipmentId, Guid componentId)
        {
            using (LORRANIA6Entities ctx = Database.getEntities())
            {
                Shipment dbShipment = ctx.Shipments.FirstOrDefault(s => s.Id == shipmentId);
                if (dbShipment == null)
                    return false;

                // Only the first detail row for this component is removed; false is returned when
                // the shipment or the row is missing.
                ShipmentDetail shipmentDetail = dbShipment.ShipmentDetails.FirstOrDefault(d => d.ItemID == componentId);
                if (shipmentDetail == null)
                    return false;

                dbShipment.ShipmentDetails.Remove(shipmentDetail);
                ctx.SaveChanges(CurrentUser.Username);

                return true;
            }
        }

        public IEnumerable<ShippingCarrier> GetShippingCarriers(string aarShopCode)
        {
            using (LORRANIA6Entities ctx = Database.getEntities())
            {
                var retVal = ctx.ShippingCarriers.Where(c => c.AARShopCode == aarShopCode)
                    .Select(c => new ShippingCarrier()
                    {
                        Id = c.Id,
                        AarShopCode = c.AARShopCode,
                        Name = c.Name,
                        Method = (ShippingMethod)c.Method
                    }).ToList();

                return retVal;
            }
        }

        public void DeleteShippingCarrier(Guid id)
        {
            using (LORRANIA6Entities ctx = Database.getEntities())
            {
                // Deleting an unknown id does nothing and saves nothing.
                var carrier = ctx.ShippingCarriers.FirstOrDefault(c => c.Id == id);
                if (carrier != null)
                {
                    ctx.ShippingCarriers.Remove(carrier);
                    ctx.SaveChanges(CurrentUser.Username);
                }
            }
        }

        public void SaveShippingCarrier(ShippingCarrier carrier)
        {
            using (LORRANIA6Entities ctx = Database.getEntities())
            {
                // A carrier with no Id, or with an Id not found in the database, is inserted as a
                // new row. AarShopCode is set only on insert, so saving an existing carrier never
                // moves it to another shop.
                var dbCarrier = ctx.ShippingCarriers.FirstOrDefault(c => carrier.Id != null && c.Id == carrier.Id);
                if (dbCarrier == null)
                {
                    dbCarrier = new BRIRAVIK.Data.ShippingCarrier()
                    {
                        AARShopCode = carrier.AarShopCode
                    };
                    ctx.ShippingCarriers.Add(dbCarrier);
                }

                dbCarrier.Name = carrier.Name;
                dbCarrier.Method = (short) carrier.Method;

                ctx.SaveChanges(CurrentUser.Username);
                // The saved row's Id is written back so the caller's carrier can be used for later
                // updates or deletes.
                carrier.Id = dbCarrier.Id;
            }
        }


        public string GetNextLoadNumber(string aarShopCode, ShipmentDirection direction)
        {
            using (var ctx = Database.getEntities())
            {
                var myArbitraryDate = new DateTime(2016, 1, 1);

                // The longest load number is taken, and among equal lengths the largest by
                // character ordering. Only load numbers starting with a digit, of this shop and
                // direction, and created after the cutoff are considered. With none found, "0" is
                // used and the result is "1".
                var lastLoadNumber = ctx.Shipments.Where(s => s.AarShopCode == aarShopCode && (int)s.Direction == (short)direction
                                                                    && s.CreationDate > myArbitraryDate
                                                                    && SqlFunctions.PatIndex("[0-9]%", s.LoadNumber) > 0)
                                                        .OrderByDescending(s => s.LoadNumber.Length)
                                                        .ThenByDescending(s => s.LoadNumber)
                                                        .Select(s => s.LoadNumber)
                                                        .FirstOrDefault() ?? "0";
                // The lazy prefix gives up characters until the number group can take the whole
                // run of trailing digits. For example, "12A-0099" splits into prefix "12A-" and
                // number "0099".
                var regex = new Regex("^(?<prefix>([\\d]*?[A-Za-z\\d- ]*?))(?<number>\\d*)$");
                var match = regex.Match(lastLoadNumber);
                if (match.Success)
                {
                    var prefix = match.Groups["prefix"].Value;
                    var number = match.Groups["number"].Value;
                    // An empty number group means the load number ends in a letter, space or dash.
                    // For example, "12A" counts from 0 and yields "12A1".
                    var longNumber = string.IsNullOrEmpty(number) ? 0L : long.Parse(number);
                    longNumber++;
                    // The width of the digit run is kept so leading zeros survive. For example,
                    // "12A-0099" gives "12A-0100". The D format only sets a minimum width, so
                    // "999" becomes "1000".
                    var numberLength = lastLoadNumber.Length - prefix.Length;
                    // The interpolation builds a format string such as "12A-{0:D4}", where the
                    // doubled braces become literal braces. The prefix's allowed characters
                    // exclude braces, so it cannot break the format.
                    return String.Format($"{prefix}{{0:D{numberLength}}}", longNumber);
                }

                // Reached when the last load number holds a character outside the pattern, such as
                // an underscore.
                return null;
            }
        }

        public IEnumerable<Guid> GetShipmentItemIds(Guid shipmentId)
        {
            using (LORRANIA6Entities ctx = Database.getEntities())
            {
                // Yields the item ids of every detail row of the shipment, or an empty list for an
                // unknown shipment.
                IQueryable<Guid> retVal = ctx.ShipmentDetails.Where(sd => sd.ShipmentID == shipmentId).Select(sd => sd.ItemID);
                return retVal.ToList();
            }
        }

        public bool CheckShipmentItemDuplicate(Guid itemId, short type)
        {
            using (LORRANIA6Entities ctx = Database.getEntities())
            {
                // True when the item appears in the details of any outbound shipment, whatever the
                // other argument.
                return ctx.ShipmentDetails.Any(i => i.ItemID == itemId && i.Shipment.Direction == BRIRAVIK.Data.ShipmentDirection.Outbound);
            }
        }
    }
}
